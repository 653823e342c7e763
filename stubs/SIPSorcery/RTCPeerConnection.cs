// Stands in for the SIPSorcery WebRTC library, which no registry here serves: only the members
// WebRtcService calls. Each connection sends and receives plain RTP over one UDP socket, aimed at
// the address in the remote SDP or the first remote host candidate; there are no ICE checks, no
// STUN (the configured servers are never contacted), no DTLS and no SRTP.
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public class RTCIceServer
{
    public string urls { get; set; } = "";
}

public class RTCConfiguration
{
    public List<RTCIceServer> iceServers { get; set; } = [];
}

public enum SDPMediaTypesEnum { audio }

public enum MediaStreamStatusEnum { SendRecv }

public class MediaStreamTrack
{
    public List<AudioFormat> Formats { get; }
    public MediaStreamStatusEnum Status { get; }

    public MediaStreamTrack(List<AudioFormat> formats, MediaStreamStatusEnum status)
    {
        Formats = formats;
        Status = status;
    }
}

public enum RTCSdpType { offer, answer }

public class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public class RTCAnswerOptions { }

public class RTCIceCandidate
{
    public string candidate { get; init; } = "";
    public string sdpMid { get; init; } = "";
    public ushort sdpMLineIndex { get; init; }
}

public class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public enum RTCPeerConnectionState { connected, closed }

public enum RTCIceConnectionState { connected, closed }

public class RTPHeader
{
    public int PayloadType { get; init; }
}

public class RTPPacket
{
    public RTPHeader Header { get; init; } = new();
    public byte[] Payload { get; init; } = [];

    /// <summary>Null for anything that is not an RTP version 2 packet.</summary>
    internal static RTPPacket? Parse(byte[] data)
    {
        if (data.Length < 12 || data[0] >> 6 != 2) return null;
        int headerLength = 12 + (data[0] & 0x0F) * 4;
        if (data.Length < headerLength) return null;
        return new RTPPacket
        {
            Header = new RTPHeader { PayloadType = data[1] & 0x7F },
            Payload = data[headerLength..],
        };
    }
}

public class RTCPeerConnection
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Any, 0));
    private readonly uint _ssrc = (uint)Random.Shared.Next();
    private readonly string _sessionId = Random.Shared.NextInt64(1, long.MaxValue).ToString();
    private MediaStreamTrack? _track;
    private IPEndPoint? _remote;
    private ushort _sequence = (ushort)Random.Shared.Next(ushort.MaxValue);
    private uint _timestamp = (uint)Random.Shared.Next();
    private bool _connected;
    private volatile bool _closed;
    // Kept from the start, since close() leaves the socket without an endpoint to read it from.
    private readonly int _localPort;

    public event Action<RTCIceCandidate?>? onicecandidate;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;

    public RTCPeerConnection(RTCConfiguration configuration)
    {
        _localPort = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        _ = Task.Run(ReceiveLoopAsync);
    }

    public void addTrack(MediaStreamTrack track) => _track = track;

    public RTCSessionDescriptionInit createOffer() => new() { type = RTCSdpType.offer, sdp = BuildSdp() };

    public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions? options) =>
        new() { type = RTCSdpType.answer, sdp = BuildSdp() };

    /// <summary>
    /// Gathering runs off the caller's thread, as in a real stack: one host candidate per local
    /// IPv4 address, then null to end it.
    /// </summary>
    public void setLocalDescription(RTCSessionDescriptionInit description)
    {
        _ = Task.Run(() =>
        {
            var addresses = LocalAddresses();
            for (int i = 0; i < addresses.Count && !_closed; i++)
            {
                onicecandidate?.Invoke(new RTCIceCandidate
                {
                    candidate = $"candidate:{i + 1} 1 udp {2130706431 - i} {addresses[i]} {_localPort} typ host",
                    sdpMid = "0",
                    sdpMLineIndex = 0,
                });
            }
            if (!_closed) onicecandidate?.Invoke(null);
        });
    }

    public void setRemoteDescription(RTCSessionDescriptionInit description)
    {
        var address = Regex.Match(description.sdp, @"^c=IN IP4 (\S+)", RegexOptions.Multiline);
        var port = Regex.Match(description.sdp, @"^m=audio (\d+)", RegexOptions.Multiline);
        if (address.Success && port.Success && IPAddress.TryParse(address.Groups[1].Value, out var ip))
            _remote = new IPEndPoint(ip, int.Parse(port.Groups[1].Value));
    }

    /// <summary>
    /// Without connectivity checks there is no way to rank candidates, so the first usable one
    /// wins, and only while the remote SDP has not given an address yet.
    /// </summary>
    public void addIceCandidate(RTCIceCandidateInit init)
    {
        var match = Regex.Match(init.candidate, @"udp \d+ (\d+\.\d+\.\d+\.\d+) (\d+) typ");
        if (_remote == null && match.Success)
            _remote = new IPEndPoint(IPAddress.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));
    }

    /// <summary>
    /// Nothing is sent before a remote address is known or after close. The timestamp advances by
    /// the duration in clock units after each packet.
    /// </summary>
    public void SendAudio(uint durationRtpUnits, byte[] sample)
    {
        var remote = _remote;
        if (remote == null || _closed) return;

        var packet = new byte[12 + sample.Length];
        packet[0] = 0x80; // version 2, no padding, extension or CSRC
        packet[1] = (byte)((_track?.Formats[0].FormatID ?? 0) & 0x7F);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), _sequence++);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), _timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), _ssrc);
        sample.CopyTo(packet, 12);
        _udp.Send(packet, packet.Length, remote);
        _timestamp += durationRtpUnits;
    }

    public void close()
    {
        if (_closed) return;
        _closed = true;
        _udp.Close();
        oniceconnectionstatechange?.Invoke(RTCIceConnectionState.closed);
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.closed);
    }

    private async Task ReceiveLoopAsync()
    {
        while (!_closed)
        {
            UdpReceiveResult received;
            try { received = await _udp.ReceiveAsync(); }
            catch (ObjectDisposedException) { break; }
            // An ICMP port-unreachable from an earlier send surfaces here on some systems.
            catch (SocketException) { continue; }

            var packet = RTPPacket.Parse(received.Buffer);
            if (packet == null) continue;
            if (!_connected)
            {
                _connected = true;
                oniceconnectionstatechange?.Invoke(RTCIceConnectionState.connected);
                onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
            }
            OnRtpPacketReceived?.Invoke(received.RemoteEndPoint, SDPMediaTypesEnum.audio, packet);
        }
    }

    private string BuildSdp()
    {
        var formats = _track?.Formats ?? [];
        var address = LocalAddresses()[0];
        var lines = new List<string>
        {
            "v=0",
            $"o=- {_sessionId} 1 IN IP4 {address}",
            "s=-",
            $"c=IN IP4 {address}",
            "t=0 0",
            $"m=audio {_localPort} RTP/AVP {string.Join(" ", formats.Select(f => f.FormatID))}",
        };
        lines.AddRange(formats.Select(f => $"a=rtpmap:{f.FormatID} {f.Codec}/{f.ClockRate}"));
        lines.Add("a=sendrecv");
        return string.Join("\r\n", lines) + "\r\n";
    }

    /// <summary>Loopback goes last, so a peer on another machine is tried on a routable address.</summary>
    private static List<IPAddress> LocalAddresses()
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus != OperationalStatus.Down)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
            .Distinct()
            .OrderBy(IPAddress.IsLoopback)
            .ToList();
        if (addresses.Count == 0) addresses.Add(IPAddress.Loopback);
        return addresses;
    }
}

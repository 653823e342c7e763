/*
 * Keeps one PCMU (G.711 μ-law, 8 kHz mono) WebRTC connection per remote peer, sharing a single
 * microphone capture and a single speaker output. Each microphone buffer is encoded once and sent
 * to every peer unless locally muted. Incoming RTP audio from each unmuted peer is decoded into
 * that peer's own input of a PerPeerMixer, which feeds the WaveOut device. CreatePeerConnection
 * must run for a peer id before the offer, answer and ICE methods, which do nothing for unknown
 * ids. InitializeAudioAsync can be called again to switch devices, and CloseAll tears down all
 * peers and both devices.
 */
using LordaTec.Helpers;
using Newtonsoft.Json.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace LordaTec.Services;

public class WebRtcService
{
    /// <summary>
    /// 8000 Hz, 16-bit, mono PCM, used for capture, mixing and playback and matching the sample
    /// rate of PCMU.
    /// </summary>
    private static readonly WaveFormat PcmFormat = new(8000, 16, 1);

    public class PeerConnection
    {
        public RTCPeerConnection Pc { get; init; } = null!;
        public string PeerId { get; init; } = "";
        public string PeerName { get; init; } = "";
        public string PeerRole { get; init; } = "";
        /// <summary>
        /// Starts true, so a new peer's audio is dropped until SetRemoteMuted(peerId, false).
        /// </summary>
        public bool RemoteMuted { get; set; } = true;
        public List<string> LastTargets { get; set; } = [];
    }

    // Peers are added and closed from the signaling thread while the capture thread sends to
    // every peer and the RTP threads look peers up, so the map must allow that side by side.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PeerConnection> _peers = new();
    private readonly AudioEncoder _encoder = new();

    private WaveInEvent? _waveIn;
    private string? _currentMicDeviceId;
    private WaveOutEvent? _waveOut;
    private PerPeerMixer? _mixer;
    /// <summary>
    /// Starts true, so nothing is sent until SetLocalMuted(false).
    /// </summary>
    private bool _isMuted = true;
    private string? _currentSpeakerDeviceId;

    /// <summary>
    /// Stops any existing capture and playback first, so it can be called again to change devices.
    /// Device ids are MMDevice ids that are mapped to WinMM WaveIn and WaveOut indexes. Any failure
    /// is only logged, and the returned task still completes successfully, leaving audio partly or
    /// not at all started.
    /// </summary>
    public Task InitializeAudioAsync(string micId, string speakerId)
    {
        _currentMicDeviceId = micId;
        _currentSpeakerDeviceId = speakerId;
        StopWaveIn();
        StopWaveOut();

        try
        {
            int waveInIndex = ResolveWaveInDeviceIndex(micId);
            Logger.Log("Audio", $"Iniciando WaveIn índice {waveInIndex}");

            // 20 ms buffers at 8000 Hz give 160 samples (320 bytes) per DataAvailable, so each
            // buffer becomes one RTP packet of audio.
            _waveIn = new WaveInEvent
            {
                DeviceNumber = waveInIndex,
                WaveFormat = PcmFormat,
                BufferMilliseconds = 20,
            };
            _waveIn.DataAvailable += OnMicData;
            _waveIn.StartRecording();

            // StopWaveOut discarded the previous mixer, so the new one is given an input for every
            // peer that already exists.
            _mixer = new PerPeerMixer(PcmFormat);
            foreach (var peerId in _peers.Keys)
                _mixer.GetOrCreate(peerId);

            int waveOutIndex = ResolveWaveOutDeviceIndex(speakerId);
            Logger.Log("Audio", $"Iniciando WaveOut índice {waveOutIndex} (con mixer)");
            // DesiredLatency of 100 ms is split across three playback buffers.
            _waveOut = new WaveOutEvent
            {
                DeviceNumber = waveOutIndex,
                DesiredLatency = 100,
                NumberOfBuffers = 3,
            };
            _waveOut.Init(_mixer);
            _waveOut.Play();
            Logger.Log("Audio", "WaveOut + mixer iniciado");
        }
        catch (Exception ex)
        {
            Logger.Log("Audio", "ERROR al inicializar audio: " + ex.Message);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs on the capture thread. Copies the 16-bit byte buffer into BytesRecorded/2 samples,
    /// μ-law encodes them once and sends the same payload to every peer. sampleCount serves as the
    /// RTP duration, e.g. 160 for a 20 ms buffer. A send error for one peer is ignored so the rest
    /// still receive audio.
    /// </summary>
    private void OnMicData(object? sender, WaveInEventArgs e)
    {
        if (_isMuted || _peers.Count == 0) return;

        int sampleCount = e.BytesRecorded / 2;
        short[] pcmSamples = new short[sampleCount];
        Buffer.BlockCopy(e.Buffer, 0, pcmSamples, 0, e.BytesRecorded);

        var format = new AudioFormat(AudioCodecsEnum.PCMU, 0, 8000, 1);
        byte[] encoded = _encoder.EncodeAudio(pcmSamples, format);

        foreach (var peer in _peers.Values)
        {
            try { peer.Pc.SendAudio((uint)sampleCount, encoded); }
            catch { }
        }
    }

    /// <summary>
    /// Called from RTP receive threads. Packets from unknown or muted peers are dropped, as are all
    /// packets while no mixer exists. Otherwise the μ-law payload is decoded, turned back into
    /// bytes and appended to that peer's mixer input. A decode error drops only that packet.
    /// </summary>
    private void OnPeerRtp(string peerId, RTPPacket packet)
    {
        if (!_peers.TryGetValue(peerId, out var peer)) return;
        if (peer.RemoteMuted) return;
        if (_mixer == null) return;

        try
        {
            var fmt = new AudioFormat(AudioCodecsEnum.PCMU, packet.Header.PayloadType, 8000, 1);
            short[] pcmSamples = _encoder.DecodeAudio(packet.Payload, fmt);

            byte[] pcmBytes = new byte[pcmSamples.Length * 2];
            Buffer.BlockCopy(pcmSamples, 0, pcmBytes, 0, pcmBytes.Length);
            _mixer.GetOrCreate(peerId).AddSamples(pcmBytes, 0, pcmBytes.Length);
        }
        catch { }
    }

    /// <summary>
    /// Builds a connection with two public STUN servers and one send/receive PCMU track. Each local
    /// ICE candidate is forwarded through sendIceCandidate as an object with candidate, sdpMid and
    /// sdpMLineIndex. Incoming audio RTP is routed to OnPeerRtp. The peer is stored as remotely
    /// muted and gets a mixer input if playback is running.
    /// </summary>
    public RTCPeerConnection CreatePeerConnection(string peerId, string name, string role,
        Func<string, object, Task> sendIceCandidate)
    {
        var pc = new RTCPeerConnection(new RTCConfiguration
        {
            iceServers =
            [
                new RTCIceServer { urls = "stun:stun.l.google.com:19302" },
                new RTCIceServer { urls = "stun:stun1.l.google.com:19302" }
            ]
        });
        Logger.Log("WebRTC", $"PeerConnection creado para {peerId} ({name}, {role})");

        var audioTrack = new MediaStreamTrack(
            [new AudioFormat(AudioCodecsEnum.PCMU, 0, 8000, 1)],
            MediaStreamStatusEnum.SendRecv);
        pc.addTrack(audioTrack);

        pc.onicecandidate += async (candidate) =>
        {
            if (candidate != null)
            {
                var ice = new
                {
                    candidate = candidate.candidate,
                    sdpMid = candidate.sdpMid,
                    sdpMLineIndex = candidate.sdpMLineIndex
                };
                await sendIceCandidate(peerId, ice);
            }
        };

        pc.onconnectionstatechange += (state) =>
        {
            Logger.Log("WebRTC", $"[{peerId}] connectionState: {state}");
        };

        pc.oniceconnectionstatechange += (state) =>
        {
            Logger.Log("WebRTC", $"[{peerId}] iceState: {state}");
        };

        int rtpCount = 0;
        pc.OnRtpPacketReceived += (ep, type, packet) =>
        {
            if (type != SDPMediaTypesEnum.audio) return;
            // Logs the first packet and then every 250th (#1, #251, #501…), about every 5 s at 20
            // ms per packet.
            if (++rtpCount % 250 == 1)
                Logger.Log("WebRTC", $"[{peerId}] RTP audio #{rtpCount}");
            OnPeerRtp(peerId, packet);
        };

        var peer = new PeerConnection { Pc = pc, PeerId = peerId, PeerName = name, PeerRole = role, RemoteMuted = true };
        _peers[peerId] = peer;
        _mixer?.GetOrCreate(peerId);
        return pc;
    }

    /// <summary>
    /// Returns "" for an unknown peer. Otherwise the local description is set before the offer SDP
    /// is returned in an already completed task.
    /// </summary>
    public Task<string> CreateOfferAsync(string peerId)
    {
        if (!_peers.TryGetValue(peerId, out var peer)) return Task.FromResult("");
        var offer = peer.Pc.createOffer();
        peer.Pc.setLocalDescription(offer);
        return Task.FromResult(offer.sdp);
    }

    /// <summary>
    /// Returns "" for an unknown peer. A missing type is treated as "offer", and any other value as
    /// an answer. The local answer is then created and set, and its SDP is returned.
    /// </summary>
    public Task<string> HandleOfferAsync(string peerId, JObject offer)
    {
        if (!_peers.TryGetValue(peerId, out var peer)) return Task.FromResult("");
        string sdp = offer["sdp"]?.ToString() ?? "";
        string? type = offer["type"]?.ToString() ?? "offer";

        peer.Pc.setRemoteDescription(new RTCSessionDescriptionInit { sdp = sdp, type = type == "offer" ? RTCSdpType.offer : RTCSdpType.answer });

        var answer = peer.Pc.createAnswer(null);
        peer.Pc.setLocalDescription(answer);
        return Task.FromResult(answer.sdp);
    }

    public void HandleAnswer(string peerId, JObject answer)
    {
        if (!_peers.TryGetValue(peerId, out var peer)) return;
        string sdp = answer["sdp"]?.ToString() ?? "";
        peer.Pc.setRemoteDescription(new RTCSessionDescriptionInit { sdp = sdp, type = RTCSdpType.answer });
    }

    public void HandleIceCandidate(string peerId, JObject candidate)
    {
        if (!_peers.TryGetValue(peerId, out var peer)) return;
        string? candidateStr = candidate["candidate"]?.ToString();
        string? sdpMid = candidate["sdpMid"]?.ToString();
        // A missing sdpMLineIndex becomes 0 and a missing candidate becomes "".
        ushort sdpMLineIndex = candidate["sdpMLineIndex"]?.Value<ushort>() ?? 0;

        peer.Pc.addIceCandidate(new RTCIceCandidateInit
        {
            candidate = candidateStr ?? "",
            sdpMid = sdpMid,
            sdpMLineIndex = sdpMLineIndex
        });
    }

    /// <summary>
    /// Logs only when the state changes. Muting also clears that peer's mixer input through
    /// ClearPeer.
    /// </summary>
    public void SetRemoteMuted(string peerId, bool muted)
    {
        if (_peers.TryGetValue(peerId, out var peer))
        {
            if (peer.RemoteMuted != muted)
                Logger.Log("WebRTC", $"[{peerId}] RemoteMuted = {muted}");
            peer.RemoteMuted = muted;
            if (muted)
                _mixer?.ClearPeer(peerId);
        }
    }

    public void SetLocalMuted(bool muted)
    {
        _isMuted = muted;
    }

    /// <summary>
    /// Closes the connection, then removes the peer from the map and the mixer. Unknown ids are
    /// ignored.
    /// </summary>
    public void ClosePeer(string peerId)
    {
        if (_peers.TryGetValue(peerId, out var peer))
        {
            peer.Pc.close();
            _peers.TryRemove(peerId, out _);
            _mixer?.Remove(peerId);
        }
    }

    /// <summary>
    /// Close errors are ignored so every peer is attempted. Afterwards InitializeAudioAsync is
    /// needed before audio capture or playback runs again.
    /// </summary>
    public void CloseAll()
    {
        foreach (var peer in _peers.Values)
        {
            try { peer.Pc.close(); }
            catch { }
        }
        _peers.Clear();
        _mixer?.ClearAll();
        StopWaveIn();
        StopWaveOut();
    }

    private void StopWaveIn()
    {
        if (_waveIn != null)
        {
            try { _waveIn.StopRecording(); } catch { }
            _waveIn.DataAvailable -= OnMicData;
            _waveIn.Dispose();
            _waveIn = null;
        }
    }

    private void StopWaveOut()
    {
        if (_waveOut != null)
        {
            try { _waveOut.Stop(); } catch { }
            _waveOut.Dispose();
            _waveOut = null;
        }
        // Cleared even when no WaveOut existed, so OnPeerRtp stops feeding any mixer.
        _mixer = null;
    }

    public List<PeerConnection> GetAllPeers() => _peers.Values.ToList();

    /// <summary>
    /// Matches by name because WaveIn capabilities expose only a product name, which can be shorter
    /// than the full friendly name. Index i matches when the friendly name starts with its product
    /// name, or its product name starts with the first 20 characters of the friendly name. For
    /// example, a product name "Microphone (USB Audio Devic" matches the friendly name "Microphone
    /// (USB Audio Device)" by the first test. The first match wins. An empty id, no match or any
    /// lookup error gives -1, which NAudio treats as the default device.
    /// </summary>
    private int ResolveWaveInDeviceIndex(string mmDeviceId)
    {
        if (string.IsNullOrEmpty(mmDeviceId)) return -1;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(mmDeviceId);
            string friendlyName = device.FriendlyName;

            for (int i = 0; i < WaveIn.DeviceCount; i++)
            {
                var caps = WaveIn.GetCapabilities(i);
                if (friendlyName.StartsWith(caps.ProductName) || caps.ProductName.StartsWith(friendlyName[..Math.Min(20, friendlyName.Length)]))
                    return i;
            }
        }
        catch { }
        return -1;
    }

    /// <summary>
    /// Same name matching as ResolveWaveInDeviceIndex, applied to WaveOut devices.
    /// </summary>
    private int ResolveWaveOutDeviceIndex(string mmDeviceId)
    {
        if (string.IsNullOrEmpty(mmDeviceId)) return -1;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(mmDeviceId);
            string friendlyName = device.FriendlyName;

            for (int i = 0; i < WaveOut.DeviceCount; i++)
            {
                var caps = WaveOut.GetCapabilities(i);
                if (friendlyName.StartsWith(caps.ProductName) || caps.ProductName.StartsWith(friendlyName[..Math.Min(20, friendlyName.Length)]))
                    return i;
            }
        }
        catch { }
        return -1;
    }
}

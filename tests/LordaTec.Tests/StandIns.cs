using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LordaTec.Services;

namespace LordaTec.Tests;

/// <summary>One of the Node stand-ins in stubs/, started on a free port and killed on dispose.</summary>
internal sealed class StandIn : IDisposable
{
    private readonly Process _process;
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    private StandIn(string script, int port, IEnumerable<string> args)
    {
        Port = port;
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "node_modules")))
            dir = Path.GetDirectoryName(dir) ?? throw new InvalidOperationException("stubs/node_modules no encontrado: npm ci en stubs/");
        var info = new ProcessStartInfo("node") { RedirectStandardOutput = true, RedirectStandardInput = true };
        info.ArgumentList.Add(Path.Combine(dir, "stubs", script));
        foreach (var arg in args) info.ArgumentList.Add(arg);

        var ready = new TaskCompletionSource();
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("escuchando") == true) ready.TrySetResult(); };
        _process.BeginOutputReadLine();
        ready.Task.Wait(TimeSpan.FromSeconds(15));
    }

    public static StandIn Signaling(params string[] rooms)
    {
        int port = FreePort();
        return new StandIn("signaling-server.js", port, ["--port", port.ToString(), .. rooms.SelectMany(r => new[] { "--room", r })]);
    }

    public static StandIn Vmix(params string[] args) => Vmix(FreePort(), args);

    public static StandIn Vmix(int port, params string[] args) =>
        new("vmix.js", port, ["--port", port.ToString(), .. args]);

    public static StandIn Atem() => new("atem.js", 9910, []);

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

/// <summary>
/// A crew member without the window: SignalingService and WebRtcService joined the way
/// IntercomWindow.WireSignalingEvents joins them, with every event it receives written down.
/// </summary>
internal sealed class Member : IAsyncDisposable
{
    public SignalingService Sig { get; } = new();
    public WebRtcService Rtc { get; } = new();
    public ConcurrentQueue<string> Seen { get; } = new();
    public string Id => Sig.SocketId;

    public static async Task<Member> JoinAsync(string url, string room, string name, string role)
    {
        var m = new Member();
        var sig = m.Sig;
        var rtc = m.Rtc;
        await sig.ConnectAsync(url);

        sig.OnCurrentUsers += async users =>
        {
            foreach (var (id, info) in users)
            {
                m.Seen.Enqueue($"current-user {id} {info.Name} {info.Role} [{string.Join(",", info.TalkingTargets ?? [])}]");
                rtc.CreatePeerConnection(id, info.Name, info.Role, (peerId, candidate) => Quietly(sig.SendIceCandidate(peerId, candidate)));
                var offer = await rtc.CreateOfferAsync(id);
                await Quietly(sig.SendOffer(id, new { type = "offer", sdp = offer }));
            }
        };
        sig.OnUserJoined += (id, name, role) =>
        {
            m.Seen.Enqueue($"user-joined {id} {name} {role}");
            rtc.CreatePeerConnection(id, name, role, (peerId, candidate) => Quietly(sig.SendIceCandidate(peerId, candidate)));
        };
        sig.OnUserLeft += id =>
        {
            m.Seen.Enqueue($"user-left {id}");
            rtc.ClosePeer(id);
        };
        sig.OnWebRtcOffer += async (id, offer) =>
        {
            m.Seen.Enqueue($"offer {id}");
            var answer = await rtc.HandleOfferAsync(id, offer);
            await Quietly(sig.SendAnswer(id, new { type = "answer", sdp = answer }));
        };
        sig.OnWebRtcAnswer += (id, answer) => { m.Seen.Enqueue($"answer {id}"); rtc.HandleAnswer(id, answer); };
        sig.OnWebRtcIceCandidate += (id, candidate) => { m.Seen.Enqueue($"candidate {id}"); rtc.HandleIceCandidate(id, candidate); };
        sig.OnUserTalkingTarget += (id, _, targets) => m.Seen.Enqueue($"talking {id} [{string.Join(",", targets)}]");
        sig.OnTallyState += (active, preview) => m.Seen.Enqueue($"tally [{string.Join(",", active)}] [{string.Join(",", preview)}]");
        sig.OnTallySyncStatus += msg => m.Seen.Enqueue("status " + msg);
        sig.OnRoomJoined += code => m.Seen.Enqueue("room-joined " + code);

        await sig.JoinRoom(name, role, room);
        await m.SeesAsync("room-joined " + room);
        return m;
    }

    /// <summary>A test may leave while a handler still answers; the window's handlers would crash then.</summary>
    private static async Task Quietly(Task send)
    {
        try { await send; }
        catch (System.Net.WebSockets.WebSocketException) { }
    }

    public Task SeesAsync(string line) => Eventually.True(() => Seen.Contains(line), $"no llegó «{line}»; llegó: {string.Join(" | ", Seen)}");

    public async ValueTask DisposeAsync()
    {
        Rtc.CloseAll();
        await Sig.Disconnect();
    }
}

internal static class Eventually
{
    public static async Task True(Func<bool> condition, string because)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(10)) Assert.Fail(because);
            await Task.Delay(20);
        }
    }
}

/*
 * Runs end-to-end tally checks: each test joins a director member and a camera member to room
 * SALA01 on a signaling server, drives a mixer through program and preview changes, and checks the
 * tally lines the camera receives. Tally is either polled on the director's side by TallyService,
 * whose callbacks emit state and status through the director's signaling connection, or started on
 * the server with StartTallySync. InitializeAsync runs before each test body, and DisposeAsync
 * stops polling before the members and the server are disposed.
 */
using LordaTec.Services;

namespace LordaTec.Tests;

/// <summary>
/// Tally from the vMix and ATEM stand-ins, polled by the Director's PC (TallyService joined to
/// SignalingService as TallyConfigWindow joins it) or by the server, as a camera operator gets it.
/// </summary>
public abstract class TallyTestBase : IAsyncLifetime
{
    private protected readonly StandIn Server = StandIn.Signaling("SALA01");
    protected readonly TallyService Tally = new();
    private protected Member Director = null!;
    private protected Member Camera = null!;

    /// <summary>
    /// Maps role names to mixer input numbers, and two roles can share one input. With program 1
    /// and preview 2 the camera sees program [Cámara 1,Cámara 3] and preview [Cámara 2]; a role
    /// whose input is in neither bus appears in no list.
    /// </summary>
    protected static readonly Dictionary<string, int> Mapping = new()
    {
        ["Cámara 1"] = 1, ["Cámara 2"] = 2, ["Cámara 3"] = 1,
    };

    public async Task InitializeAsync()
    {
        Director = await Member.JoinAsync(Server.Url, "SALA01", "Ana", "Director");
        Camera = await Member.JoinAsync(Server.Url, "SALA01", "Beto", "Cámara 1");
    }

    public async Task DisposeAsync()
    {
        // Polling stops first, so no callback emits through a Director connection that is being
        // disposed.
        Tally.Stop();
        await Director.DisposeAsync();
        await Camera.DisposeAsync();
        Server.Dispose();
    }

    /// <summary>
    /// Both callbacks send through the director's connection, and the room passes what they send on
    /// to the camera member.
    /// </summary>
    protected void StartLocal(string ip) => Tally.StartLocal("SALA01", ip, Mapping,
        (rc, prog, prev) => Director.Sig.EmitLocalTallyState(rc, prog, prev),
        (rc, st) => Director.Sig.EmitLocalTallyStatus(rc, st));

    protected void StartLocalAtem(string ip) => Tally.StartLocalAtem("SALA01", ip, Mapping,
        (rc, prog, prev) => Director.Sig.EmitLocalTallyState(rc, prog, prev),
        (rc, st) => Director.Sig.EmitLocalTallyStatus(rc, st));
}

public class VmixTallyTests : TallyTestBase
{
    /// <summary>
    /// The Cut function swaps program and preview, so active 1 with preview 2 becomes active 2 with
    /// preview 1.
    /// </summary>
    private static async Task CutAsync(StandIn vmix)
    {
        using var http = new HttpClient();
        await http.GetStringAsync($"{vmix.Url}/api?Function=Cut");
    }

    [Fact]
    public async Task LocalVmix_LightsEveryRoleOnProgramAndPreview_ThroughTheRoomRelay()
    {
        using var vmix = StandIn.Vmix("--active", "1", "--preview", "2");
        StartLocal($"127.0.0.1:{vmix.Port}");

        await Camera.SeesAsync("tally [Cámara 1,Cámara 3] [Cámara 2]");
        await Camera.SeesAsync($"status 🟢 (Local) vMix 127.0.0.1:{vmix.Port} — PGM: 1 PVW: 2");
        await CutAsync(vmix);
        await Camera.SeesAsync("tally [Cámara 2] [Cámara 1,Cámara 3]");
    }

    [Fact]
    public async Task LocalVmix_Unreachable_ReportsARedStatus_AndGreenAgainWhenItAnswers()
    {
        // The port is picked up front so the mixer can come back on the same address that the
        // tally keeps polling.
        int port = StandIn.FreePort();
        var green = $"status 🟢 (Local) vMix 127.0.0.1:{port} — PGM: 1 PVW: 2";
        using (StandIn.Vmix(port))
        {
            StartLocal($"127.0.0.1:{port}");
            await Camera.SeesAsync(green);
        }

        await Eventually.True(() => Camera.Seen.Any(s => s.StartsWith("status 🔴 (Local) Error contactando vMix")),
            "sin estado 🔴: " + string.Join(" | ", Camera.Seen));
        // Back with the same inputs as before the outage: the red status must not stay.
        using var back = StandIn.Vmix(port);
        // The green line must appear twice, once before the outage and once after recovery, which
        // shows that the status is emitted again even though the inputs did not change.
        await Eventually.True(() => Camera.Seen.Count(s => s == green) == 2,
            "sin estado 🟢 tras volver vMix: " + string.Join(" | ", Camera.Seen));
    }

    [Fact]
    public async Task ServerMode_Vmix_TallyReachesTheRoom()
    {
        using var vmix = StandIn.Vmix("--active", "2", "--preview", "1");
        await Director.Sig.StartTallySync("SALA01", $"127.0.0.1:{vmix.Port}", Mapping, "vmix");

        await Camera.SeesAsync("tally [Cámara 2] [Cámara 1,Cámara 3]");
        await CutAsync(vmix);
        await Camera.SeesAsync("tally [Cámara 1,Cámara 3] [Cámara 2]");
        await Director.Sig.StopTallySync("SALA01");
    }
}

public class TallyRelayTests : TallyTestBase
{
    [Fact]
    public async Task LocalTallyBurst_ReachesTheCameraInTheOrderSent()
    {
        var sent = Enumerable.Range(1, 50).Select(i => $"tally [Cámara {i}] []").ToList();
        // Each emit is awaited before the next one is sent, so the expected order at the camera is
        // the send order.
        for (int i = 1; i <= 50; i++)
            await Director.Sig.EmitLocalTallyState("SALA01", [$"Cámara {i}"], []);

        await Eventually.True(() => Camera.Seen.Count(s => s.StartsWith("tally")) == 50, "no llegaron los 50 estados");
        Assert.Equal(sent, Camera.Seen.Where(s => s.StartsWith("tally")).ToList());
    }
}

/// <summary>
/// xUnit runs tests that share a collection name one at a time. These tests point tally at a bare
/// IP with no port, so otherwise they would share one endpoint.
/// </summary>
[Collection("ATEM")]
public class AtemTallyTests : TallyTestBase
{
    [Fact]
    public async Task LocalAtem_RolesFollowProgramAndPreview()
    {
        using var atem = StandIn.Atem();
        StartLocalAtem("127.0.0.1");

        await Camera.SeesAsync("tally [Cámara 1,Cámara 3] [Cámara 2]");
        atem.Send("cut");
        await Camera.SeesAsync("tally [Cámara 2] [Cámara 1,Cámara 3]");
    }

    [Fact]
    public async Task ServerMode_Atem_TallyReachesTheRoom()
    {
        using var atem = StandIn.Atem();
        await Director.Sig.StartTallySync("SALA01", "127.0.0.1", Mapping, "atem");

        await Camera.SeesAsync("tally [Cámara 1,Cámara 3] [Cámara 2]");
        atem.Send("preview 3");
        // Preview moves to input 3, which no role maps to, so the preview list becomes empty while
        // program stays unchanged.
        await Camera.SeesAsync("tally [Cámara 1,Cámara 3] []");
        await Director.Sig.StopTallySync("SALA01");
    }
}

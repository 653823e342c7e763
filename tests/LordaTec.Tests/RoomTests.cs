using LordaTec.Models;
using LordaTec.Services;

namespace LordaTec.Tests;

/// <summary>Rooms, roster, voice link and talking targets against the signaling stand-in.</summary>
public class RoomTests : IDisposable
{
    private readonly StandIn _server = StandIn.Signaling("SALA01");

    public void Dispose() => _server.Dispose();

    private async Task<string> RoomErrorAsync(Func<SignalingService, Task> send)
    {
        var sig = new SignalingService();
        var error = new TaskCompletionSource<string>();
        await sig.ConnectAsync(_server.Url);
        sig.OnRoomError += msg => error.TrySetResult(msg);
        await send(sig);
        var msg = await error.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await sig.Disconnect();
        return msg;
    }

    [Fact]
    public async Task CreateRoom_TheTicketIsRefused()
    {
        var msg = await RoomErrorAsync(sig => sig.CreateRoom("Ana", "Director", "EVT-123", "DEV-WIN-1"));
        Assert.Contains("Ticket", msg);
    }

    [Fact]
    public async Task JoinRoom_UnknownCode_GetsRoomError()
    {
        var msg = await RoomErrorAsync(sig => sig.JoinRoom("Ana", "Productor", "NOEXISTE"));
        Assert.Contains("NOEXISTE", msg);
    }

    [Fact]
    public async Task JoinRoom_GetsRoomJoinedAndARosterWithWhoIsAlreadyTalking()
    {
        await using var director = await Member.JoinAsync(_server.Url, "SALA01", "Ana", "Director");
        await director.Sig.SendTalkingTarget("SALA01", ["ALL"]);
        await Task.Delay(200);

        await using var camera = await Member.JoinAsync(_server.Url, "SALA01", "Beto", "Cámara 1");

        await camera.SeesAsync($"current-user {director.Id} Ana Director [ALL]");
    }

    [Fact]
    public async Task Roster_AMemberWhoJoinsAndLeavesReachesTheOthers()
    {
        await using var director = await Member.JoinAsync(_server.Url, "SALA01", "Ana", "Director");
        var talent = await Member.JoinAsync(_server.Url, "SALA01", "Caro", "Talento");
        var talentId = talent.Id;

        await director.SeesAsync($"user-joined {talentId} Caro Talento");
        await talent.DisposeAsync();
        await director.SeesAsync($"user-left {talentId}");
        Assert.DoesNotContain(director.Rtc.GetAllPeers(), p => p.PeerId == talentId);
    }

    [Fact]
    public async Task VoiceLink_TwoMembersNegotiateThroughTheServer_AndRtpFlows()
    {
        await using var director = await Member.JoinAsync(_server.Url, "SALA01", "Ana", "Director");
        await using var camera = await Member.JoinAsync(_server.Url, "SALA01", "Beto", "Cámara 2");

        await director.SeesAsync($"offer {camera.Id}");
        await camera.SeesAsync($"answer {director.Id}");
        await director.SeesAsync($"candidate {camera.Id}");
        await camera.SeesAsync($"candidate {director.Id}");

        var atDirector = Assert.Single(director.Rtc.GetAllPeers());
        var atCamera = Assert.Single(camera.Rtc.GetAllPeers());
        Assert.Equal(("Beto", "Cámara 2"), (atDirector.PeerName, atDirector.PeerRole));
        Assert.Equal(("Ana", "Director"), (atCamera.PeerName, atCamera.PeerRole));

        // The negotiated addresses carry RTP from the camera to the director.
        var received = new TaskCompletionSource<byte[]>();
        atDirector.Pc.OnRtpPacketReceived += (_, _, packet) => received.TrySetResult(packet.Payload);
        atCamera.Pc.SendAudio(3, [1, 2, 3]);
        Assert.Equal(new byte[] { 1, 2, 3 }, await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task TalkingTargets_ReachTheOthers_AndAnEmptyListWhenTalkStops()
    {
        await using var director = await Member.JoinAsync(_server.Url, "SALA01", "Ana", "Director");
        await using var camera = await Member.JoinAsync(_server.Url, "SALA01", "Beto", "Cámara 3");

        await director.Sig.SendTalkingTarget("SALA01", [camera.Id]);
        await camera.SeesAsync($"talking {director.Id} [{camera.Id}]");
        await director.Sig.SendTalkingTarget("SALA01", []);
        await camera.SeesAsync($"talking {director.Id} []");
    }

    [Fact]
    public async Task AudioPrograma_JoinsAsItsOwnMember_OffersAndTalksToAll_AndLeavesOnStop()
    {
        await using var director = await Member.JoinAsync(_server.Url, "SALA01", "Ana", "Director");
        var program = new AudioProgramaService();
        var statuses = new List<string>();
        program.OnStatusChange += s => { lock (statuses) statuses.Add(s); };

        await program.StartAsync(_server.Url, "SALA01", "{0.0.1.00000000}.{vb-cable}");

        await Eventually.True(() => director.Seen.Any(s => s.StartsWith("user-joined ") && s.EndsWith(" Audio Programa Audio Programa")),
            "Audio Programa no entró");
        var programId = director.Seen.First(s => s.StartsWith("user-joined ")).Split(' ')[1];
        await director.SeesAsync($"offer {programId}");
        await director.SeesAsync($"talking {programId} [ALL]");
        Assert.Contains("🟢 Audio Programa en sala SALA01", statuses);

        await program.StopAsync();
        await director.SeesAsync($"user-left {programId}");
    }

    [Fact]
    public async Task Reconnect_ThenJoinRoom_GetsRoomJoinedAgain()
    {
        await using var camera = await Member.JoinAsync(_server.Url, "SALA01", "Beto", "Cámara 4");
        var rejoined = new TaskCompletionSource<string>();
        camera.Sig.OnRoomJoined += code => rejoined.TrySetResult(code);

        camera.Rtc.CloseAll();
        await camera.Sig.Reconnect();
        await camera.Sig.JoinRoom("Beto", "Cámara 4", "SALA01");

        Assert.Equal("SALA01", await rejoined.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(camera.Sig.IsConnected);
    }

    [Fact]
    public async Task CurrentUsers_IsReplayedToAHandlerThatSubscribesLate()
    {
        await using var director = await Member.JoinAsync(_server.Url, "SALA01", "Ana", "Director");
        await using var camera = await Member.JoinAsync(_server.Url, "SALA01", "Beto", "Cámara 5");
        await camera.SeesAsync($"current-user {director.Id} Ana Director []");

        Dictionary<string, UserInfo>? replayed = null;
        camera.Sig.OnCurrentUsers += users => replayed = users;

        Assert.NotNull(replayed);
        Assert.Equal("Ana", replayed[director.Id].Name);
    }
}

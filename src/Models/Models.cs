/*
 * AppState is a process-wide singleton holding the local user's identity, talk and listen
 * selections, selected device ids and one instance of each service. Initialize must run before
 * Instance is read, and calling it again replaces every service. UserInfo maps the JSON fields
 * name, role and talkingTargets.
 */
using Newtonsoft.Json;
using LordaTec.Services;

namespace LordaTec.Models;

public class AppState
{
    private static AppState? _instance;
    public static AppState Instance => _instance ?? throw new InvalidOperationException("AppState no inicializado");

    public static void Initialize()
    {
        _instance = new AppState();
    }

    public string MyName { get; set; } = "";
    public string MyRole { get; set; } = "";
    public string MyRoomCode { get; set; } = "";
    public string MySocketId { get; set; } = "";
    /// <summary>
    /// Both target and source lists start as the single entry "ALL".
    /// </summary>
    public List<string> TalkingTargets { get; set; } = ["ALL"];
    public List<string> ListeningSources { get; set; } = ["ALL"];
    public bool IsPttActive { get; set; }
    public bool IsOpenMic { get; set; }
    public string? CurrentMicId { get; set; }
    public string? CurrentSpeakerId { get; set; }

    public SignalingService Signaling { get; }
    public WebRtcService WebRtc { get; }
    public AudioService Audio { get; }
    public TallyService Tally { get; }
    public KeepAliveService KeepAlive { get; }
    public AudioProgramaService AudioPrograma { get; }
    public string ServerUrl { get; set; } = "https://intercom-server.example:2323";
    public string? VmixIp { get; set; }

    private AppState()
    {
        Signaling = new SignalingService();
        WebRtc    = new WebRtcService();
        Audio     = new AudioService();
        Tally     = new TallyService();
        KeepAlive = new KeepAliveService();
        AudioPrograma = new AudioProgramaService();
    }

    /// <summary>
    /// Stops services in a fixed order: keep-alive and tally first, then program audio, blocking
    /// until its stop task completes, then the peer connections, signaling and finally audio.
    /// </summary>
    public void Cleanup()
    {
        KeepAlive.Stop();
        Tally.Disconnect();
        AudioPrograma.StopAsync().Wait();
        WebRtc.CloseAll();
        Signaling.Disconnect();
        Audio.Stop();
    }
}

public class UserInfo
{
    [JsonProperty("name")]
    public string Name { get; set; } = "";

    [JsonProperty("role")]
    public string Role { get; set; } = "";

    [JsonProperty("talkingTargets")]
    public List<string>? TalkingTargets { get; set; }
}

using LordaTec.Helpers;

namespace LordaTec.Services;

/// <summary>
/// Sends a capture device (the program feed, usually VB-Cable) into the room as a member of its
/// own, with its own signaling connection and peers, so that every crew member hears it as one
/// more voice that the "Audio Programa" mute switch can silence.
/// </summary>
public class AudioProgramaService
{
    private const string MemberName = "Audio Programa";

    private SignalingService? _sig;
    private WebRtcService? _rtc;

    public event Action<string>? OnStatusChange;

    public async Task StartAsync(string serverUrl, string roomCode, string deviceId)
    {
        // A second start replaces the running member instead of adding another one.
        await StopAsync();

        var sig = new SignalingService();
        var rtc = new WebRtcService();
        _sig = sig;
        _rtc = rtc;

        // The handlers below and the peers' candidates run on the socket's and the peers' threads,
        // where an exception escaping an async lambda ends the process: a send racing StopAsync's
        // disconnect must only be logged.
        async Task SendIceCandidate(string peerId, object candidate)
        {
            try { await sig.SendIceCandidate(peerId, candidate); }
            catch (Exception ex) { Logger.Log("AudioPrograma", "ERROR enviando candidato: " + ex.Message); }
        }

        // Peers are joined exactly as IntercomWindow joins them: offers to the members already in
        // the room, and answers to those who join later.
        sig.OnCurrentUsers += async users =>
        {
            try
            {
                foreach (var (id, info) in users)
                {
                    rtc.CreatePeerConnection(id, info.Name, info.Role, SendIceCandidate);
                    var offer = await rtc.CreateOfferAsync(id);
                    await sig.SendOffer(id, new { type = "offer", sdp = offer });
                }
            }
            catch (Exception ex) { Logger.Log("AudioPrograma", "ERROR ofertando: " + ex.Message); }
        };
        sig.OnUserJoined += (id, name, role) =>
            rtc.CreatePeerConnection(id, name, role, SendIceCandidate);
        sig.OnUserLeft += rtc.ClosePeer;
        sig.OnWebRtcOffer += async (id, offer) =>
        {
            try
            {
                var answer = await rtc.HandleOfferAsync(id, offer);
                await sig.SendAnswer(id, new { type = "answer", sdp = answer });
            }
            catch (Exception ex) { Logger.Log("AudioPrograma", "ERROR respondiendo: " + ex.Message); }
        };
        sig.OnWebRtcAnswer += rtc.HandleAnswer;
        sig.OnWebRtcIceCandidate += rtc.HandleIceCandidate;

        // Listeners unmute a peer only while it talks to them, so the program feed talks to
        // everyone for as long as it is in the room.
        sig.OnRoomJoined += async code =>
        {
            OnStatusChange?.Invoke($"🟢 Audio Programa en sala {code}");
            try { await sig.SendTalkingTarget(roomCode, ["ALL"]); }
            catch (Exception ex) { Logger.Log("AudioPrograma", "ERROR anunciando: " + ex.Message); }
        };
        sig.OnRoomError += msg => OnStatusChange?.Invoke("🔴 Audio Programa: " + msg);

        try
        {
            OnStatusChange?.Invoke("🟡 Conectando Audio Programa...");
            await rtc.InitializeAudioAsync(deviceId, "");
            rtc.SetLocalMuted(false);
            await sig.ConnectAsync(serverUrl);
            await sig.JoinRoom(MemberName, MemberName, roomCode);
            Logger.Log("AudioPrograma", $"Entrando a sala {roomCode} con dispositivo {deviceId}");
        }
        catch (Exception ex)
        {
            Logger.Log("AudioPrograma", "ERROR al iniciar: " + ex.Message);
            OnStatusChange?.Invoke("🔴 Error Audio Programa: " + ex.Message);
        }
    }

    /// <summary>
    /// App.OnExit blocks the UI thread on this task, so the disconnect runs on the thread pool,
    /// where none of SignalingService's awaits can queue behind the blocked UI thread.
    /// </summary>
    public async Task StopAsync()
    {
        var sig = _sig;
        var rtc = _rtc;
        _sig = null;
        _rtc = null;
        if (sig == null) return;

        // Releasing the capture device can fail (a device gone, no winmm); the member must still
        // leave the room.
        try { rtc?.CloseAll(); }
        catch (Exception ex) { Logger.Log("AudioPrograma", "ERROR liberando audio: " + ex.Message); }
        await Task.Run(sig.Disconnect).ConfigureAwait(false);
        Logger.Log("AudioPrograma", "Detenido");
    }
}

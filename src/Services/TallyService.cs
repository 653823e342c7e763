/*
 * Produces tally state locally and turns program and preview input numbers into lists of role ids
 * through the caller's mapping. The input numbers come either from polling the vMix HTTP API or
 * from an ATEM client's events. Results go out through the two callbacks passed in and through
 * OnStatusChange. Only one mode runs at a time: each Start method first calls Stop, which cancels
 * the running loop and disposes the ATEM client.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LordaTec.Helpers;

namespace LordaTec.Services;

public class TallyService
{
    /// <summary>
    /// The 900 ms timeout bounds each poll. A timeout surfaces as TaskCanceledException while ct is
    /// not cancelled, so the filtered catch below treats it as an error, not as a stop.
    /// </summary>
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(900) };
    private CancellationTokenSource? _cts;
    private string _vmixUrl = "";
    private string _roomCode = "";
    /// <summary>
    /// Copied from the caller's dictionary, so later changes to that dictionary do not reach a
    /// running loop.
    /// </summary>
    private Dictionary<string, int> _mapping = new();
    private AtemUdpClient? _atem;

    public event Action<string>? OnStatusChange;
    /// <summary>
    /// Stop sets _cts to null, so this turns false as soon as Stop returns.
    /// </summary>
    public bool IsLocalActive => _cts != null && !_cts.IsCancellationRequested;

    public void StartLocal(string roomCode, string ip, Dictionary<string, int> mapping,
        Func<string, List<string>, List<string>, Task> emitTallyState,
        Func<string, string, Task> emitStatus)
    {
        Stop();
        _roomCode = roomCode;
        _mapping = new Dictionary<string, int>(mapping);

        string baseIp = ip.Contains(':') ? ip : $"{ip}:8088";
        _vmixUrl = $"http://{baseIp}/api";

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        Logger.Log("Tally", $"Modo local iniciado, URL={_vmixUrl}, mapeo={mapping.Count} cámaras");
        OnStatusChange?.Invoke($"🟡 Conectando local a {baseIp}...");

        _ = Task.Run(async () =>
        {
            int? lastActive = null;
            int? lastPreview = null;
            bool firstSuccess = true;
            bool loggedSample = false;  // Log primera respuesta para diagnóstico

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var xml = await _http.GetStringAsync(_vmixUrl, ct);

                    // Log una sola vez con muestra suficiente para ver estructura XML.
                    if (!loggedSample)
                    {
                        string sample = xml.Length > 800 ? xml.Substring(0, 800) : xml;
                        Logger.Log("Tally", $"Respuesta vMix ({xml.Length} chars). Primeros 800:\n{sample}");
                        loggedSample = true;
                    }

                    // Only the first <active> and <preview> tags that hold digits are read. If
                    // neither is present, no role matches, but an empty state is still emitted.
                    var activeMatch = Regex.Match(xml, @"<active>(\d+)</active>", RegexOptions.IgnoreCase);
                    var previewMatch = Regex.Match(xml, @"<preview>(\d+)</preview>", RegexOptions.IgnoreCase);
                    int? activeInput = activeMatch.Success ? int.Parse(activeMatch.Groups[1].Value) : null;
                    int? previewInput = previewMatch.Success ? int.Parse(previewMatch.Groups[1].Value) : null;

                    var activeRoles = new List<string>();
                    var previewRoles = new List<string>();

                    // For example, with mapping {a:1, b:3, c:3}, active 3 and preview 1, active is
                    // [b, c] and preview is [a]. A null input matches no role.
                    foreach (var (roleId, camNum) in _mapping)
                    {
                        if (camNum == activeInput) activeRoles.Add(roleId);
                        if (camNum == previewInput) previewRoles.Add(roleId);
                    }

                    // State is sent on every successful poll, about every 100 ms plus the request
                    // time, while status is sent only as the comment below describes.
                    await emitTallyState(roomCode, activeRoles, previewRoles);
                    var statusMsg = $"🟢 (Local) vMix {baseIp} — PGM: {activeInput?.ToString() ?? "-"} PVW: {previewInput?.ToString() ?? "-"}";
                    // Status is sent on the first success, on the first success after an error
                    // (whose red status it replaces), and then only when program or preview changes.
                    if (!firstSuccess && activeInput == lastActive && previewInput == lastPreview)
                        { /* skip */ }
                    else
                    {
                        OnStatusChange?.Invoke(statusMsg);
                        await emitStatus(roomCode, statusMsg);
                        firstSuccess = false;
                    }

                    lastActive = activeInput;
                    lastPreview = previewInput;
                }
                catch (TaskCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    var errorMsg = $"🔴 (Local) Error contactando vMix: {ex.Message}";
                    OnStatusChange?.Invoke(errorMsg);
                    await emitStatus(roomCode, errorMsg);
                    // Every failed poll sends a red status and then waits 2 s. Setting
                    // firstSuccess means the next successful poll reports green again.
                    firstSuccess = true;
                    // Task.Delay throws here only when ct is cancelled, which ends the loop.
                    try { await Task.Delay(2000, ct); } catch { break; }
                    continue;
                }

                // Polling interval: 100ms
                try { await Task.Delay(100, ct); } catch { break; }
            }
            Logger.Log("Tally", $"Modo local detenido");
        }, ct);
    }

    public void StartLocalAtem(string roomCode, string ip, Dictionary<string, int> mapping,
        Func<string, List<string>, List<string>, System.Threading.Tasks.Task> emitTallyState,
        Func<string, string, System.Threading.Tasks.Task> emitStatus)
    {
        Stop();
        _roomCode = roomCode;
        _mapping = new Dictionary<string, int>(mapping);
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // IP sin puerto en etiqueta
        string pureIp = ip.Contains(':') ? ip.Split(':')[0] : ip;

        _atem = new AtemUdpClient();
        _atem.OnStatus += msg =>
        {
            OnStatusChange?.Invoke(msg + " (local)");
            // The emit tasks are started and discarded, so any failure inside them is not seen
            // here.
            _ = emitStatus(roomCode, msg + " (local)");
        };
        _atem.OnError += msg =>
        {
            var errorMsg = "🔴 (Local) ATEM: " + msg;
            OnStatusChange?.Invoke(errorMsg);
            _ = emitStatus(roomCode, errorMsg);
        };
        // Every change event sends both state and status. Unlike the vMix loop, there is no
        // comparison with earlier values here.
        _atem.OnTallyChanged += (prog, prev) =>
        {
            var active = new List<string>();
            var preview = new List<string>();
            foreach (var (role, cam) in _mapping)
            {
                if (cam == prog) active.Add(role);
                if (cam == prev) preview.Add(role);
            }
            _ = emitTallyState(roomCode, active, preview);
            var statusMsg = $"🟢 (Local) ATEM {pureIp} — PGM: {prog} PVW: {prev}";
            OnStatusChange?.Invoke(statusMsg);
            _ = emitStatus(roomCode, statusMsg);
        };

        Logger.Log("Tally", $"Modo local ATEM iniciado, IP={pureIp}, mapeo={mapping.Count} cámaras");
        OnStatusChange?.Invoke("🟡 Conectando local a ATEM " + pureIp + "...");
        _atem.ConnectAsync(pureIp, ct);
    }

    public void Stop()
    {
        // The status is raised on every call, even when nothing is running, and so also at the
        // start of each Start method, before its connecting status.
        _cts?.Cancel();
        _cts = null;
        // Exceptions from disposing are ignored, so the status below is still raised.
        try { _atem?.Dispose(); } catch { }
        _atem = null;
        OnStatusChange?.Invoke("Detenido");
    }

    public void Disconnect() => Stop();
}

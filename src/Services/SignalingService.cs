/*
 * Wraps a Socket.IO connection that carries room, WebRTC signaling and tally messages.
 * ConnectAsync replaces any earlier socket and registers one handler per server event. Each
 * handler turns the event's positional JSON arguments into plain values and raises the matching C#
 * event. Only then does ConnectAsync open the connection. The room, Send and Emit methods go the
 * other way and do nothing until ConnectAsync has created a socket. The latest current-users
 * roster is kept, so a subscriber that attaches after it arrived still receives it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LordaTec.Models;
using Newtonsoft.Json.Linq;
using SocketIOClient;
using SocketIOClient.Transport;
using SocketIO.Core;

using LordaTec.Helpers;

namespace LordaTec.Services;

public class SignalingService
{
    /// <summary>
    /// Null until the first ConnectAsync. Each later ConnectAsync replaces it rather than reusing
    /// it.
    /// </summary>
    private SocketIOClient.SocketIO? _socket;
    // Buffer: current-users puede llegar en el mismo tick que `connect`, antes de que
    // IntercomWindow subscriba a OnCurrentUsers. Guardamos el último valor y reproducimos al
    // suscribirse si hay uno pendiente.
    private Dictionary<string, UserInfo>? _bufferedCurrentUsers;
    /// <summary>
    /// Backing delegate for the custom OnCurrentUsers accessors. It is read and written only while
    /// holding _currentUsersLock.
    /// </summary>
    private Action<Dictionary<string, UserInfo>>? _onCurrentUsers;
    // A subscriber added on the UI thread while current-users arrives on the socket thread must
    // get that roster once: either in the replay or in the call to all handlers.
    private readonly object _currentUsersLock = new();

    public event Action? OnConnected;
    public event Action<int>? OnReconnected;
    public event Action<string>? OnRoomCreated;
    public event Action<string>? OnRoomJoined;
    public event Action<string>? OnRoomError;
    public event Action<Dictionary<string, UserInfo>>? OnCurrentUsers
    {
        add
        {
            Dictionary<string, UserInfo>? buffered;
            lock (_currentUsersLock)
            {
                _onCurrentUsers += value;
                buffered = _bufferedCurrentUsers;
            }
            // Si ya hay un buffered (load ya llegó antes de la suscripción), reproducirlo ahora.
            if (buffered != null && value != null)
            {
                LordaTec.Helpers.Logger.Log("Signal", $"Replaying buffered current-users con {buffered.Count} usuarios");
                // The replay runs on the subscribing thread and outside the lock, so the socket
                // thread is not held up while this handler runs. The buffer is not cleared
                // afterwards, so every later subscriber is also given the same roster until a
                // newer one arrives or ConnectAsync resets it.
                value(buffered);
            }
        }
        remove { lock (_currentUsersLock) _onCurrentUsers -= value; }
    }
    public event Action<string, string, string>? OnUserJoined;
    public event Action<string>? OnUserLeft;
    public event Action<string, string, List<string>>? OnUserTalkingTarget;
    public event Action<string, JObject>? OnWebRtcOffer;
    public event Action<string, JObject>? OnWebRtcAnswer;
    public event Action<string, JObject>? OnWebRtcIceCandidate;
    public event Action<List<string>, List<string>>? OnTallyUpdate;
    public event Action<string>? OnTallySyncStatus;
    public event Action<List<string>, List<string>>? OnTallyState;

    /// <summary>
    /// Empty string while no socket exists.
    /// </summary>
    public string SocketId => _socket?.Id ?? "";
    public bool IsConnected => _socket?.Connected ?? false;

    /// <summary>
    /// Reads the event's arguments as one JSON array, and an unparsable payload gives an empty
    /// array. Handlers then index the array directly, so an event with fewer arguments than
    /// expected throws inside the handler's try: the error is only logged and no C# event is
    /// raised.
    /// </summary>
    private static JArray ParseArgs(SocketIOResponse response)
    {
        try { return JArray.Parse(response.ToString() ?? "[]"); }
        catch { return new JArray(); }
    }

    /// <summary>
    /// SocketIOClient runs an Action handler through Task.Run, so events that arrive close
    /// together would be raised in any order; a handler returning a Task is called in arrival
    /// order, so a tally state, a talking target or a candidate is never overtaken by an older one.
    /// </summary>
    private void OnInOrder(string eventName, Action<SocketIOResponse> handler) =>
        _socket!.On(eventName, response => { handler(response); return Task.CompletedTask; });

    public async Task ConnectAsync(string serverUrl)
    {
        // Handlers are registered on the socket object itself, so replacing the socket keeps one
        // set of handlers per event instead of adding another set on every call.
        if (_socket != null)
        {
            await _socket.DisconnectAsync();
            _socket.Dispose();
        }
        // The last connection's roster must not be replayed to a window of the next room.
        lock (_currentUsersLock) _bufferedCurrentUsers = null;

        // Reconnection is retried with no practical limit, waiting between 1 s and 30 s with a
        // randomization factor of 0.5. WebSocket is the only transport, with Engine.IO protocol 4.
        _socket = new SocketIOClient.SocketIO(serverUrl, new SocketIOOptions
        {
            Reconnection = true,
            ReconnectionAttempts = int.MaxValue,
            ReconnectionDelay = 1000,
            ReconnectionDelayMax = 30000,
            RandomizationFactor = 0.5,
            Transport = TransportProtocol.WebSocket,
            EIO = EngineIO.V4,
        });

        _socket.OnConnected += (_, _) =>
        {
            LordaTec.Helpers.Logger.Log("Signal", "Conectado, socketId=" + _socket?.Id);
            OnConnected?.Invoke();
        };
        
        _socket.OnReconnected += (_, attempt) =>
        {
            LordaTec.Helpers.Logger.Log("Signal", $"Reconectado tras {attempt} intentos");
            // attempt is passed to OnReconnected subscribers unchanged.
            OnReconnected?.Invoke(attempt);
        };

        _socket.OnDisconnected += (_, reason) => LordaTec.Helpers.Logger.Log("Signal", "Desconectado: " + reason);
        _socket.OnError += (_, ex) => LordaTec.Helpers.Logger.Log("Signal", "Error: " + ex);

        OnInOrder("room-created", response =>
        {
            try
            {
                var args = ParseArgs(response);
                // The code is passed on as text, and a null token becomes an empty code instead of
                // skipping the event.
                string code = args[0]?.ToString() ?? "";
                LordaTec.Helpers.Logger.Log("Signal", $"room-created: {code}");
                OnRoomCreated?.Invoke(code);
            }
            catch (Exception ex) { LordaTec.Helpers.Logger.Log("Signal", "ERROR room-created: " + ex.Message); }
        });

        OnInOrder("room-joined", response =>
        {
            try
            {
                var args = ParseArgs(response);
                string code = args[0]?.ToString() ?? "";
                LordaTec.Helpers.Logger.Log("Signal", $"room-joined: {code}");
                OnRoomJoined?.Invoke(code);
            }
            catch (Exception ex) { LordaTec.Helpers.Logger.Log("Signal", "ERROR room-joined: " + ex.Message); }
        });

        OnInOrder("room-error", response =>
        {
            try
            {
                var args = ParseArgs(response);
                string msg = args[0]?.ToString() ?? "";
                LordaTec.Helpers.Logger.Log("Signal", $"room-error: {msg}");
                OnRoomError?.Invoke(msg);
            }
            catch (Exception ex) { LordaTec.Helpers.Logger.Log("Signal", "ERROR room-error: " + ex.Message); }
        });

        OnInOrder("current-users", response =>
        {
            try
            {
                var args = ParseArgs(response);
                // The payload must be a single object. Its property names become the dictionary
                // keys and its object values become UserInfo entries; properties whose values are
                // not objects are skipped.
                var obj = args[0] as JObject;
                if (obj == null)
                {
                    LordaTec.Helpers.Logger.Log("Signal", "current-users: payload no es objeto");
                    return;
                }
                var users = new Dictionary<string, UserInfo>();
                foreach (var prop in obj.Properties())
                {
                    if (prop.Value is JObject inner)
                    {
                        users[prop.Name] = inner.ToObject<UserInfo>();
                    }
                }
                LordaTec.Helpers.Logger.Log("Signal", $"current-users parseado: {users.Count} usuarios — IDs: {string.Join(",", users.Keys)}");
                // Bufferear el valor (clave: los event-subscribers se suscriben DESPUÉS de connect)
                Action<Dictionary<string, UserInfo>>? handlers;
                // Storing the roster and copying the handlers under the same lock pairs with the
                // add accessor. A handler added after this point is given the roster by its
                // replay, and one added before is already in the copy.
                lock (_currentUsersLock)
                {
                    _bufferedCurrentUsers = users;
                    handlers = _onCurrentUsers;
                }
                // Invoked after the lock is released. Delegates are immutable, so later subscribe
                // or unsubscribe calls do not change this copy.
                handlers?.Invoke(users);
            }
            catch (Exception ex) { LordaTec.Helpers.Logger.Log("Signal", "ERROR parseando current-users: " + ex.Message); }
        });

        OnInOrder("user-joined", response =>
        {
            try
            {
                var args = ParseArgs(response);
                string sid = args[0]?.ToString() ?? "";
                string name = args[1]?.ToString() ?? "";
                string role = args[2]?.ToString() ?? "";
                LordaTec.Helpers.Logger.Log("Signal", $"user-joined: {sid} ({name}, {role})");
                OnUserJoined?.Invoke(sid, name, role);
            }
            catch (Exception ex) { LordaTec.Helpers.Logger.Log("Signal", "ERROR user-joined: " + ex.Message); }
        });

        OnInOrder("user-left", response =>
        {
            try
            {
                var args = ParseArgs(response);
                string sid = args[0]?.ToString() ?? "";
                LordaTec.Helpers.Logger.Log("Signal", $"user-left: {sid}");
                OnUserLeft?.Invoke(sid);
            }
            catch (Exception ex) { LordaTec.Helpers.Logger.Log("Signal", "ERROR user-left: " + ex.Message); }
        });

        OnInOrder("webrtc-offer", response =>
        {
            try
            {
                var args = ParseArgs(response);
                string from = args[0]?.ToString() ?? "";
                // The offer is passed on only when the second argument is a JSON object. Anything
                // else is logged as received and then dropped.
                var offerToken = args[1] as JObject;
                LordaTec.Helpers.Logger.Log("Signal", $"webrtc-offer de {from}");
                if (offerToken != null)
                    OnWebRtcOffer?.Invoke(from, offerToken);
            }
            catch (Exception ex) { LordaTec.Helpers.Logger.Log("Signal", "ERROR webrtc-offer: " + ex.Message); }
        });

        OnInOrder("webrtc-answer", response =>
        {
            try
            {
                var args = ParseArgs(response);
                string from = args[0]?.ToString() ?? "";
                var answerToken = args[1] as JObject;
                LordaTec.Helpers.Logger.Log("Signal", $"webrtc-answer de {from}");
                if (answerToken != null)
                    OnWebRtcAnswer?.Invoke(from, answerToken);
            }
            catch (Exception ex) { LordaTec.Helpers.Logger.Log("Signal", "ERROR webrtc-answer: " + ex.Message); }
        });

        OnInOrder("webrtc-ice-candidate", response =>
        {
            try
            {
                var args = ParseArgs(response);
                string from = args[0]?.ToString() ?? "";
                var candidateToken = args[1] as JObject;
                // Like offers, a candidate is passed on only when it is a JSON object, but
                // candidates are not logged.
                if (candidateToken != null)
                    OnWebRtcIceCandidate?.Invoke(from, candidateToken);
            }
            catch (Exception ex) { LordaTec.Helpers.Logger.Log("Signal", "ERROR webrtc-ice-candidate: " + ex.Message); }
        });

        OnInOrder("user-talking-target", response =>
        {
            try
            {
                var args = ParseArgs(response);
                string sid = args[0]?.ToString() ?? "";
                // This event carries no sender name, so subscribers get an empty string in the
                // middle parameter. A target list that converts to null becomes an empty list.
                var targets = args[1]?.ToObject<List<string>>() ?? new List<string>();
                OnUserTalkingTarget?.Invoke(sid, "", targets);
            }
            catch (Exception ex) { LordaTec.Helpers.Logger.Log("Signal", "ERROR user-talking-target: " + ex.Message); }
        });

        OnInOrder("tally-sync-status", response =>
        {
            try
            {
                var args = ParseArgs(response);
                string msg = args[0]?.ToString() ?? "";
                LordaTec.Helpers.Logger.Log("Tally", $"sync-status: {msg}");
                OnTallySyncStatus?.Invoke(msg);
            }
            catch (Exception ex) { LordaTec.Helpers.Logger.Log("Signal", "ERROR tally-sync-status: " + ex.Message); }
        });

        OnInOrder("tally-state", response =>
        {
            try
            {
                var args = ParseArgs(response);
                // tally-state carries two positional arrays. tally-update below carries one object
                // with named lists. Both end up as the same active and preview pair.
                var active = args[0]?.ToObject<List<string>>() ?? new List<string>();
                var preview = args[1]?.ToObject<List<string>>() ?? new List<string>();
                OnTallyState?.Invoke(active, preview);
            }
            catch (Exception ex) { LordaTec.Helpers.Logger.Log("Signal", "ERROR tally-state: " + ex.Message); }
        });

        OnInOrder("tally-update", response =>
        {
            try
            {
                var args = ParseArgs(response);
                var data = args[0] as JObject;
                if (data != null)
                {
                    // A missing property gives an empty list. A payload that is not an object
                    // raises nothing.
                    var active = data["activeRoles"]?.ToObject<List<string>>() ?? new();
                    var preview = data["previewRoles"]?.ToObject<List<string>>() ?? new();
                    OnTallyUpdate?.Invoke(active, preview);
                }
            }
            catch (Exception ex) { LordaTec.Helpers.Logger.Log("Signal", "ERROR tally-update: " + ex.Message); }
        });

        // Every handler is in place before the connection opens, so events sent right after
        // connect, such as current-users, find their handler.
        await _socket.ConnectAsync();
    }

    /// <summary>
    /// Each emit method sends its parameters as separate positional arguments in the listed order,
    /// and returns without sending if ConnectAsync has never run.
    /// </summary>
    public async Task CreateRoom(string name, string role, string token, string deviceId)
    {
        if (_socket == null) return;
        await _socket.EmitAsync("create-room", name, role, token, deviceId);
    }

    public async Task JoinRoom(string name, string role, string roomCode)
    {
        if (_socket == null) return;
        await _socket.EmitAsync("join-room", name, role, roomCode);
    }

    public async Task SendOffer(string targetId, object offer)
    {
        if (_socket == null) return;
        await _socket.EmitAsync("webrtc-offer", targetId, offer);
    }

    public async Task SendAnswer(string targetId, object answer)
    {
        if (_socket == null) return;
        await _socket.EmitAsync("webrtc-answer", targetId, answer);
    }

    public async Task SendIceCandidate(string targetId, object candidate)
    {
        if (_socket == null) return;
        await _socket.EmitAsync("webrtc-ice-candidate", targetId, candidate);
    }

    public async Task SendTalkingTarget(string roomCode, List<string> targets)
    {
        if (_socket == null) return;
        await _socket.EmitAsync("user-talking-target", roomCode, targets);
    }

    public async Task SetVmixIp(string roomCode, string ip)
    {
        if (_socket == null) return;
        await _socket.EmitAsync("tally-config", roomCode, ip);
    }

    public async Task StartTallySync(string roomCode, string ip, Dictionary<string, int> mapping, string source = "vmix")
    {
        if (_socket == null) return;
        // The mapping goes as one JSON object in third place. source defaults to "vmix" and goes
        // fourth.
        await _socket.EmitAsync("start-tally-sync", roomCode, ip, mapping, source);
    }

    public async Task EmitLocalTallyState(string roomCode, List<string> activeRoles, List<string> previewRoles)
    {
        if (_socket == null) return;
        await _socket.EmitAsync("local-tally-state", roomCode, activeRoles, previewRoles);
    }

    public async Task EmitLocalTallyStatus(string roomCode, string msg)
    {
        if (_socket == null) return;
        await _socket.EmitAsync("local-tally-status", roomCode, msg);
    }

    public async Task StopTallySync(string roomCode)
    {
        if (_socket == null) return;
        await _socket.EmitAsync("stop-tally-sync", roomCode);
    }

    /// <summary>
    /// Keeps the socket object, so Reconnect and the emit methods still use it; only ConnectAsync
    /// replaces it.
    /// </summary>
    public async Task Disconnect()
    {
        if (_socket != null)
            await _socket.DisconnectAsync();
    }

    /// <summary>
    /// Reopens the same socket, so the handlers from ConnectAsync stay registered and the buffered
    /// roster is not reset.
    /// </summary>
    public async Task Reconnect()
    {
        if (_socket != null)
        {
            await _socket.DisconnectAsync();
            await _socket.ConnectAsync();
        }
    }
}

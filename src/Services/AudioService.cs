using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using LordaTec.Helpers;

namespace LordaTec.Services;

/// <summary>
/// Lists the system's microphones and speakers by their MMDevice IDs and reports when any of them
/// is plugged, unplugged or made the default.
/// </summary>
public class AudioService
{
    public class AudioDevice
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }

    private readonly MMDeviceEnumerator _enumerator = new();
    private readonly NotificationClient _notifications;

    /// <summary>
    /// Raised on a Core Audio thread, so handlers must marshal to the UI themselves.
    /// </summary>
    public event Action? OnDevicesChanged;

    public AudioService()
    {
        _notifications = new NotificationClient(this);
        _enumerator.RegisterEndpointNotificationCallback(_notifications);
    }

    public List<AudioDevice> GetMicrophones() => List(DataFlow.Capture);

    public List<AudioDevice> GetSpeakers() => List(DataFlow.Render);

    public string GetDefaultMicId() => DefaultId(DataFlow.Capture);

    public string GetDefaultSpeakerId() => DefaultId(DataFlow.Render);

    private List<AudioDevice> List(DataFlow flow)
    {
        var devices = new List<AudioDevice>();
        foreach (var device in _enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            devices.Add(new AudioDevice { Id = device.ID, Name = device.FriendlyName });
        return devices;
    }

    /// <summary>
    /// Asking for a default endpoint that does not exist throws, so its absence is checked first.
    /// </summary>
    private string DefaultId(DataFlow flow)
    {
        if (!_enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia)) return "";
        return _enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia).ID;
    }

    public void Stop()
    {
        try { _enumerator.UnregisterEndpointNotificationCallback(_notifications); }
        catch (Exception ex) { Logger.Log("Audio", "Error al quitar aviso de dispositivos: " + ex.Message); }
        _enumerator.Dispose();
    }

    private class NotificationClient : IMMNotificationClient
    {
        private readonly AudioService _owner;

        public NotificationClient(AudioService owner) => _owner = owner;

        private void Changed(string what)
        {
            Logger.Log("Audio", "Dispositivos cambiaron: " + what);
            _owner.OnDevicesChanged?.Invoke();
        }

        public void OnDeviceStateChanged(string deviceId, DeviceState newState) => Changed($"{deviceId} → {newState}");
        public void OnDeviceAdded(string pwstrDeviceId) => Changed("agregado " + pwstrDeviceId);
        public void OnDeviceRemoved(string deviceId) => Changed("quitado " + deviceId);
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) => Changed($"predeterminado {flow}/{role}");
        // Property changes (names, formats) do not add or remove devices, so the lists stay.
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
    }
}

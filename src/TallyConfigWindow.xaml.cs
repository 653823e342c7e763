/*
 * Edits the tally settings: the source (vmix or atem), an address, a local-mode flag and up to ten
 * camera-to-input numbers. They are loaded from a JSON file under local application data when the
 * window loads and written back on save. Saving also starts tally. In local mode it stops server
 * sync and starts local tally for the chosen source, which relays state and status through the
 * signaling service; otherwise it stops local tally and asks the server to sync. The status text
 * is fed by server messages and, after a local-mode save, by local tally messages. Closing the
 * window removes both subscriptions.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using LordaTec.Helpers;
using LordaTec.Models;
using LordaTec.Services;
using Newtonsoft.Json;

namespace LordaTec;

public partial class TallyConfigWindow : Window
{
    private readonly string _configPath;

    public TallyConfigWindow()
    {
        InitializeComponent();
        DarkTitleBar.Apply(this);
        _configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LordaTec", "tally-config.json");
        // Loading waits for Loaded so that the named controls exist.
        Loaded += (_, _) =>
        {
            LoadConfig();
        };

        // The server status subscription lasts for the window's whole life; the local one is added
        // only when a local-mode save happens.
        AppState.Instance.Signaling.OnTallySyncStatus += OnStatusFromServer;
        Closed += (_, _) =>
        {
            AppState.Instance.Signaling.OnTallySyncStatus -= OnStatusFromServer;
            // Removing a handler that was never added leaves the event unchanged, so this is fine
            // when no local save happened.
            AppState.Instance.Tally.OnStatusChange -= OnLocalStatus;
        };
    }

    private void OnStatusFromServer(string msg)
    {
        Dispatcher.Invoke(() => StatusText.Text = msg);
    }

    /// <summary>
    /// Read or parse errors are swallowed and leave the controls as they were. The IP fallback and
    /// hints below still run.
    /// </summary>
    private void LoadConfig()
    {
        try
        {
            if (File.Exists(_configPath))
            {
                var json = File.ReadAllText(_configPath);
                var cfg = JsonConvert.DeserializeObject<TallyConfig>(json);
                if (cfg != null)
                {
                    VmixIpInput.Text = cfg.Ip ?? "";
                    LocalModeCheckbox.IsChecked = cfg.LocalMode;
                    // A missing source falls back to "vmix".
                    SetSourceCombo(cfg.Source ?? "vmix");
                    SetCam(1, cfg.Cam1);
                    SetCam(2, cfg.Cam2);
                    SetCam(3, cfg.Cam3);
                    SetCam(4, cfg.Cam4);
                    SetCam(5, cfg.Cam5);
                    SetCam(6, cfg.Cam6);
                    SetCam(7, cfg.Cam7);
                    SetCam(8, cfg.Cam8);
                    SetCam(9, cfg.Cam9);
                    SetCam(10, cfg.Cam10);
                }
            }
        }
        catch { }

        // Si la IP persistida localmente está vacía, usar la del server
        if (string.IsNullOrEmpty(VmixIpInput.Text) && !string.IsNullOrEmpty(AppState.Instance.VmixIp))
        {
            // The server-side IP is used only when the file gave none.
            VmixIpInput.Text = AppState.Instance.VmixIp;
        }

        // Refreshes the hints even when loading did not change the combo selection.
        ApplySourceHints();
    }

    /// <summary>
    /// Matches on each item's Tag; an unknown value leaves the selection unchanged.
    /// </summary>
    private void SetSourceCombo(string src)
    {
        foreach (System.Windows.Controls.ComboBoxItem item in SourceCombo.Items)
        {
            if ((item.Tag as string) == src)
            {
                item.IsSelected = true;
                return;
            }
        }
    }

    /// <summary>
    /// Falls back to "vmix" when nothing is selected or the tag is not a string.
    /// </summary>
    private string GetSelectedSource()
    {
        if (SourceCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item)
        {
            if (item.Tag is string tag) return tag;
        }
        return "vmix";
    }

    private void SourceCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ApplySourceHints();
    }

    private void ApplySourceHints()
    {
        // SelectionChanged can fire during XAML loading, before the hint text element is assigned.
        if (SourceHintText == null) return;
        var src = GetSelectedSource();
        if (src == "atem")
        {
            SourceHintText.Text = "Ingresá la IP del switcher ATEM (puerto 9910 auto). Inputs = SDI/HDMI físicos (1, 2, 3...).";
            if (MappingTitle != null) MappingTitle.Text = "Mapeo de Cámaras (input ATEM)";
            // Both sources allow local mode; only the hint and tooltip text differ.
            LocalModeCheckbox.IsEnabled = true;
            LocalModeCheckbox.ToolTip = "Si el ATEM corre en tu red local, marcá esta opción. Tu PC se conecta directo al ATEM por UDP y retransmite el tally al server. Las cámaras remotas lo reciben sin problemas.";
        }
        else
        {
            SourceHintText.Text = "Ingresá la IP (y puerto opcional) del PC con vMix:";
            if (MappingTitle != null) MappingTitle.Text = "Mapeo de Cámaras (input vMix)";
            LocalModeCheckbox.IsEnabled = true;
            LocalModeCheckbox.ToolTip = "Si vMix corre en tu red local, marcá esta opción. Sino el server público no puede llegar a tu IP local. Los demás de la sala reciben el tally igual porque tu PC lo retransmite via el server.";
        }
    }

    /// <summary>
    /// A null, zero or negative value leaves the box's text untouched.
    /// </summary>
    private void SetCam(int n, int? val)
    {
        var box = (System.Windows.Controls.TextBox?)FindName($"Cam{n}");
        if (box != null && val.HasValue && val.Value > 0)
        {
            box.Text = val.Value.ToString();
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var ip = VmixIpInput.Text.Trim();
        if (string.IsNullOrEmpty(ip))
        {
            StatusText.Text = "Por favor ingresá una IP.";
            return;
        }

        // Only positive integers are mapped, and blank or invalid boxes are skipped. For example,
        // Cam3 holding " 4 " gives "Cámara 3" = 4.
        var mapping = new System.Collections.Generic.Dictionary<string, int>();
        for (int i = 1; i <= 10; i++)
        {
            var box = (System.Windows.Controls.TextBox?)FindName($"Cam{i}");
            if (box != null && int.TryParse(box.Text.Trim(), out var val) && val > 0)
            {
                mapping[$"Cámara {i}"] = val;
            }
        }

        SaveBtn.IsEnabled = false;
        AppState.Instance.VmixIp = ip;

        var source = GetSelectedSource();
        var localMode = LocalModeCheckbox.IsChecked == true;

        // Persistir en disco — para recuperar en un próximo login si el server perdió la config
        try
        {
            var dir = Path.GetDirectoryName(_configPath)!;
            Directory.CreateDirectory(dir);
            var saved = new TallyConfig
            {
                Ip = ip,
                LocalMode = localMode,
                Source = source,
            };
            // Sets the Cam1..Cam10 properties by name through reflection; unmapped cameras stay
            // null.
            for (int i = 1; i <= 10; i++)
            {
                if (mapping.TryGetValue($"Cámara {i}", out var v))
                    typeof(TallyConfig).GetProperty($"Cam{i}")?.SetValue(saved, v);
            }
            // A failed write is only logged, and tally still starts with the values in memory.
            File.WriteAllText(_configPath, JsonConvert.SerializeObject(saved, Newtonsoft.Json.Formatting.Indented));
        }
        catch (Exception ex)
        {
            Logger.Log("Tally", $"No se pudo persistir config: {ex.Message}");
        }

        var sig = AppState.Instance.Signaling;
        var roomCode = AppState.Instance.MyRoomCode;
        var tally = AppState.Instance.Tally;

        if (localMode)
        {
            // Server-side sync is stopped before local tally starts.
            await sig.StopTallySync(roomCode);
            // Removed first so that repeated saves keep one subscription, the one Closed removes.
            tally.OnStatusChange -= OnLocalStatus;
            tally.OnStatusChange += OnLocalStatus;

            if (source == "atem")
            {
                StatusText.Text = "Iniciando modo local ATEM (UDP)...";
                // Program and preview changes and status messages are sent to the server with the
                // room code through these callbacks.
                tally.StartLocalAtem(
                    roomCode, ip, mapping,
                    (rc, prog, prev) => sig.EmitLocalTallyState(rc, prog, prev),
                    (rc, st) => sig.EmitLocalTallyStatus(rc, st));
            }
            else
            {
                StatusText.Text = "Iniciando modo local vMix...";
                tally.StartLocal(
                    roomCode, ip, mapping,
                    (rc, prog, prev) => sig.EmitLocalTallyState(rc, prog, prev),
                    (rc, st) => sig.EmitLocalTallyStatus(rc, st));
            }
        }
        else
        {
            StatusText.Text = source == "atem" ? "Conectando al ATEM desde el servidor..." : "Guardando configuración en el servidor...";
            // Local tally is stopped before the server is asked to sync.
            tally.Stop();
            await sig.StartTallySync(roomCode, ip, mapping, source);
        }

        SaveBtn.IsEnabled = true;
    }

    private void OnLocalStatus(string msg)
    {
        Dispatcher.Invoke(() => StatusText.Text = msg);
    }

    /// <summary>
    /// Shape of the JSON file; each camera is nullable so that an unmapped one is saved as null and
    /// read back as having no mapping.
    /// </summary>
    private class TallyConfig
    {
        public string? Ip { get; set; }
        public bool LocalMode { get; set; }
        public string? Source { get; set; }
        public int? Cam1 { get; set; }
        public int? Cam2 { get; set; }
        public int? Cam3 { get; set; }
        public int? Cam4 { get; set; }
        public int? Cam5 { get; set; }
        public int? Cam6 { get; set; }
        public int? Cam7 { get; set; }
        public int? Cam8 { get; set; }
        public int? Cam9 { get; set; }
        public int? Cam10 { get; set; }
    }
}

/*
 * Connects the shared signaling service when the window loads, then wires its room-created,
 * room-joined and room-error events to this window. The create and join buttons check the name
 * (and the ticket or the room code), store the name and role in the shared state, disable the
 * pressed button, start a 10-second timeout and send the request. A room-entered reply cancels the
 * timeout, records the room code and socket id, opens the intercom window and closes this one. An
 * error reply cancels the timeout and restores both buttons.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LordaTec.Helpers;
using LordaTec.Models;
using LordaTec.Services;

namespace LordaTec;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Timeout of the pending create or join request; null until the first click, replaced on each
    /// click and cancelled by any reply.
    /// </summary>
    private CancellationTokenSource? _joinTimeoutCts;

    public LoginWindow()
    {
        InitializeComponent();
        DarkTitleBar.Apply(this);

        // Events are wired only after the connect succeeds; if it throws, the error is shown and
        // requests end only by the 10-second timeout.
        Loaded += async (_, _) =>
        {
            try
            {
                await AppState.Instance.Signaling.ConnectAsync(AppState.Instance.ServerUrl);
                WireSocketEvents();
            }
            catch (Exception ex)
            {
                ShowError($"No se pudo conectar al servidor: {ex.Message}");
            }
        };
    }

    private void WireSocketEvents()
    {
        var sig = AppState.Instance.Signaling;

        // Dispatcher.Invoke runs each handler on the window's UI thread, which it needs because it
        // touches controls.
        Action<string> onEntered = code => Dispatcher.Invoke(() => OnRoomEntered(code));
        // Resets both buttons, since the handler cannot tell which one started the request.
        Action<string> onError = msg => Dispatcher.Invoke(() =>
        {
            CancelTimeout();
            ShowError(msg);
            CreateRoomBtn.IsEnabled = JoinRoomBtn.IsEnabled = true;
            CreateRoomBtn.Content = "Crear Nueva Sala";
            JoinRoomBtn.Content = "Entrar a Sala";
        });
        sig.OnRoomCreated += onEntered;
        sig.OnRoomJoined  += onEntered;
        sig.OnRoomError   += onError;
        // The service outlives this window, so a closed login window must not open another
        // intercom window when the next room is joined.
        Closed += (_, _) =>
        {
            sig.OnRoomCreated -= onEntered;
            sig.OnRoomJoined  -= onEntered;
            sig.OnRoomError   -= onError;
        };
    }

    private void RoleSelect_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before these named elements
        // are assigned.
        if (CreateBox == null || RoleSelect == null) return;
        if (RoleSelect.SelectedItem is System.Windows.Controls.ComboBoxItem item)
        {
            var role = item.Content?.ToString() ?? "";
            // Only the Director role sees the ticket box used for creating a room.
            CreateBox.Visibility = role == "Director"
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private async void CreateRoom_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        var name = UserNameInput.Text.Trim();
        // The cast assumes the combo always has a selected item.
        var role = ((System.Windows.Controls.ComboBoxItem)RoleSelect.SelectedItem).Content?.ToString() ?? "";
        var token = LicenseTokenInput.Text.Trim().ToUpperInvariant();

        if (string.IsNullOrEmpty(name)) { ShowError("Por favor ingresá tu nombre."); return; }
        // The ticket is required only for Director; other roles send an empty token.
        if (role == "Director" && string.IsNullOrEmpty(token)) { ShowError("Para crear una sala necesitás un Ticket de Evento."); return; }

        AppState.Instance.MyName = name;
        AppState.Instance.MyRole = role;
        ((Button)sender).IsEnabled = false;
        ((Button)sender).Content = "Creando...";

        var deviceId = GetOrCreateDeviceId();
        // If no reply comes within 10 seconds, these two callbacks restore this button's text and
        // enable it again.
        StartTimeout(() => { ((Button)sender).Content = "Crear Nueva Sala"; }, () => { ((Button)sender).IsEnabled = true; });
        // The outcome arrives through the events wired in WireSocketEvents, not through this
        // await.
        await AppState.Instance.Signaling.CreateRoom(name, role, token, deviceId);
    }

    private async void JoinRoom_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        var name = UserNameInput.Text.Trim();
        var role = ((System.Windows.Controls.ComboBoxItem)RoleSelect.SelectedItem).Content?.ToString() ?? "";
        var code = RoomCodeInput.Text.Trim().ToUpperInvariant();

        if (string.IsNullOrEmpty(name)) { ShowError("Por favor ingresá tu nombre."); return; }
        if (string.IsNullOrEmpty(code)) { ShowError("Ingresá un código de sala."); return; }

        AppState.Instance.MyName = name;
        AppState.Instance.MyRole = role;
        ((Button)sender).IsEnabled = false;
        ((Button)sender).Content = "Entrando...";
        StartTimeout(() => { ((Button)sender).Content = "Entrar a Sala"; }, () => { ((Button)sender).IsEnabled = true; });
        await AppState.Instance.Signaling.JoinRoom(name, role, code);
    }

    private void OnRoomEntered(string code)
    {
        CancelTimeout();
        AppState.Instance.MyRoomCode  = code;
        // The socket id is copied at this moment into the shared state.
        AppState.Instance.MySocketId  = AppState.Instance.Signaling.SocketId;

        var intercom = new IntercomWindow();
        // Makes the intercom window the application's main window before this window closes.
        System.Windows.Application.Current.MainWindow = intercom;
        intercom.Show();
        Close();
    }

    /// <summary>
    /// Cancels any earlier timeout first, so only the latest request can show the no-response
    /// error.
    /// </summary>
    private void StartTimeout(Action resetText, Action enableButton)
    {
        _joinTimeoutCts?.Cancel();
        _joinTimeoutCts = new CancellationTokenSource();
        var token = _joinTimeoutCts.Token;
        Task.Delay(10_000, token).ContinueWith(t =>
        {
            // ContinueWith also runs for a cancelled delay, so a reply that arrived in time must
            // stop it here.
            if (t.IsCanceled) return;
            Dispatcher.Invoke(() =>
            {
                ShowError("Sin respuesta del servidor. Verificá tu conexión a internet.");
                resetText();
                enableButton();
            });
        });
    }

    private void CancelTimeout() => _joinTimeoutCts?.Cancel();

    private void ShowError(string msg)
    {
        LoginErrorText.Text = msg;
        LoginError.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        LoginError.Visibility = Visibility.Collapsed;
        LoginErrorText.Text = "";
    }

    /// <summary>
    /// The id is kept under local application data, so the same machine sends the same id on every
    /// run; an empty file gets a new one.
    /// </summary>
    private string GetOrCreateDeviceId()
    {
        var storePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LordaTec", "device_id.txt");

        if (File.Exists(storePath))
        {
            var stored = File.ReadAllText(storePath).Trim();
            if (!string.IsNullOrEmpty(stored)) return stored;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(storePath)!);
        // Takes 8 hex characters of a new GUID, for example "3f2a9c1b..." becomes
        // "DEV-WIN-3F2A9C1B".
        var id = $"DEV-WIN-{Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()}";
        File.WriteAllText(storePath, id);
        return id;
    }
}

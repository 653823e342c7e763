/*
 * Registers a system-wide hotkey for a WPF window and turns each WM_HOTKEY message into a Pressed
 * event followed by a synthetic Released event. Registration waits for SourceInitialized because
 * the window handle and its HwndSource exist only from then on. Dispose uses that same handle and
 * id to unregister the hotkey and remove the message hook.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace LordaTec.Helpers;

/// <summary>
/// Atajo de teclado global que funciona incluso con la app en segundo plano.
/// </summary>
public class GlobalHotkey : IDisposable
{
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private const int WM_HOTKEY = 0x0312;

    private readonly Window _window;
    /// <summary>
    /// Passed to RegisterHotKey and compared with the wParam of each WM_HOTKEY, so only messages
    /// for this hotkey are acted on (default 9000).
    /// </summary>
    private readonly int _id;
    private IntPtr _hwnd;
    private HwndSource? _source;

    public event Action? Pressed;
    public event Action? Released;

    /// <summary>
    /// Set while a simulated press is in progress, so repeat WM_HOTKEY messages arriving within the
    /// 100 ms window raise no extra Pressed.
    /// </summary>
    private bool _isPressed;

    public GlobalHotkey(Window window, uint vkKey, uint modifiers = 0, int id = 9000)
    {
        _window = window;
        _id     = id;

        _window.SourceInitialized += (_, _) => Register(vkKey, modifiers);
    }

    private void Register(uint vk, uint mods)
    {
        _hwnd = new WindowInteropHelper(_window).Handle;
        _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(WndProc);
        RegisterHotKey(_hwnd, _id, mods, vk);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam.ToInt32() == _id)
        {
            if (!_isPressed)
            {
                _isPressed = true;
                Pressed?.Invoke();

                // Simula key-up tras 100 ms: WM_HOTKEY no avisa cuando se suelta la tecla
                System.Threading.Tasks.Task.Run(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(100);
                    _isPressed = false;
                    // Released is raised on the WPF dispatcher thread, the same thread whose
                    // window procedure raised Pressed.
                    Application.Current?.Dispatcher.Invoke(() => Released?.Invoke());
                });
            }
            // Marks the message handled even when it was a swallowed repeat.
            handled = true;
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        UnregisterHotKey(_hwnd, _id);
        _source?.RemoveHook(WndProc);
    }
}

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace LordaTec.Helpers;

/// <summary>
/// Pinta la barra de título de una Window en negro vía DWM (Windows 10/11).
/// Requiere DWMWA_USE_IMMERSIVE_DARK_MODE = 20.
/// </summary>
public static class DarkTitleBar
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE     = 20;

    /// <summary>Aplica la barra negra a una Window WPF en el momento de su SourceInitialized.</summary>
    public static void Apply(Window window)
    {
        // The HWND exists only from SourceInitialized onward, so Apply must be called before the
        // window is shown or the handler never runs.
        window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;

            // A non-zero HRESULT from attribute 20 means the build does not know it, so attribute
            // 19 is tried instead.
            int useDark = 1;
            // Win10 20H1+/Win11: atributo 20
            if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, sizeof(int)) != 0)
                // Win10 1809–19H1 (build 17763–18362): atributo oculto 19
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref useDark, sizeof(int));
        };
    }
}

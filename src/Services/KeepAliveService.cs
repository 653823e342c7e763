using System.Runtime.InteropServices;
using LordaTec.Helpers;

namespace LordaTec.Services;

/// <summary>
/// Keeps the PC and its display awake during a show when the wake-lock switch is on.
/// </summary>
public class KeepAliveService
{
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    private const uint ES_CONTINUOUS       = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED  = 0x00000001;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    /// <summary>
    /// With ES_CONTINUOUS each call replaces the previous request, so Start can switch modes
    /// without a Stop in between.
    /// </summary>
    public void Start(bool preventSleep)
    {
        uint flags = preventSleep
            ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED
            : ES_CONTINUOUS;
        SetThreadExecutionState(flags);
        Logger.Log("KeepAlive", preventSleep ? "Suspensión bloqueada" : "Suspensión permitida");
    }

    public void Stop()
    {
        SetThreadExecutionState(ES_CONTINUOUS);
        Logger.Log("KeepAlive", "Detenido");
    }
}

using System.Windows;

namespace LordaTec
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Runs before StartupUri opens LoginWindow, so the login window can use the shared
            // state.
            Models.AppState.Initialize();
            // The server is chosen on the command line, e.g. `LordaTec.exe http://127.0.0.1:2323`.
            if (e.Args.Length > 0)
                Models.AppState.Instance.ServerUrl = e.Args[0];
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Releases shared state before base shutdown, so calls, audio and connections close
            // first.
            Models.AppState.Instance.Cleanup();
            base.OnExit(e);
        }
    }
}

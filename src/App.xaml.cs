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

using DraneRen.MouseOps.Persistence;
using DraneRen.MouseOps.UI;
using Microsoft.UI.Xaml;

namespace DraneRen.MouseOps;

public partial class App : Application
{
    private MainWindow? _window;

    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loaded at launch, before the main window, whose constructor reads it.
    /// </summary>
    public AppState? State { get; private set; }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        State = await AppState.LoadAsync(new JsonSettingsStore(JsonSettingsStore.DefaultPath));
        _window = new MainWindow();
        _window.Activate();
    }
}

using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Serilog;
using FenbeTia.Services;
using FenbeTia.ViewModels;

namespace FenbeTia;

/// <summary>Démarrage : journaux, services, puis la fenêtre principale.</summary>
public partial class App : Application
{
    /// <summary>The one container; ScanPage takes its model from it.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>The main window, whose handle the folder picker needs.</summary>
    public static Window MainWindow { get; private set; } = null!;

    public App()
    {
        AppPaths.EnsureDirectories();
        // AppLog.For reads this logger; the services' ILogger<T> write to it too.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(AppPaths.Logs, "fenbetia-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
        // Singletons: ScanPage comes back to the same model, which keeps its device list.
        Services = new ServiceCollection()
            .AddLogging(logging => logging.AddSerilog(dispose: true))
            .AddSingleton<WiaScannerService>()
            .AddSingleton<BrotherScanClient>()
            .AddSingleton<ScannerAddressResolver>()
            .AddSingleton<IScannerService, ScannerService>()
            .AddSingleton<ISettingsService, SettingsService>()
            .AddSingleton<ScanViewModel>()
            .BuildServiceProvider();
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        MainWindow = new MainWindow();
        MainWindow.Activate();
    }
}

using Microsoft.UI.Xaml;
using FenbeTia.Pages;
using FenbeTia.ViewModels;

namespace FenbeTia;

/// <summary>La fenêtre principale : la page de numérisation, dans un cadre de navigation.</summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Title = "FenbeTia " + new AboutViewModel().VersionText;
        // ScanPage loads the devices when it is navigated to.
        RootFrame.Navigate(typeof(ScanPage));
    }
}

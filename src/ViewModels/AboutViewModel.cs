/*
 * Exposes the running assembly's three-part version as text, falling back to a fixed string when
 * none exists.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FenbeTia.ViewModels;

public class AboutViewModel : ObservableObject
{
    public AboutViewModel()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText = version?.ToString(3) ?? "0.11.0";
    }

    public string VersionText { get; }
}

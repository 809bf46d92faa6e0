namespace FenbeTia.Services;

using System.IO;

using Serilog;

/// <summary>Déclaration centralisée des journaux fichier.</summary>
public static class AppLog
{
    /// <summary>Retourne un logger propre à un composant.</summary>
    public static Serilog.ILogger For(string source)
    {
        // Tags every event with SourceContext so file logs can be filtered by component.
        return Serilog.Log.Logger.ForContext("SourceContext", source);
    }
}

public static class AppPaths
{
    /// <summary>Dossier privé de l'application : caches, journaux, réglages.</summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FenbeTia");

    public static string Logs => Path.Combine(Root, "logs");
    public static string Preview => Path.Combine(Root, "preview");

    /// <summary>Dossier du document en cours.</summary>
    public static string Document => Path.Combine(Root, "document");

    public static string SettingsFile => Path.Combine(Root, "settings.json");

    /// <summary>
    /// CreateDirectory does nothing for a folder that already exists, so this can run at every
    /// start; Root is created as the parent of each.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(Preview);
        Directory.CreateDirectory(Document);
    }
}

namespace FenbeTia.Services;

using System.Collections.Generic;
using System.IO;
using System.Text.Json;

/// <summary>
/// Une page du document en cours de composition : l'image d'origine et le recadrage et la
/// rotation approuvés par l'utilisateur.
/// </summary>
public sealed class DraftPage
{
    /// <summary>Nom relatif au dossier du document.</summary>
    public string File { get; set; } = "";
    /// <summary>Résolution horizontale d'origine.</summary>
    public int DpiX { get; set; }
    /// <summary>Résolution verticale d'origine.</summary>
    public int DpiY { get; set; }
    /// <summary>Bord gauche du recadrage, en pixels de l'original.</summary>
    public int CropX { get; set; }
    /// <summary>Bord haut du recadrage.</summary>
    public int CropY { get; set; }
    /// <summary>Largeur recadrée.</summary>
    public int CropWidth { get; set; }
    /// <summary>Hauteur recadrée.</summary>
    public int CropHeight { get; set; }
    /// <summary>Quarts de tour à appliquer à la page.</summary>
    public int QuarterTurns { get; set; }

    /// <summary>Largeur de l'image en pixels.</summary>
    public int PixelWidth { get; set; }
    /// <summary>Hauteur de l'image en pixels.</summary>
    public int PixelHeight { get; set; }

    /// <summary>Bord gauche du cadre.</summary>
    public double FrameX { get; set; }
    /// <summary>Bord haut du cadre.</summary>
    public double FrameY { get; set; }
    /// <summary>Largeur du cadre.</summary>
    public double FrameWidth { get; set; }
    /// <summary>Hauteur du cadre.</summary>
    public double FrameHeight { get; set; }
    /// <summary>Zoom approuvé.</summary>
    public double Zoom { get; set; }
    /// <summary>Rotation de cadre approuvée.</summary>
    public int FrameTurns { get; set; }
    /// <summary>Angle d'inclinaison approuvé, en degrés.</summary>
    public double SkewDegrees { get; set; }
    /// <summary>Coordonnée X de l'ancre du cadre.</summary>
    public double? AnchorX { get; set; }
    /// <summary>Coordonnée Y de l'ancre du cadre.</summary>
    public double? AnchorY { get; set; }
    /// <summary>Décalage horizontal de l'image autour du cadre.</summary>
    public double ImageOffsetX { get; set; }
    /// <summary>Décalage vertical de l'image.</summary>
    public double ImageOffsetY { get; set; }
}

/// <summary>
/// Le document non enregistré, conservé dans le dossier document de l'application pour
/// survivre à une fermeture de l'application.
/// </summary>
public static class DraftStore
{
    /// <summary>
    /// The session file sits in the same folder as the page images it names.
    /// </summary>
    private static string FilePath => Path.Combine(AppPaths.Document, "session.json");
    public static IReadOnlyList<DraftPage> Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                AppLog.For(nameof(DraftStore)).Debug("Brouillon : aucun fichier de session");
                return [];
            }

            // A file holding JSON null yields an empty list.
            var pages = JsonSerializer.Deserialize<List<DraftPage>>(File.ReadAllText(FilePath)) ?? [];
            // Entries with a blank name, or whose image is gone, are dropped. The returned list
            // can therefore be shorter than the saved one, and the log shows both counts.
            var kept = pages.Where(page =>
                !string.IsNullOrWhiteSpace(page.File) &&
                File.Exists(Path.Combine(AppPaths.Document, page.File))).ToList();
            AppLog.For(nameof(DraftStore)).Information(
                "Brouillon chargé : {Count} page(s) sur {Total}", kept.Count, pages.Count);
            return kept;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Un brouillon illisible ne doit pas empêcher toute nouvelle numérisation.
            AppLog.For(nameof(DraftStore)).Warning(ex, "Brouillon illisible");
            return [];
        }
    }

    public static void Save(IReadOnlyList<DraftPage> pages)
    {
        // Writes to a temporary file and then replaces the old one, so a crash during the write
        // leaves the previous session.json intact.
        Directory.CreateDirectory(AppPaths.Document);
        var text = JsonSerializer.Serialize(pages, new JsonSerializerOptions { WriteIndented = true });
        var path = FilePath + ".tmp";
        File.WriteAllText(path, text);
        File.Move(path, FilePath, overwrite: true);
        AppLog.For(nameof(DraftStore)).Debug("Brouillon enregistré : {Count} page(s)", pages.Count);
    }

    /// <summary>Ne touche pas aux images.</summary>
    public static void Delete()
    {
        // Only IOException is swallowed; a failed delete leaves the session to be loaded again.
        try
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
                AppLog.For(nameof(DraftStore)).Information("Brouillon supprimé");
            }
        }
        catch (IOException)
        {
        }
    }
}

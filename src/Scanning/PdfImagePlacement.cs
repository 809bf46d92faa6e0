namespace FenbeTia.Scanning;

/// <summary>Dimensions de la page et matrice PDF de l'image unitaire.</summary>
public readonly record struct PdfImagePlacement(
    double PageWidth, double PageHeight,
    double A, double B, double C, double D,
    double E, double F);

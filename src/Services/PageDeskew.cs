namespace FenbeTia.Services;

// Mesures sur les pages : orientation (quart de tour) et inclinaison fine proposées.
public static class PageDeskew
{
    // Orientation idéale par le texte : lecture OCR dans chaque sens (texte horizontal,
    // quatre essais). Sans le paquet de langue, repli sur l'encre et les filets de tableau.
    public static async Task<(int Turns, double Skew)> SuggestOrientationAsync(string path)
    {
        var file = Path.GetFileName(path);

        // La lecture des mots donne aussi leur inclinaison : l'orientation idéale
        // s'accompagne de la rotation fine, mesurée sur le texte droit.
        if (PageOcr.LanguageReady() && await SuggestByOcrAsync(path) is { } suggestion)
        {
            Log.Information("Orientation OCR {File} → quart {Quarter}, inclinaison {Skew}°",
                file, suggestion.Turns,
                suggestion.Skew.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            return suggestion;
        }

        var (ink, width, height) = await ReadInkAsync(path);
        var (turns, skew) = FenbeTia.Scanning.PageSkew.SuggestOrientation(ink, width, height);

        var ruled = FenbeTia.Scanning.PageSkew.MeasureRules(ink, width, height);
        var merged = FenbeTia.Scanning.PageSkew.Merge(skew, ruled);
        // A merged angle beyond ±45° would amount to another quarter turn, so it is not used.
        if (Math.Abs(merged) > FenbeTia.Scanning.PageSkew.MaxFineDegrees)
        {
            // Accord hors de ±45° : pas fiable, l'inclinaison de l'encre seule fait foi.
            merged = skew;
        }
        Log.Information("Orientation encre {File} → quart {Quarter}, inclinaison {Skew}°",
            file, turns, merged.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        return (turns, merged);
    }

    // Reste de l'inclinaison PAR PAGE, mesuré sur la vue déjà pivotée. Les filets et
    // l'encre donnent la mesure directe ; quand le paquet de langue est présent, la
    // lecture des mots la remplace si elle s'en écarte de 1,2° au plus.
    public static async Task<double> SuggestSkewAsync(string path, int quarterTurns, double currentSkew = 0d)
    {
        // Keeps only the low two bits, so 5 becomes 1 and -1 becomes 3, always a value from 0 to
        // 3.
        quarterTurns &= 3;
        var file = Path.GetFileName(path);
        var (pixels, width, height) = await DecodePreviewAsync(path);
        // The remainder is measured on the page exactly as it is shown, with both the quarter
        // turns and the current fine skew already applied.
        var angle = FenbeTia.Scanning.PageRotation.Combine(quarterTurns, currentSkew);
        var view = FenbeTia.Scanning.BgraImage.RotateInView(pixels, width, height, angle);
        var ink = InkMask(view.Pixels, view.Width, view.Height);
        // The view is already turned by the quarter turns, so none is added here.
        var skew = FenbeTia.Scanning.PageSkew.SuggestSkew(ink, view.Width, view.Height, 0);
        if (!PageOcr.LanguageReady())
        {
            Log.Information("Reste {File} quart {Quarter}, angle affiché {Shown}° → {Skew}° (encre seule)",
                file, quarterTurns, angle.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                skew.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            return skew;
        }
        var reading = await SuggestSkewOnShownAsync(view.Pixels, view.Width, view.Height);
        // A reading within 0.25° of ±45° (for example 44.8°) is treated as stuck at the limit and
        // discarded.
        if (reading is not { } fromReading ||
            Math.Abs(Math.Abs(fromReading) - FenbeTia.Scanning.PageSkew.MaxFineDegrees) <= 0.25)
        {
            // Lecture absente ou collée à la butée de ±45° : la mesure des filets fait foi.
            Log.Information("Reste {File} quart {Quarter}, angle affiché {Shown}° → {Skew}° " +
                            "(filet ; OCR {Ocr})",
                file, quarterTurns, angle.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                skew.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                reading is null ? "indisponible" : reading.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            return skew;
        }
        // Words win only when they agree with the ink measure within 1.2°. For example, OCR 0.9°
        // against ink 0.3° gives 0.9°, but OCR 2.0° against ink 0.3° gives 0.3°.
        var result = Math.Abs(fromReading - skew) <= 1.2 ? fromReading : skew;
        Log.Information("Reste {File} quart {Quarter}, angle affiché {Shown}° → {Skew}° " +
                        "(OCR {Ocr}, filet {Rules})",
            file, quarterTurns, angle.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            result.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            fromReading.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            skew.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        return result;
    }

    // Mots d'une page déjà cadrée : l'angle de l'encre contenue dans leurs boîtes,
    // tenu dans le format par les filets. La lecture OCR tourne hors du thread d'UI ;
    // moins de dix mots lus : pas de mesure.
    private static async Task<double?> SuggestSkewOnShownAsync(byte[] pixels, int width, int height)
    {
        var words = await Task.Run(() => PageOcr.ReadWords(pixels, width, height));
        if (words.Count < 10) return null;

        return TextAngleInBoxes(pixels, width, height, words, lockFormat: true);
    }

    // L'orientation se lit dans le texte : sens droit reconnu d'emblée ou, à défaut,
    // le sens dont les mots lus ont la meilleure confiance cumulée.
    private static async Task<(int Turns, double Skew)?> SuggestByOcrAsync(string path)
    {
        var (pixels, decodeWidth, decodeHeight) = await DecodePreviewAsync(path);

        // Un seul essai quand le sens droit se confirme ; sinon les quatre essais comparés.
        var upright = PageOcr.ReadUprightTurns(pixels, decodeWidth, decodeHeight);
        var bestScore = 0d;
        // When the upright read succeeds, its turn count is kept and only that one orientation is
        // read again; otherwise it is overwritten by the loop's winner.
        var bestTurns = upright?.Turns ?? 0;
        (byte[] Pixels, int Width, int Height) best = default;
        IReadOnlyList<PageOcr.PixelWord> bestWords = System.Array.Empty<PageOcr.PixelWord>();
        if (upright is null)
        {
            for (var turn = 0; turn < 4; turn++)
            {
                var oriented = PagePreview.Orient(pixels, decodeWidth, decodeHeight, turn, 0d);
                var score = await Task.Run(() => PageOcr.ScoreWords(oriented.Pixels, oriented.Width, oriented.Height));
                // Strictly greater: on a tie the earlier turn wins, so zero turns is preferred
                // over the others.
                if (score.ConfidenceSum <= bestScore) continue;
                bestScore = score.ConfidenceSum;
                bestTurns = turn;
                best = oriented;
                bestWords = score.Words;
            }
        }
        else
        {
            best = PagePreview.Orient(pixels, decodeWidth, decodeHeight, bestTurns, 0d);
            bestWords = await Task.Run(() => PageOcr.ReadWords(best.Pixels, best.Width, best.Height));
            // On the upright path the word count stands in for the score; it is only used by the
            // check below, which ignores it on that path.
            bestScore = bestWords.Count;
        }
        // Without the upright shortcut and under ten confidence points, no OCR suggestion is given
        // and the caller falls back to ink. best.Pixels stays null only when no turn beat a score
        // of zero.
        if ((upright is null && bestScore < 10d) || best.Pixels == null) return null;

        // Inclinaison mesurée sur ce sens — filets longs d'abord, lignes de mots ensuite.
        var ink = InkMask(best.Pixels, best.Width, best.Height);

        // Long rules are tried first. The word baselines are only used when no rule correction is
        // returned.
        var rules = FenbeTia.Scanning.PageSkew.LongRuleCorrection(ink, best.Width, best.Height);
        double combined;
        if (rules is { } ruled)
        {
            // Seconde passe sur l'image redressée : son petit reste s'ajoute à la correction.
            var turned = FenbeTia.Scanning.BgraImage.RotateInView(best.Pixels, best.Width, best.Height, ruled);
            var second = FenbeTia.Scanning.PageSkew.LongRuleCorrection(
                InkMask(turned.Pixels, turned.Width, turned.Height), turned.Width, turned.Height);
            // The second pass measures what is left after rotating by the first correction, so
            // both values are in degrees on the same view.
            combined = FenbeTia.Scanning.PageSkew.AddSmallRemainder(ruled, second);
        }
        else if (FenbeTia.Scanning.PageSkew.BaselineCorrection(ink, best.Width, best.Height,
                    ToWords(bestWords)) is { } textRemainder)
        {
            // Lignes de mots : la page est redressée, relue, et le reste mesuré sur
            // les nouvelles lignes s'ajoute à la première correction.
            var turned = FenbeTia.Scanning.BgraImage.RotateInView(best.Pixels, best.Width, best.Height, textRemainder);
            // The words are read again on the rotated image, because the first boxes no longer
            // line up with the rotated pixels.
            var turnedWords = await Task.Run(() => PageOcr.ReadWords(turned.Pixels, turned.Width, turned.Height));
            var second = FenbeTia.Scanning.PageSkew.BaselineCorrection(
                InkMask(turned.Pixels, turned.Width, turned.Height), turned.Width, turned.Height,
                ToWords(turnedWords));
            combined = FenbeTia.Scanning.PageSkew.AddSmallRemainder(textRemainder, second);
        }
        else
        {
            combined = TextAngleInBoxes(best.Pixels, best.Width, best.Height, bestWords, lockFormat: false);
        }

        // L'angle doit rester dans |θ| ≤ 45°.
        if (Math.Abs(combined) > FenbeTia.Scanning.PageSkew.MaxFineDegrees) combined = 0d;
        return (bestTurns, combined);
    }

    private static IReadOnlyList<FenbeTia.Scanning.PageSkew.TextWord> ToWords(
        IReadOnlyList<PageOcr.PixelWord> words)
    {
        var list = new List<FenbeTia.Scanning.PageSkew.TextWord>(words.Count);
        foreach (var w in words)
        {
            list.Add(new FenbeTia.Scanning.PageSkew.TextWord(w.X, w.Y, w.Width, w.Height));
        }
        return list;
    }

    // Aperçu BGRA de la page, réduit à 2800 px au plus sur son grand côté.
    private static async Task<(byte[], int, int)> DecodePreviewAsync(string path)
    {
        await using var fileStream = File.OpenRead(path);
        using var stream = fileStream.AsRandomAccessStream();
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        var sourceWidth = (int)decoder.PixelWidth;
        var sourceHeight = (int)decoder.PixelHeight;
        // Only downscales: a page of 5600×4000 decodes at scale 0.5, so 2800×2000, and a smaller
        // page keeps its own size. Max(1, …) avoids dividing by zero on an empty header.
        var previewScale = Math.Min(1d, 2800d / Math.Max(1, Math.Max(sourceWidth, sourceHeight)));
        var decodeWidth = Math.Max(1, (int)Math.Round(sourceWidth * previewScale));
        var decodeHeight = Math.Max(1, (int)Math.Round(sourceHeight * previewScale));
        var pixelData = await decoder.GetPixelDataAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            new Windows.Graphics.Imaging.BitmapTransform
            {
                ScaledWidth = (uint)decodeWidth,
                ScaledHeight = (uint)decodeHeight,
                InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant
            },
            Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.ColorManageToSRgb);
        return (pixelData.DetachPixelData(), decodeWidth, decodeHeight);
    }

    // Mots d'une page déjà cadrée → inclinaison du texte. Seule l'encre comprise dans les
    // boîtes des mots (élargies) sert à la mesure ; les filets sont mesurés sur toute
    // l'encre de la vue, puis gardent la mesure dans le format ou s'y fondent.
    private static double TextAngleInBoxes(byte[] pixels, int width, int height,
        IReadOnlyList<PageOcr.PixelWord> words, bool lockFormat)
    {
        // Seuil d'encre sur TOUTE la vue (identique à InkMask).
        var ink = new bool[width * height];
        for (var idx = 0; idx < ink.Length; idx++)
        {
            var p = idx * 4;
            // Stops when the buffer is shorter than width×height×4; the remaining pixels count as
            // paper.
            if (p + 2 >= pixels.Length) break;
            // Weights 2/5/1 on R/G/B sum to 8, so luma stays between 0 and 255. Anything darker
            // than 200 counts as ink.
            var luma = (pixels[p + 2] * 2 + pixels[p + 1] * 5 + pixels[p]) / 8;
            ink[idx] = luma < 200;
        }
        var mask = new bool[width * height];
        foreach (var w in words)
        {
            // Marge de ~40 % de la hauteur du mot : accents, ascendantes et descendantes.
            var pad = Math.Max(2, (int)(w.Height * 0.4));
            var left = Math.Max(0, w.X - pad);
            var top = Math.Max(0, w.Y - pad);
            // Boxes are clipped to the view, so a word near an edge or partly outside it does not
            // index past the mask.
            var right = Math.Min(width, w.X + w.Width + pad);
            var bottom = Math.Min(height, w.Y + w.Height + pad);
            for (var row = top; row < bottom; row++)
            {
                var rowOffset = row * width;
                for (var col = left; col < right; col++) mask[rowOffset + col] = true;
            }
        }
        var wordInk = new bool[width * height];
        var inkConfirmed = 0;
        for (var idx = 0; idx < wordInk.Length; idx++)
        {
            wordInk[idx] = ink[idx] && mask[idx];
            if (wordInk[idx]) inkConfirmed++;
        }
        // With no ink inside any word box, the text measure is 0°, and the result then rests on
        // the rules alone.
        var skew = inkConfirmed == 0 ? 0d : FenbeTia.Scanning.PageSkew.SuggestCorrection(wordInk, width, height);
        var ruled = FenbeTia.Scanning.PageSkew.MeasureRules(ink, width, height);
        // For a shown page the rules keep the text measure within the format. For orientation
        // picking the two are merged instead.
        return lockFormat ? FenbeTia.Scanning.PageSkew.KeepInFormat(skew, ruled)
                          : FenbeTia.Scanning.PageSkew.Merge(skew, ruled);
    }

    // L'inclinaison cumulée de la page : quart × 90° + rotation fine.
    public static async Task<double> SuggestAsync(string path)
    {
        var (turns, skew) = await SuggestOrientationAsync(path);
        // This is a total angle in degrees, for example 3 turns and -1.5° give 268.5°.
        return turns * 90d + skew;
    }

    // Masque d'encre d'une vignette (240 px au plus sur le grand côté).
    private static async Task<(bool[], int, int)> ReadInkAsync(string path)
    {
        await using var fileStream = File.OpenRead(path);
        using var stream = fileStream.AsRandomAccessStream();
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        var sourceWidth = (int)decoder.PixelWidth;
        var sourceHeight = (int)decoder.PixelHeight;
        // A small 240 px thumbnail is enough for the ink fallback. Alpha is ignored and colour is
        // left unmanaged here, unlike in the preview.
        var previewScale = Math.Min(1d, 240d / Math.Max(1, Math.Max(sourceWidth, sourceHeight)));
        var decodeWidth = Math.Max(1, (int)Math.Round(sourceWidth * previewScale));
        var decodeHeight = Math.Max(1, (int)Math.Round(sourceHeight * previewScale));
        var pixelData = await decoder.GetPixelDataAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Ignore,
            new Windows.Graphics.Imaging.BitmapTransform { ScaledWidth = (uint)decodeWidth, ScaledHeight = (uint)decodeHeight },
            Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        return (InkMask(pixelData.DetachPixelData(), decodeWidth, decodeHeight), decodeWidth, decodeHeight);
    }

    /// <summary>
    /// Same threshold as in TextAngleInBoxes; the two must change together, or the rule and word
    /// measures will be taken on different ink.
    /// </summary>
    private static bool[] InkMask(byte[] pixels, int width, int height)
    {
        var ink = new bool[width * height];
        for (var i = 0; i < ink.Length; i++)
        {
            var p = i * 4;
            if (p + 2 >= pixels.Length) break;
            var luma = (pixels[p + 2] * 2 + pixels[p + 1] * 5 + pixels[p]) / 8;
            ink[i] = luma < 200;
        }
        return ink;
    }

    private static readonly Serilog.ILogger Log = AppLog.For("PageDeskew");
}

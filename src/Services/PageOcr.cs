/*
 * Builds a searchable French text layer for a scanned page using local Tesseract models.
 * RecognizeAsync decodes the page JPEG at a bounded size, then crops, turns and deskews it as the
 * user sees it. ReadBest reads the words and retries other quarter turns when fewer than eight
 * words come back. The word boxes are normalised to the image that was read, remapped when a turn
 * was used, and placed into the page content bounds as PDF text runs. One engine reads text and
 * another detects orientation; both are created lazily, kept in static fields and used only while
 * holding one lock, and a failed load is remembered and not retried.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using FenbeTia.Scanning;
using Serilog;
using Tesseract;

namespace FenbeTia.Services;

/// <summary>
/// Couche de texte servie par Tesseract, en local. Sans modèle français,
/// le PDF s'enregistre sans texte plutôt que bloqué.
/// </summary>
public static class PageOcr
{
    /// <summary>Le bitmap lu n'excède jamais ce bord, en pixels.</summary>
    private const int MaxEdge = 3500;
    /// <summary>
    /// Serialises every use of both engines and their lazy creation, so Tesseract never runs two
    /// pages at once.
    /// </summary>
    private static readonly object Gate = new();
    private static TesseractEngine? _engine;
    private static TesseractEngine? _orientation;
    /// <summary>
    /// The failure flags never reset: once set, Engine and OrientationEngine return null for the
    /// rest of the process, even if the model file appears later.
    /// </summary>
    private static bool _engineFailed;
    private static bool _orientationFailed;

    /// <summary>Pixels visibles de la page : recadrés, tournés et redressés
    /// comme les voit l'utilisateur.</summary>
    private static async Task<(byte[] Pixels, int Width, int Height)> VisiblePixelsAsync(
        PdfPageSpec page, JpegPicture picture)
    {
        // The scale shrinks only, never enlarges. For example, a 5000x3000 JPEG gives 3500/5000 =
        // 0.7 and decodes at 3500x2100, while a 2000x1500 JPEG keeps scale 1.
        int longEdge = Math.Max(picture.Width, picture.Height);
        double previewScale = (double)Math.Min(MaxEdge, longEdge) / longEdge;
        int width = Math.Max(1, (int)Math.Round(picture.Width * previewScale));
        int height = Math.Max(1, (int)Math.Round(picture.Height * previewScale));
        await using var stream = File.OpenRead(page.JpegPath);
        using IRandomAccessStream image = stream.AsRandomAccessStream();
        // EXIF orientation is ignored on purpose here, because the turn comes only from
        // page.QuarterTurns further down.
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(image);
        PixelDataProvider pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            new BitmapTransform { ScaledWidth = (uint)width, ScaledHeight = (uint)height },
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
        byte[] all = pixels.DetachPixelData();
        // The crop is stored in JPEG pixels and rescaled to the decoded bitmap; a zero crop width
        // or height means the whole axis. For example, CropX 1000 on a 5000-wide JPEG decoded at
        // 3500 gives 700.
        int cropX = page.CropWidth > 0
            ? (int)Math.Round(page.CropX * width / (double)picture.Width) : 0;
        int cropY = page.CropHeight > 0
            ? (int)Math.Round(page.CropY * height / (double)picture.Height) : 0;
        int cropWidth = page.CropWidth > 0
            ? Math.Max(1, (int)Math.Round(page.CropWidth * width / (double)picture.Width)) : width;
        int cropHeight = page.CropHeight > 0
            ? Math.Max(1, (int)Math.Round(page.CropHeight * height / (double)picture.Height)) : height;
        // The clamps keep the rectangle inside the bitmap and at least one pixel wide, so the row
        // copy below never reads past the end of a source row.
        cropX = Math.Clamp(cropX, 0, width - 1);
        cropY = Math.Clamp(cropY, 0, height - 1);
        cropWidth = Math.Clamp(cropWidth, 1, width - cropX);
        cropHeight = Math.Clamp(cropHeight, 1, height - cropY);
        byte[] visible = new byte[cropWidth * cropHeight * 4];
        // Each BGRA pixel takes 4 bytes, so the row for y starts at ((cropY + y) * width + cropX)
        // * 4 in the full buffer.
        for (int y = 0; y < cropHeight; y++)
            System.Buffer.BlockCopy(all, ((cropY + y) * width + cropX) * 4,
                visible, y * cropWidth * 4, cropWidth * 4);
        // The quarter turn is applied first and the skew correction second, giving the same pixels
        // that are shown to the user.
        var readable = PagePreview.Orient(visible, cropWidth, cropHeight, page.QuarterTurns);
        return BgraImage.RotateForReading(readable.Pixels, readable.Width, readable.Height,
            page.SkewDegrees);
    }

    /// <summary>Le modèle français local, prêt sans réseau et sans clé.</summary>
    private static string DataDirectory => Path.Combine(AppContext.BaseDirectory, "tessdata");
    private static string TrainedDataPath => Path.Combine(DataDirectory, "fra.traineddata");
    private static string OrientationDataPath => Path.Combine(DataDirectory, "osd.traineddata");

    /// <summary>Orientation détectée directement dans les pixels visibles :
    /// Tesseract localise les lignes et propose 0/90/180/270 degrés. Ceci reste
    /// séparé du moteur de lecture : chaque scan décide avec cette image précise.
    /// Une réponse trop incertaine ne donne aucun résultat.</summary>
    public static (int Turns, float Confidence)? ReadUprightTurns(
        byte[] pixels, int width, int height)
    {
        // Images under 32 pixels on a side, short buffers or a missing orientation model return
        // null before the lock is taken.
        if (width < 32 || height < 32 || pixels.Length < width * height * 4
            || !File.Exists(OrientationDataPath)) return null;
        lock (Gate)
        {
            var engine = OrientationEngine();
            if (engine is null) return null;
            byte[] bitmap = ToBmp(pixels, width, height);
            try
            {
                using var image = Pix.LoadFromMemory(bitmap);
                using var page = engine.Process(image, PageSegMode.OsdOnly);
                page.DetectBestOrientation(out int rotate, out float confidence);
                // Tesseract's rotation in degrees is normalised into 0..359, divided into
                // quarters, then inverted modulo 4. For example, 90 gives 1 and then turns 3, 270
                // gives turns 1, 0 gives 4 & 3 = 0, and -90 normalises to 270 and gives turns 1.
                int turns = (4 - ((rotate % 360) + 360) % 360 / 90) & 3;
                AppLog.For(nameof(PageOcr)).Information(
                    "Orientation Tesseract → quart {Turns}, confiance {Confidence}",
                    turns, confidence.ToString("0.00", CultureInfo.InvariantCulture));
                // Below a confidence of 1.5 the result is logged but discarded.
                return confidence < 1.5f ? null : (turns, confidence);
            }
            catch (Exception ex)
            {
                AppLog.For(nameof(PageOcr)).Warning(ex, "Orientation Tesseract indisponible");
                return null;
            }
        }
    }

    /// <summary>
    /// Pixel box of one word in the image given to Recognize, measured from Tesseract's top-left
    /// corner.
    /// </summary>
    public readonly record struct PixelWord(int X, int Y, int Width, int Height);
    /// <summary>
    /// ConfidenceSum is a total over the words, not a mean; dividing it by Words.Count gives the
    /// average that Recognize logs.
    /// </summary>
    public readonly record struct WordScore(
        IReadOnlyList<PixelWord> Words, double ConfidenceSum);

    /// <summary>Les boîtes des mots lus, en segmentation de page
    /// automatique.</summary>
    public static IReadOnlyList<PixelWord> ReadWords(byte[] pixels,
        int width, int height) =>
        Recognize(pixels, width, height, PageSegMode.Auto).Words;

    /// <summary>La même lecture, avec le degré de certitude de Tesseract pour
    /// arbitrer les traitements d'image.</summary>
    public static WordScore ScoreWords(byte[] pixels, int width, int height)
    {
        var read = Recognize(pixels, width, height, PageSegMode.Auto);
        return new WordScore(read.Words, read.ConfidenceSum);
    }

    private static (int Turns, OcrPage Page) ReadBest(byte[] pixels, int width, int height)
    {
        // With at least eight word boxes the unturned reading wins at once and no other turn is
        // tried.
        OcrPage best = ToPage(Recognize(pixels, width, height, PageSegMode.Auto));
        if (best.Boxes.Count >= 8) return (0, best);

        // Trop peu de mots : on essaie les autres quarts de tour sur les mêmes
        // pixels et on garde la lecture qui trouve le plus de mots.
        var bestRead = (Turns: 0, Page: best);
        // Only a strictly larger word count replaces the current best, so ties keep the earlier
        // candidate: first the unturned reading, then 1, 3 and 2 quarter turns in that order.
        foreach (int turns in new[] { 1, 3, 2 })
        {
            // Odd turns swap width and height, so the turned picture's own dimensions are passed
            // on.
            var picture = PagePreview.Orient(pixels, width, height, turns);
            OcrPage page = ToPage(Recognize(picture.Pixels,
                picture.Width, picture.Height, PageSegMode.Auto));
            if (page.Boxes.Count > bestRead.Page.Boxes.Count)
                bestRead = (turns, page);
        }
        return bestRead;
    }

    /// <summary>
    /// Divides each pixel box by the read image size to give fractions from 0 to 1. Runs hold only
    /// the text, with placeholder positions that RecognizeAsync replaces, and they share their
    /// index with Boxes.
    /// </summary>
    private static OcrPage ToPage(
        (IReadOnlyList<PixelWord> Words, IReadOnlyList<string> Texts,
         int Width, int Height, double ConfidenceSum) read)
    {
        var boxes = new List<OcrWordBox>(read.Words.Count);
        var runs = new List<PdfTextRun>(read.Words.Count);
        // A floor of 1 prevents division by zero when the dimensions are zero.
        int width = Math.Max(1, read.Width), height = Math.Max(1, read.Height);
        for (int index = 0; index < read.Words.Count; index++)
        {
            PixelWord box = read.Words[index];
            boxes.Add(new OcrWordBox
            {
                X = box.X / (double)width,
                Y = box.Y / (double)height,
                Width = box.Width / (double)width,
                Height = box.Height / (double)height
            });
            runs.Add(new PdfTextRun { Text = read.Texts[index],
                X = 0, Baseline = 0, Size = 1 });
        }
        return new OcrPage { Runs = runs, Boxes = boxes };
    }

    /// <summary>
    /// Converts normalised boxes read on a turned image back into the frame that existed before the
    /// turn; odd turns swap width and height. For example, with turns 1 a box at X 0.1, Y 0.2, W
    /// 0.3, H 0.05 becomes X 0.2, Y 1 - 0.1 - 0.3 = 0.6, W 0.05, H 0.3.
    /// </summary>
    private static OcrPage Remap(OcrPage read, int turns)
    {
        var boxes = new List<OcrWordBox>(read.Boxes.Count);
        foreach (OcrWordBox box in read.Boxes)
        {
            var (x, y) = turns switch
            {
                1 => (box.Y, 1 - box.X - box.Width),
                2 => (1 - box.X - box.Width, 1 - box.Y - box.Height),
                3 => (1 - box.Y - box.Height, box.X),
                _ => (box.X, box.Y)
            };
            boxes.Add(new OcrWordBox
            {
                X = x, Y = y, Width = (turns & 1) == 1 ? box.Height : box.Width,
                Height = (turns & 1) == 1 ? box.Width : box.Height
            });
        }
        // Runs are reused unchanged and still match the remapped boxes by index.
        return new OcrPage { Runs = read.Runs, Boxes = boxes };
    }

    /// <summary>Lecture Tesseract mot par mot : boîte, texte et confiance de
    /// chaque mot.</summary>
    private static (IReadOnlyList<PixelWord> Words, IReadOnlyList<string> Texts,
        int Width, int Height, double ConfidenceSum) Recognize(
        byte[] pixels, int width, int height, PageSegMode mode)
    {
        // The empty result keeps the requested width and height, so ToPage still gets usable
        // dimensions.
        var empty = (Array.Empty<PixelWord>() as IReadOnlyList<PixelWord>,
            Array.Empty<string>() as IReadOnlyList<string>, width, height, 0d);
        // Images under 8 pixels on a side or short buffers return no words without touching the
        // engine.
        if (width < 8 || height < 8 || pixels.Length < width * height * 4) return empty;
        lock (Gate)
        {
            var engine = Engine();
            if (engine is null) return empty;
            byte[] bitmap = ToBmp(pixels, width, height);
            try
            {
                using var image = Pix.LoadFromMemory(bitmap);
                // Une résolution annoncée évite à Tesseract de deviner la
                // taille du texte dans chaque image.
                image.XRes = 300; image.YRes = 300;
                using var page = engine.Process(image, mode);
                using var iterator = page.GetIterator();
                var words = new List<PixelWord>();
                var texts = new List<string>();
                double confidenceSum = 0;
                // A null iterator, for example on a blank page, leaves the lists empty and the
                // result has zero words.
                if (iterator is not null)
                {
                    iterator.Begin();
                    do
                    {
                        string text = iterator.GetText(PageIteratorLevel.Word);
                        // Inside a do-while loop, continue jumps to the Next call, so a skipped
                        // word still advances the iterator.
                        if (string.IsNullOrWhiteSpace(text)) continue;
                        float confidence = iterator.GetConfidence(PageIteratorLevel.Word);
                        // Words with negative confidence or no bounding box are dropped, so Words,
                        // Texts and the sum always cover the same words.
                        if (confidence < 0) continue;
                        if (!iterator.TryGetBoundingBox(
                                PageIteratorLevel.Word, out global::Tesseract.Rect r)) continue;
                        // A floor of 1 pixel keeps zero-sized boxes from collapsing to nothing
                        // after normalisation.
                        int w = Math.Max(1, r.Width);
                        int h = Math.Max(1, r.Height);
                        words.Add(new PixelWord(r.X1, r.Y1, w, h));
                        texts.Add(text.Trim());
                        confidenceSum += confidence;
                    } while (iterator.Next(PageIteratorLevel.Word));
                }
                double meanConfidence = words.Count == 0 ? 0 : confidenceSum / words.Count;
                AppLog.For(nameof(PageOcr)).Information(
                    "Tesseract : {Count} mot(s), image {Width}x{Height}, confiance moyenne {Confidence}",
                    words.Count, width, height, meanConfidence.ToString("0", CultureInfo.InvariantCulture));
                return (words, texts, width, height, confidenceSum);
            }
            catch (System.Exception ex)
            {
                AppLog.For(nameof(PageOcr)).Warning(ex, "Tesseract n'a pas lu cette image");
                return empty;
            }
        }
    }

    /// <summary>
    /// Call only while holding Gate, because the null check and the assignment to _engine are not
    /// atomic.
    /// </summary>
    private static TesseractEngine? Engine()
    {
        if (_engine is not null) return _engine;
        if (_engineFailed || !File.Exists(TrainedDataPath))
        {
            _engineFailed = true;
            AppLog.For(nameof(PageOcr)).Warning("Tesseract : français absent ({Path})",
                TrainedDataPath);
            return null;
        }
        try
        {
            // LSTM seul.
            _engine = new TesseractEngine(DataDirectory, "fra", EngineMode.LstmOnly);
            AppLog.For(nameof(PageOcr)).Information(
                "Tesseract 5 français chargé ({Path})", TrainedDataPath);
            return _engine;
        }
        catch (Exception ex)
        {
            _engineFailed = true;
            AppLog.For(nameof(PageOcr)).Error(ex, "Tesseract impossible à charger");
            return null;
        }
    }

    /// <summary>L'orientation de page a son propre modèle, indépendant du
    /// moteur qui lit les lettres. Il ne travaille pas en parallèle : chaque
    /// appel prend le verrou, comme le moteur principal.</summary>
    private static TesseractEngine? OrientationEngine()
    {
        if (_orientation is not null) return _orientation;
        if (_orientationFailed || !File.Exists(OrientationDataPath))
        {
            _orientationFailed = true;
            AppLog.For(nameof(PageOcr)).Warning(
                "Tesseract : modèle d'orientation absent ({Path})",
                OrientationDataPath);
            return null;
        }
        try
        {
            // The orientation model is loaded with the legacy, non-LSTM engine mode, unlike the
            // text engine.
            _orientation = new TesseractEngine(DataDirectory, "osd", EngineMode.TesseractOnly);
            AppLog.For(nameof(PageOcr)).Information(
                "Orientation Tesseract chargée ({Path})", OrientationDataPath);
            return _orientation;
        }
        catch (Exception ex)
        {
            _orientationFailed = true;
            AppLog.For(nameof(PageOcr)).Error(ex, "Orientation Tesseract impossible à charger");
            return null;
        }
    }

    /// <summary>
    /// Reads _engineFailed without the lock. It returns true before any load attempt if the file
    /// exists, so a load that fails later makes RecognizeAsync return a page with no words instead
    /// of throwing.
    /// </summary>
    public static bool LanguageReady() => !_engineFailed && File.Exists(TrainedDataPath);

    public static async Task<OcrPage> RecognizeAsync(PdfPageSpec page)
    {
        // The exception signals the caller to save the PDF without a text layer, as the message
        // says.
        if (!LanguageReady())
            throw new InvalidOperationException(
                "Le français Tesseract est introuvable. Le PDF sera enregistré sans texte.");
        JpegPicture picture = JpegPicture.Read(page.JpegPath);
        var log = AppLog.For(nameof(PageOcr));
        log.Information("Tesseract page {File} — jpeg {W}x{H}, quart {Quarter}, skew {Skew}°",
            Path.GetFileName(page.JpegPath), picture.Width, picture.Height,
            page.QuarterTurns, page.SkewDegrees.ToString("0.00", CultureInfo.InvariantCulture));
        var (pixels, width, height) = await VisiblePixelsAsync(page, picture);
        log.Information("Tesseract bitmap {Width}x{Height} prêt", width, height);
        // The recognition is synchronous and can take a long time, so it runs on the thread pool.
        var (turns, read) = await Task.Run(() => ReadBest(pixels, width, height));
        if (turns != 0)
        {
            log.Information("Tesseract lu tourné de {Turns} quart(s) puis remappé", turns);
            read = Remap(read, turns);
        }
        // Page content rectangle in PDF units; every normalised box is scaled into it.
        var bounds = PdfPagePlacement.ContentBounds(picture, page);
        var runs = new List<PdfTextRun>(read.Runs.Count);
        // Runs and Boxes share an index, so run i takes its position from box i.
        for (int index = 0; index < read.Runs.Count; index++)
        {
            OcrWordBox box = read.Boxes[index];
            // PDF y grows upward, so the baseline is taken from the bottom of the box. For
            // example, Y 0.1 and H 0.02 in bounds of height 800 at Y 0 give a baseline of 0.88 *
            // 800 = 704 and a size of 16.
            runs.Add(new PdfTextRun
            {
                Text = read.Runs[index].Text,
                X = bounds.X + box.X * bounds.Width,
                Baseline = bounds.Y + (1 - box.Y - box.Height) * bounds.Height,
                // Taille minimale de 4 points.
                Size = Math.Max(4, box.Height * bounds.Height)
            });
        }
        log.Information("Tesseract page {File} → {Words} mot(s)",
            Path.GetFileName(page.JpegPath), read.Boxes.Count);
        // The returned Boxes stay as fractions of the visible image, while the Runs are in page
        // units.
        return new OcrPage { Runs = runs, Boxes = read.Boxes };
    }

    /// <summary>Flux BMP 24 bits en mémoire : lignes de bas en haut, en BGR,
    /// chaque ligne alignée sur un multiple de 4 octets.</summary>
    private static byte[] ToBmp(byte[] bgra, int width, int height)
    {
        // Each row is padded to a multiple of 4 bytes; for example, width 5 needs 15 bytes and
        // gets a stride of 16. The 54-byte header is a 14-byte file header followed by a 40-byte
        // info header.
        int stride = (width * 3 + 3) & ~3, dataSize = stride * height;
        byte[] bmp = new byte[54 + dataSize];
        bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
        // The header fields at offsets 2, 10, 14, 18, 22, 26, 28 and 34 hold the file size, pixel
        // data offset, info header size, width, height, planes, bits per pixel and image size. The
        // compression and resolution fields stay zero from the new array.
        BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
        BitConverter.GetBytes(54).CopyTo(bmp, 10);
        BitConverter.GetBytes(40).CopyTo(bmp, 14);
        BitConverter.GetBytes(width).CopyTo(bmp, 18);
        BitConverter.GetBytes(height).CopyTo(bmp, 22);
        BitConverter.GetBytes((short)1).CopyTo(bmp, 26);
        BitConverter.GetBytes((short)24).CopyTo(bmp, 28);
        BitConverter.GetBytes(dataSize).CopyTo(bmp, 34);
        // A positive height makes the rows bottom-up, so target row y takes source row height - 1
        // - y.
        for (int y = 0; y < height; y++)
        {
            int source = (height - 1 - y) * width * 4;
            int target = 54 + y * stride;
            for (int x = 0; x < width; x++)
            {
                // Only the blue, green and red bytes are copied; alpha is dropped by advancing the
                // source by 4 and the target by 3.
                bmp[target] = bgra[source];
                bmp[target + 1] = bgra[source + 1];
                bmp[target + 2] = bgra[source + 2];
                source += 4;
                target += 3;
            }
        }
        return bmp;
    }
}

/*
 * Holds one scanned page's image facts, its editable crop, rotation, frame, zoom and content
 * offset, and its recognized words as observable state for binding. Frame edits go through
 * SetFrame, which normalizes the four values via PageFrame and then notifies each one plus the
 * derived Frame. The content anchor stays NaN until PinContentAnchor copies the current frame
 * centre.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media;
using FenbeTia.Scanning;

namespace FenbeTia.ViewModels;

public partial class DocumentPage : ObservableObject
{
    [ObservableProperty]
    private ImageSource? thumbnail;

    [ObservableProperty]
    private int quarterTurns;

    [ObservableProperty]
    private int cropX;

    [ObservableProperty]
    private int cropY;

    [ObservableProperty]
    private int cropWidth;

    [ObservableProperty]
    private int cropHeight;

    [ObservableProperty]
    private double skewDegrees;

    [ObservableProperty]
    private double frameX;

    [ObservableProperty]
    private double frameY;

    [ObservableProperty]
    private double frameWidth = 1;

    [ObservableProperty]
    private double frameHeight = 1;

    [ObservableProperty]
    private int frameTurns;

    [ObservableProperty]
    private double zoom = 1;

    /// <summary>
    /// Displacement of the content, clamped to −2..2.
    /// </summary>
    public double ImageOffsetX { get; set; }

    public double ImageOffsetY { get; set; }

    public void MoveImage(double dx, double dy)
    {
        // Each axis is clamped on its own, so a move of 3 from 0 gives 2, and further moves in
        // that direction change nothing.
        ImageOffsetX = Math.Clamp(ImageOffsetX + dx, -2, 2);
        ImageOffsetY = Math.Clamp(ImageOffsetY + dy, -2, 2);
        // These are plain properties without generated notification, so change events are raised
        // by hand once both values are set.
        OnPropertyChanged(nameof(ImageOffsetX));
        OnPropertyChanged(nameof(ImageOffsetY));
    }

    /// <summary>
    /// The pinned content anchor. NaN until the anchor has been pinned.
    /// </summary>
    public double AnchorX { get; set; } = double.NaN;

    public double AnchorY { get; set; } = double.NaN;

    /// <summary>
    /// Where the content anchor sits: the pinned point when there is one,
    /// the frame's centre otherwise.
    /// </summary>
    public (double X, double Y) ContentAnchor =>
        double.IsNaN(AnchorX) || double.IsNaN(AnchorY) ? Frame.Center : (AnchorX, AnchorY);

    /// <summary>Pins the content anchor at the frame's centre.</summary>
    public void PinContentAnchor()
    {
        // Reads the normalized frame, so the pinned point matches what Frame reports rather than
        // the raw FrameX and FrameY values.
        var center = Frame.Center;
        AnchorX = center.X;
        AnchorY = center.Y;
    }

    /// <summary>
    /// True when the crop covers the whole picture.
    /// </summary>
    public bool IsFullCrop =>
        CropX == 0 && CropY == 0 && CropWidth == PixelWidth && CropHeight == PixelHeight;

    /// <summary>The normalized frame.</summary>
    public PageFrame Frame => PageFrame.Normalize(FrameX, FrameY, FrameWidth, FrameHeight);

    /// <summary>
    /// Unlike Frame, this builds the PageFrame from the raw values without normalizing them first.
    /// </summary>
    public bool IsFullFrame => new PageFrame(FrameX, FrameY, FrameWidth, FrameHeight).IsFull;

    public void SetFrame(double x, double y, double width, double height)
    {
        var normalized = PageFrame.Normalize(x, y, width, height);
        // Writing the backing fields sets all four values before any notification fires, so
        // listeners never see a partly updated frame, as they would through the generated setters.
        frameX = normalized.X;
        frameY = normalized.Y;
        frameWidth = normalized.Width;
        frameHeight = normalized.Height;
        OnPropertyChanged(nameof(FrameX));
        OnPropertyChanged(nameof(FrameY));
        OnPropertyChanged(nameof(FrameWidth));
        OnPropertyChanged(nameof(FrameHeight));
        // Frame is computed from the four values, so it needs its own notification.
        OnPropertyChanged(nameof(Frame));
    }

    public required string JpegPath { get; init; }

    public required int PixelWidth { get; init; }

    public required int PixelHeight { get; init; }

    public required int DpiX { get; init; }

    public required int DpiY { get; init; }

    [ObservableProperty]
    private int wordCount;

    public required ImageSource Image { get; init; }

    public IReadOnlyList<OcrWordBox> Words { get; private set; } = [];

    public IReadOnlyList<PdfTextRun> Runs { get; private set; } = [];

    /// <summary>Stores the recognized text of the page.</summary>
    public void SetOcr(OcrPage? page)
    {
        // A null page clears both lists to empty instead of keeping the previous results.
        Words = page?.Boxes ?? [];
        Runs = page?.Runs ?? [];
        // Setting through the generated property notifies bindings of the new count.
        WordCount = Words.Count;
    }
}

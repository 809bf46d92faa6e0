using FenbeTia.Scanning;

namespace FenbeTia.Tests;

// The rules that straightening (Redresser, and the orientation of each new PDF page) and OCR rest on,
// on pictures drawn here.
public class PageRulesTests
{
    const int Width = 400, Height = 300;

    // Six rows of letter-sized blobs (5 × 8 px, 10 px apart, rows 30 px apart); sideways, the
    // writing runs down the page.
    static bool[] Letters(bool sideways = false)
    {
        var ink = new bool[Width * Height];
        for (var row = 0; row < 6; row++)
            for (var letter = 0; letter < 20; letter++)
                for (var dy = 0; dy < 8; dy++)
                    for (var dx = 0; dx < 5; dx++)
                    {
                        var (x, y) = (100 + letter * 10 + dx, 70 + row * 30 + dy);
                        ink[sideways ? (x - 50) * Width + y + 50 : y * Width + x] = true;
                    }
        return ink;
    }

    // Three one-pixel rules across 90 % of the width, 90 px apart, falling to the right by the angle.
    static bool[] Rules(double degrees)
    {
        var ink = new bool[Width * Height];
        var slope = Math.Tan(degrees * Math.PI / 180);
        for (var rule = 0; rule < 3; rule++)
            for (var x = 20; x < Width - 20; x++)
                ink[(int)Math.Round(60 + rule * 90 + (x - Width / 2) * slope) * Width + x] = true;
        return ink;
    }

    [Fact]
    public void OrientationFindsSidewaysWritingAndLevelsATiltedPage()
    {
        Assert.Equal((0, 0.0), PageSkew.SuggestOrientation(Letters(), Width, Height));
        // Ink alone can't tell which way up sideways writing reads: either odd quarter is right.
        var sideways = PageSkew.SuggestOrientation(Letters(sideways: true), Width, Height);
        Assert.Equal((1, 0.0), (sideways.Quarter & 1, sideways.Degrees));

        var tilted = PageSkew.RotateInView(Letters(), Width, Height, 3);
        var suggestion = PageSkew.SuggestOrientation(tilted, Width, Height);
        Assert.Equal(0, suggestion.Quarter);
        Assert.Equal(-3, suggestion.Degrees, 0.1);
        var levelled = PageSkew.RotateInView(tilted, Width, Height, suggestion.Degrees);
        Assert.Equal(0, PageSkew.SuggestOrientation(levelled, Width, Height).Degrees, 0.1);

        // Three lines falling 5° to the right that show only in the lower-left corner: levelled,
        // they lie below the picture, and still count.
        var corner = new bool[Width * Height];
        for (var line = 0; line < 3; line++)
            for (var x = 0; x < Width; x++)
                if ((int)Math.Round(305 + line * 5 + (x - Width / 2) * Math.Tan(5 * Math.PI / 180)) is var y && y < Height)
                    corner[y * Width + x] = true;
        Assert.Equal(-5, PageSkew.SuggestCorrection(corner, Width, Height), 0.3);
        Assert.Equal(0, PageSkew.SuggestOrientation(corner, Width, Height).Quarter);
    }

    [Fact]
    public void RulesGiveTheCorrectionOfTheirSlopeAndABlankPageNone()
    {
        Assert.Equal(-2, PageSkew.LongRuleCorrection(Rules(2), Width, Height)!.Value, 0.1);
        Assert.Equal(4, PageSkew.LongRuleCorrection(Rules(-4), Width, Height)!.Value, 0.1);
        var measured = PageSkew.MeasureRules(Rules(-4), Width, Height);
        Assert.Equal(4, measured.Degrees, 0.1);
        Assert.True(measured.Confidence >= 0.55);
        // SuggestSkew, as PageDeskew calls it on the view already turned, keeps the rules' reading.
        Assert.Equal(4, PageSkew.SuggestSkew(Rules(-4), Width, Height, 0), 0.1);

        var blank = new bool[Width * Height];
        Assert.Null(PageSkew.LongRuleCorrection(blank, Width, Height));
        Assert.Equal(new PageSkew.RuledAngle(0, 0), PageSkew.MeasureRules(blank, Width, Height));
    }

    [Fact]
    public void MergeAndKeepInFormatAtTheirThresholds()
    {
        PageSkew.RuledAngle Ruled(double degrees, double confidence) => new(degrees, confidence);

        Assert.Equal(1, PageSkew.Merge(1, Ruled(3, 0.17)));      // not confident
        Assert.Equal(3.5, PageSkew.Merge(1, Ruled(3.5, 0.18)));  // within 2.5°
        Assert.Equal(4, PageSkew.Merge(0.8, Ruled(4, 0.2)));     // level text, tilted rules
        Assert.Equal(0.9, PageSkew.Merge(0.9, Ruled(4, 0.39)));  // steeper, but not confident enough
        Assert.Equal(4, PageSkew.Merge(0.9, Ruled(4, 0.4)));
        Assert.Equal(1, PageSkew.Merge(1, Ruled(46, 0.9)));      // past the fine limit

        Assert.Equal(44.7, PageSkew.KeepInFormat(44.7, Ruled(0, 0)));
        Assert.Equal(0, PageSkew.KeepInFormat(44.8, Ruled(0, 0)));
        Assert.Equal(2, PageSkew.KeepInFormat(60, Ruled(2, 0.5)));
        Assert.Equal(10, PageSkew.KeepInFormat(100, Ruled(0, 0)));
    }

    [Fact]
    public void SplitRoundsHalvesToEvenAndCombineWrapsNegatives()
    {
        Assert.Equal((0, 45.0), PageRotation.Split(45));
        Assert.Equal((2, -45.0), PageRotation.Split(135));
        Assert.Equal((3, -10.0), PageRotation.Split(-100));
        Assert.Equal((0, 10.0), PageRotation.Split(370));
        Assert.Equal(-88.5, PageRotation.Combine(3, 1.5));
        Assert.Equal(-90, PageRotation.Combine(-1, 0));
        Assert.Equal(180, PageRotation.Combine(2, 0));
    }

    [Fact]
    public void CropsStayInsideTheImageAndViewPointsMapBack()
    {
        Assert.Equal((10, 5, 30, 25), PageGeometry.Normalize(50, 5, 10, 30, 40, 40));
        Assert.Equal((39, 0, 1, 1), PageGeometry.Normalize(45, 0, 60, 0, 40, 40));
        Assert.Equal((20, 0), PageGeometry.Move(10, 10, 20, 20, 30, -50, 40, 40));
        Assert.Equal((0, 0), PageGeometry.Move(0, 0, 50, 50, 5, 5, 40, 40));

        // A one-pixel crop's turned view, mapped back from its centre, lands on the pixel's centre.
        foreach (var turns in new[] { -1, 0, 1, 2, 3 })
        {
            var view = PageGeometry.RotatedBounds(7, 11, 1, 1, 40, 30, turns);
            var source = PageGeometry.SourceFromRotated(view.X + 0.5, view.Y + 0.5, 40, 30, turns);
            Assert.Equal((7.5, 11.5), source);
        }
    }

    [Fact]
    public void RotateForReadingGrowsKeepsThePictureAndFillsCornersWhite()
    {
        const int width = 40, height = 20;
        var pixels = new byte[width * height * 4];
        Array.Fill(pixels, (byte)128);
        // A red 3 × 3 mark around (30, 5).
        for (var y = 4; y <= 6; y++)
            for (var x = 29; x <= 31; x++)
                new byte[] { 0, 0, 255, 255 }.CopyTo(pixels, (y * width + x) * 4);

        var turned = BgraImage.RotateForReading(pixels, width, height, 30);

        Assert.Equal(PageSkew.Bounds(width, height, 30), (turned.Width, turned.Height));
        var (markX, markY) = PageSkew.Map(30, 5, width, height, 30);
        var mark = ((int)Math.Round(markY) * turned.Width + (int)Math.Round(markX)) * 4;
        Assert.Equal([0, 0, 255, 255], turned.Pixels[mark..(mark + 4)]);
        Assert.Equal([255, 255, 255, 255], turned.Pixels[..4]);
        var middle = (turned.Height / 2 * turned.Width + turned.Width / 2) * 4;
        Assert.Equal([128, 128, 128, 128], turned.Pixels[middle..(middle + 4)]);
        Assert.Same(pixels, BgraImage.RotateForReading(pixels, width, height, 0.04).Pixels);
    }
}

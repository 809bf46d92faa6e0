/*
 * Checks pure helpers on fixed values and on sample images in data beside the test assembly:
 * snapping a resolution to an axis, expanding a range into a list, reading dpi from image headers
 * and building output file names.
 */
using FenbeTia.Scanning;

namespace FenbeTia.Tests;

public class ScanModelTests
{
    static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    [Fact]
    public void SnapClampsThenTakesTheNearestListedValueOrGridStep()
    {
        var listed = new ResolutionAxis { Minimum = 100, Maximum = 1200, Values = [100, 150, 300, 600, 1200] };
        Assert.Equal(100, listed.Snap(50));
        Assert.Equal(1200, listed.Snap(5000));
        Assert.Equal(300, listed.Snap(400));

        var grid = new ResolutionAxis { Minimum = 75, Maximum = 1200, Step = 50 };
        Assert.Equal(75, grid.Snap(99));
        // The grid runs 75, 125, 175 and so on; 100 sits halfway between 75 and 125 and goes to
        // 125, while 99 is nearer to 75.
        Assert.Equal(125, grid.Snap(100));
        // 1200 is off the grid: the last step under it is kept.
        Assert.Equal(1175, grid.Snap(1200));
    }

    [Fact]
    public void ExpandListsSmallGridsAndJumpsThroughLargeOnes()
    {
        // A maximum below the minimum or a zero step gives null; up to 64 values are listed in
        // full, while 65 collapse to the two ends.
        Assert.Null(ResolutionMath.Expand(100, 99, 1));
        Assert.Null(ResolutionMath.Expand(100, 200, 0));
        Assert.Equal([100], ResolutionMath.Expand(100, 100, 1)!);
        Assert.Equal(64, ResolutionMath.Expand(1, 64, 1)!.Count);
        Assert.Equal([1, 65], ResolutionMath.Expand(1, 65, 1)!);
        Assert.Equal([50, 100, 150, 200, 300, 400, 600, 1200, 2400, 4800], ResolutionMath.Expand(50, 4800, 10)!);
    }

    [Fact]
    public void HeaderDpiReadsJpegPngAndBmpAndNothingElse()
    {
        Assert.Equal(300, ImageHeaderDpi.TryRead(Data("color-300dpi.jpg")));
        Assert.Equal(300, ImageHeaderDpi.TryRead(Data("dpi300.png")));
        Assert.Equal(200, ImageHeaderDpi.TryRead(Data("dpi200.bmp")));
        Assert.Null(ImageHeaderDpi.TryRead(Data("gray-nodpi.jpg")));
        Assert.Null(ImageHeaderDpi.TryRead(Data("absent.png")));
        var text = Path.GetTempFileName();
        File.WriteAllText(text, "BM, mais pas une image");
        // A text file that starts with the BMP signature "BM", like an absent file, yields null
        // rather than an exception.
        Assert.Null(ImageHeaderDpi.TryRead(text));
    }

    [Fact]
    public void FileNamesNeverRepeat()
    {
        var names = Enumerable.Range(0, 2000).Select(index => ScanFileNames.Build(index % 2 == 0, ".jpg")).ToList();
        Assert.Equal(names.Count, names.Distinct().Count());
        Assert.StartsWith("apercu-", names[0]);
        Assert.StartsWith("scan-", names[1]);
    }
}

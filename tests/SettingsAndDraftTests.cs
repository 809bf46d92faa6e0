/*
 * Round-trips the settings and the draft through their files. The first test sets values only
 * through property setters and reads them back with new instances; it then shows that a broken
 * file yields defaults and is replaced by the next assignment. The second saves three pages and
 * expects back only the one whose image exists, with every field intact.
 */
using FenbeTia.Services;

namespace FenbeTia.Tests;

// AppPaths lives under XDG_DATA_HOME, which the README's test command points at a fresh folder.
public class SettingsAndDraftTests
{
    [Fact]
    public void SettingsKeepEveryChoiceAndSurviveABrokenFile()
    {
        var first = new SettingsService
        {
            LastDeviceId = "wia-1",
            LastFormatId = "application/pdf",
            LastDpiX = 300,
            LastDpiY = 600,
            LastColorMode = 2,
        };

        var again = new SettingsService();
        Assert.Equal(("wia-1", "application/pdf", 300, 600, 2),
            (again.LastDeviceId, again.LastFormatId, again.LastDpiX, again.LastDpiY, again.LastColorMode));

        File.WriteAllText(AppPaths.SettingsFile, "{ cassé");
        var broken = new SettingsService();
        Assert.Null(broken.LastDeviceId);
        broken.LastDpiX = 150;
        Assert.Equal(150, new SettingsService().LastDpiX);
    }

    [Fact]
    public void DraftLoadsWhatWasSavedWithoutPagesWhoseImageIsGone()
    {
        AppPaths.EnsureDirectories();
        File.WriteAllBytes(Path.Combine(AppPaths.Document, "kept.jpg"), [0xFF, 0xD8]);
        var kept = new DraftPage
        {
            File = "kept.jpg", DpiX = 300, DpiY = 300, CropX = 10, CropY = 20, CropWidth = 100, CropHeight = 200,
            QuarterTurns = 3, PixelWidth = 2480, PixelHeight = 3508, FrameX = 0.1, FrameY = 0.2, FrameWidth = 0.5,
            FrameHeight = 0.6, Zoom = 1.5, FrameTurns = 1, SkewDegrees = -1.25, AnchorX = 0.4, AnchorY = null,
            ImageOffsetX = 0.05, ImageOffsetY = -0.1,
        };

        // "gone.jpg" is never written and " " is a blank name, so neither of these pages comes
        // back.
        DraftStore.Save([kept, new DraftPage { File = "gone.jpg" }, new DraftPage { File = " " }]);

        // With strict set, every property is compared, including the null AnchorY.
        Assert.Equivalent(new[] { kept }, DraftStore.Load(), strict: true);
    }
}

/*
 * Converts crop rectangles between image pixel space and a view turned by whole quarter turns,
 * keeping crops inside the image. RotatedPoint maps source to view, SourceFromRotated reverses it,
 * and RotatedBounds uses RotatedPoint to place a crop in the view.
 */
namespace FenbeTia.Scanning;

public static class PageGeometry
{
    public static (int X, int Y, int Width, int Height) Normalize(int x1, int y1, int x2, int y2,
        int imageWidth, int imageHeight)
    {
        // Corners may arrive in either order. The far edge is kept at least one pixel past the
        // near one, so size is never below 1. Example: (50,20)-(10,80) in a 40x100 image gives
        // (10,20,30,60). Math.Clamp throws when its minimum exceeds its maximum, so a zero image
        // size fails.
        var x = Math.Clamp(Math.Min(x1, x2), 0, Math.Max(0, imageWidth - 1));
        var y = Math.Clamp(Math.Min(y1, y2), 0, Math.Max(0, imageHeight - 1));
        var right = Math.Clamp(Math.Max(x1, x2), x + 1, imageWidth);
        var bottom = Math.Clamp(Math.Max(y1, y2), y + 1, imageHeight);

        return (x, y, right - x, bottom - y);
    }

    public static (int X, int Y) Move(int cropX, int cropY, int cropWidth, int cropHeight,
        int dx, int dy, int imageWidth, int imageHeight)
    {
        // A crop larger than the image is pinned at 0 rather than going negative.
        var x = Math.Clamp(cropX + dx, 0, Math.Max(0, imageWidth - cropWidth));
        var y = Math.Clamp(cropY + dy, 0, Math.Max(0, imageHeight - cropHeight));

        return (x, y);
    }

    public static (double X, double Y) SourceFromRotated(double viewX, double viewY,
        int imageWidth, int imageHeight, int quarterTurns)
    {
        // Masking with 3 folds negative and large counts into 0-3, so -1 becomes 3.
        switch (quarterTurns & 3)
        {
            case 1:
                return (viewY, imageHeight - viewX);
            case 2:
                return (imageWidth - viewX, imageHeight - viewY);
            case 3:
                return (imageWidth - viewY, viewX);
            default:
                return (viewX, viewY);
        }
    }

    public static (double X, double Y, double Width, double Height) RotatedBounds(
        int cropX, int cropY, int cropWidth, int cropHeight, int imageWidth, int imageHeight, int quarterTurns)
    {
        // The extremes of the four mapped corners give the box, and odd turns swap width and
        // height. Example: crop (10,20,30,40) in a 100x200 image turned once gives (160,10,20,30).
        var corners = new[]
        {
            RotatedPoint(cropX, cropY, imageWidth, imageHeight, quarterTurns),
            RotatedPoint(cropX + cropWidth, cropY, imageWidth, imageHeight, quarterTurns),
            RotatedPoint(cropX, cropY + cropHeight, imageWidth, imageHeight, quarterTurns),
            RotatedPoint(cropX + cropWidth, cropY + cropHeight, imageWidth, imageHeight, quarterTurns)
        };
        var left = corners.Min(point => point.X);
        var top = corners.Min(point => point.Y);
        var right = corners.Max(point => point.X);
        var bottom = corners.Max(point => point.Y);

        return (left, top, right - left, bottom - top);
    }

    private static (double X, double Y) RotatedPoint(double sourceX, double sourceY,
        int imageWidth, int imageHeight, int quarterTurns)
    {
        switch (quarterTurns & 3)
        {
            case 1:
                return (imageHeight - sourceY, sourceX);
            case 2:
                return (imageWidth - sourceX, imageHeight - sourceY);
            case 3:
                return (sourceY, imageWidth - sourceX);
            default:
                return (sourceX, sourceY);
        }
    }
}

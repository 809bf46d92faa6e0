/*
 * Normalizes angles to (-180, 180] and splits them into quarter turns plus residual skew, which
 * Combine rejoins.
 */
namespace FenbeTia.Scanning;

public static class PageRotation
{
    public static double Wrap(double degrees)
    {
        double wrapped = degrees % 360;
        if (wrapped > 180)
        {
            wrapped -= 360;
        }
        if (wrapped <= -180)
        {
            wrapped += 360;
        }
        return wrapped;
    }

    public static (int QuarterTurns, double SkewDegrees) Split(double degrees)
    {
        var wrapped = Wrap(degrees);
        // Math.Round sends halves to even, so skew stays within ±45. 100 degrees gives one turn
        // and 10 skew, and -90 gives -1, stored as 3.
        var quarters = (int)Math.Round(wrapped / 90.0);
        var skew = wrapped - quarters * 90.0;
        var normalized = quarters % 4;
        if (normalized < 0)
        {
            normalized += 4;
        }

        return (normalized, skew);
    }

    public static double Combine(int quarterTurns, double skewDegrees)
    {
        return Wrap((quarterTurns & 3) * 90.0 + skewDegrees);
    }
}

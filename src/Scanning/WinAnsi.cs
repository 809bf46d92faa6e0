using System.Text;

namespace FenbeTia.Scanning;

/// <summary>Texte d'une chaîne PDF littérale en WinAnsiEncoding (Windows-1252).</summary>
public static class WinAnsi
{
    /// <summary>Characters outside Windows-1252 become '?', never a look-alike.</summary>
    private static readonly Encoding Windows1252 = CodePagesEncodingProvider.Instance.GetEncoding(
        1252, new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback)!;

    /// <summary>
    /// Escapes the backslash and parentheses, keeps printable ASCII, and writes every other
    /// Windows-1252 code as a three-digit octal escape: é becomes \351.
    /// </summary>
    public static string Escape(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var code in Windows1252.GetBytes(text))
        {
            if (code is (byte)'\\' or (byte)'(' or (byte)')')
                builder.Append('\\').Append((char)code);
            else if (code is >= 0x20 and < 0x7F)
                builder.Append((char)code);
            else
                builder.Append('\\').Append(Convert.ToString(code, 8).PadLeft(3, '0'));
        }
        return builder.ToString();
    }
}

using System.Globalization;
using System.Text;

namespace TeklaMcpServer.Dxf;

/// <summary>
/// Turns the raw text AutoCAD stores in a DXF — MTEXT and TEXT strings — into the
/// characters a person sees. Two separate reasons the bytes don't match the text:
/// formatting codes (<c>\P</c>, <c>\H2.5x;</c>, <c>{\f...}</c>) and code points the
/// R12 group codes can't hold (<c>\U+00A4</c>).
/// </summary>
internal static class DxfText
{
    /// <summary>
    /// Plain keeps MTEXT markup such as \P as it is; only Unicode escapes and %% control codes are
    /// turned into characters. Null or empty input gives an empty string.
    /// </summary>
    public static string Plain(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        // Escapes are expanded first so the %% pass sees final characters; a %% written as \U+0025
        // pairs would therefore also count as a control code.
        return ControlCodes(UnicodeEscapes(raw));
    }

    /// <summary>
    /// <see cref="Plain"/> plus MTEXT's formatting markup: a line-feed for <c>\P</c>/<c>\N</c>
    /// (where <see cref="Plain"/> leaves the bytes alone), a stacked pair as its two halves
    /// joined by a slash, and braces and the other codes removed.
    /// </summary>
    public static string PlainMText(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        string utf16 = UnicodeEscapes(raw);

        var output = new StringBuilder(utf16.Length);
        for (int i = 0; i < utf16.Length; i++)
        {
            char c = utf16[i];
            if (c is '{' or '}') continue;    // group braces; an escaped \{ or \} is handled with its backslash below
            // A backslash as the very last character has no code after it and is kept as written.
            if (c != '\\' || i + 1 >= utf16.Length) { output.Append(c); continue; }

            char code = utf16[i + 1];
            switch (code)
            {
                case 'P' or 'N':      // paragraph / newline — the only way a label breaks a line
                    output.Append('\n');
                    i++;
                    break;
                case '~':             // non-breaking space
                    output.Append(' ');
                    i++;
                    break;
                case '\\' or '{' or '}':
                    output.Append(code);
                    i++;
                    break;
                case 'K' or 'L' or 'O' or 'k' or 'l' or 'o':   // strike-through, over- and underline toggles
                    i++;
                    break;
                case 'S':             // \Supper^lower; — a stacked pair
                    // The stacked pair runs to the next ';'. With no ';' the rest of the string is
                    // the pair, so "\S1^2" becomes "1/2".
                    int stackEnd = utf16.IndexOf(';', i + 2);
                    if (stackEnd < 0) stackEnd = utf16.Length;
                    output.Append(utf16.Substring(i + 2, stackEnd - i - 2).Replace('^', '/').Replace('#', '/').Trim());
                    i = stackEnd;                       // the loop still steps past the ';'
                    break;
                case 'A' or 'C' or 'F' or 'H' or 'Q' or 'T' or 'W' or
                     'c' or 'f' or 'h' or 'p' or 'q' or 't' or 'w':
                    // Codes with a value and a ';' closing it:
                    // \A1;  \C1;  \Farial|b0|i0;  \H2.5x;  \pxi0;  \Q15;  \T0.8;  \W0.9;
                    // Their value is a number or a font name, never words a person keeps — so stop
                    // at the ';'. Printing that value is how a height or a font leaks into the text.
                    int valueEnd = utf16.IndexOf(';', i + 2);
                    // With no closing ';' the rest of the string is dropped as the value, so a
                    // broken "\H2.5x" ends the text there.
                    i = valueEnd < 0 ? utf16.Length : valueEnd;   // the loop still steps past the ';'
                    break;
                default:
                    output.Append(c);   // a backslash no known code follows — keep it rather than guess
                    break;
            }
        }
        // Control codes run after the markup pass, so an escaped \\ followed by %%d still becomes
        // a degree sign. Surrounding spaces left by removed codes are trimmed.
        return ControlCodes(output.ToString()).Trim();
    }

    /// <summary>
    /// Replaces each <c>\U+XXXX</c> with the character it names.
    /// </summary>
    public static string UnicodeEscapes(string text)
    {
        // Most text has no escape at all.
        if (text.IndexOf(UnicodeEscapeMarker, System.StringComparison.OrdinalIgnoreCase) < 0) return text;

        var output = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            // Exactly four hex digits follow "\U+"; "\U+00A4" is seven characters, so the escape
            // needs i + 7 <= length. A shorter or non-hex tail is copied unchanged.
            if (text[i] == '\\' && i + 7 <= text.Length
                && (text[i + 1] == 'U' || text[i + 1] == 'u') && text[i + 2] == '+'
                && int.TryParse(text.Substring(i + 3, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out int codePoint))
            {
                // Four hex digits reach at most 0xFFFF, so the value always fits one UTF-16 char.
                output.Append((char)codePoint);
                i += 6;     // and the for step adds the 7th
            }
            else
            {
                output.Append(text[i]);
            }
        }
        return output.ToString();
    }

    /// <summary>
    /// The two percent signs that open a control code. Most labels have none.
    /// </summary>
    private const string PercentPercent = "%%";

    /// <summary>
    /// The <c>\U</c>-<c>+</c> prefix of a Unicode escape.
    /// </summary>
    private const string UnicodeEscapeMarker = @"\U+";

    private static string ControlCodes(string text)
    {
        // Skip the whole pass for the common label without control codes.
        if (text.IndexOf(PercentPercent, System.StringComparison.Ordinal) < 0) return text;

        var output = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            // Needs a third character after "%%"; a trailing "%%" is copied as two literal percent
            // signs.
            if (text[i] != '%' || i + 2 >= text.Length || text[i + 1] != '%')
            {
                output.Append(text[i]);
                continue;
            }

            // Case does not matter: "%%D" and "%%d" both give a degree sign.
            char kind = char.ToLowerInvariant(text[i + 2]);
            switch (kind)
            {
                // Each of these consumes "%%" and one letter: the loop step covers the first
                // percent sign, i += 2 the other two characters.
                case 'c': output.Append('Ø'); i += 2; break;
                case 'd': output.Append('°'); i += 2; break;
                case 'p': output.Append('±'); i += 2; break;
                case '%': output.Append('%'); i += 2; break;          // %%% stands for a literal %

                // Strike-through, overline and underline toggles: they change how the text is
                // drawn and stand for no character of their own.
                case 'k' or 'o' or 'u':
                    i += 2;
                    break;

                default:
                    // %%nnn names a character by its three-digit code; anything else is literal text.
                    if (IsAsciiDigit(kind) && i + 4 < text.Length
                        && IsAsciiDigit(text[i + 3]) && IsAsciiDigit(text[i + 4])
                        && int.TryParse(text.Substring(i + 2, 3), NumberStyles.None,
                                        CultureInfo.InvariantCulture, out int code))
                    {
                        output.Append((char)code);
                        i += 4;
                    }
                    else
                    {
                        // Only the first '%' is copied here; the next pass of the loop looks at
                        // the second one afresh.
                        output.Append(text[i]);               // a lone percent sign, or a word
                    }
                    break;
            }
        }
        return output.ToString();
    }

    // char.IsAsciiDigit is not available on .NET Framework.
    private static bool IsAsciiDigit(char c) => c >= '0' && c <= '9';
}

namespace Launcher.Core;

/// <summary>
/// Split a command tail into individual arguments.
///
/// Rules:
///   - quotes group, and are stripped from the result
///   - a doubled quote inside a quoted region is a literal quote  ("" -> ")
///   - a backslash-quote is a literal quote                        (\" -> ")
///   - whitespace outside a region ends the current argument
///   - an argument that was quoted is kept even if empty           ("" -> one empty arg)
///
/// That last one is easy to lose: <c>Wow.exe ""</c> must stay two elements, so that
/// arguments read by position keep their places.
/// </summary>
public static class CommandLine
{
    public static IReadOnlyList<string> Split(string? text)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return list;

        var buffer = new System.Text.StringBuilder();
        var inQuotation = false;
        var argRecorded = false;

        var len = text.Length;
        for (int i = 0; i < len; i++)
        {
            var c = text[i];

            // This is checked before the quote case, so \" never opens or closes a quoted region.
            // Any other backslash is kept as is, so C:\dir\x stays unchanged.
            if ((c == '\\') && (i + 1 < len) && (text[i + 1] == '"'))
            {
                buffer.Append('"');
                argRecorded = true;
                i++;
                continue;
            }

            if (c == '"')
            {
                // This applies only inside a region. Outside one, "" opens and at once closes a
                // region, which still yields an empty argument: a "" b gives three arguments, the
                // middle one empty.
                if (inQuotation && (i + 1 < len) && (text[i + 1] == '"'))
                {
                    buffer.Append('"');
                    i++;
                }
                else
                {
                    // Quotes can sit mid-argument and only group: ab"c d"e gives the single
                    // argument abc de.
                    inQuotation = !inQuotation;
                }
                argRecorded = true;
                continue;
            }

            // An unclosed quote runs to the end of the text, so x "a b gives x plus one argument a
            // b that keeps its space.
            if (char.IsWhiteSpace(c) && !inQuotation)
            {
                if (argRecorded) list.Add(buffer.ToString());
                buffer.Clear();
                argRecorded = false;
                continue;
            }

            buffer.Append(c);
            argRecorded = true;
        }

        if (argRecorded) list.Add(buffer.ToString());
        return list;
    }
}

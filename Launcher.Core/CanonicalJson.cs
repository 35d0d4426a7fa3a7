using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Launcher.Core;

/// <summary>
/// Input that cannot be put into canonical form: invalid JSON, a floating-point number, an
/// integer outside the safe range, a duplicate key, nesting that is too deep, or a string
/// that is not valid UTF-16.
/// </summary>
public sealed class CanonicalJsonException : FormatException
{
    public CanonicalJsonException(string message, Exception? inner = null)
        : base(message, inner) { }
}

/// <summary>
/// Canonical form of I-JSON (RFC 7493) for the manifest signature.
/// <para>
/// Rules:
/// <list type="bullet">
/// <item>objects sort by key in ordinal (UTF-16 code unit) order; a duplicate key is
/// rejected</item>
/// <item>no insignificant whitespace, strings re-escaped minimally: <c>"</c> <c>\</c>, the
/// five named control escapes, and <c>\u00XX</c> for every other C0 control</item>
/// <item>there is exactly one printable form per value, so byte equality is a faithful
/// manifest-equality test</item>
/// </list>
/// </para>
/// <para>
/// Numbers are integers only: a token with a fraction or exponent (<c>5.0</c>, <c>1e3</c>)
/// is rejected, and so is an integer outside ±(2^53 - 1).
/// </para>
/// <para>
/// Strings and keys that are not valid UTF-16 are rejected, and the output is strict UTF-8.
/// </para>
/// </summary>
public static class CanonicalJson
{
    public const long MaxSafeInteger = 9_007_199_254_740_991;   // 2^53 - 1

    /// <summary>Deepest nesting accepted.</summary>
    public const int MaxDepth = 64;

    /// <summary>
    /// In JSON number syntax only these characters introduce a fraction or exponent.
    /// </summary>
    static readonly char[] FloatChars = { '.', 'e', 'E' };

    /// <summary>Parse and canonicalise. Throws <see cref="CanonicalJsonException"/>.</summary>
    public static byte[] Canonicalize(string json)
    {
        try
        {
            // The parser gets one level more than MaxDepth; the depth check in Write, which counts
            // the root as depth 0, decides what is too deep.
            using var doc = JsonDocument.Parse(json,
                new JsonDocumentOptions { MaxDepth = MaxDepth + 1 });
            return Canonicalize(doc.RootElement);
        }
        catch (JsonException e)
        {
            throw new CanonicalJsonException("not valid JSON: " + e.Message, e);
        }
    }

    /// <summary>
    /// Canonicalise. <paramref name="omitTopLevelMember"/> drops one top-level member — the
    /// rule for the manifest's own signature field.
    /// </summary>
    public static byte[] Canonicalize(JsonElement root, string? omitTopLevelMember = null)
    {
        var sb = new StringBuilder();
        Write(root, sb, 0, omitTopLevelMember);
        try
        {
            // The encoding is the last gate: a lone surrogate fails the whole call instead of
            // becoming U+FFFD bytes.
            return StrictUtf8.GetBytes(sb.ToString());
        }
        catch (EncoderFallbackException e)
        {
            throw new CanonicalJsonException("a string holds a lone surrogate", e);
        }
    }

    static void Write(JsonElement e, StringBuilder sb, int depth, string? omit)
    {
        if (depth > MaxDepth)
            throw new CanonicalJsonException($"nested deeper than {MaxDepth}");

        switch (e.ValueKind)
        {
            case JsonValueKind.Null:  sb.Append("null");  return;
            case JsonValueKind.True:  sb.Append("true");  return;
            case JsonValueKind.False: sb.Append("false"); return;

            case JsonValueKind.Number:
                // Safe integers are written from the value, not copied from the token.
                string raw = e.GetRawText();
                // The test is on the token text, so 5.0 and 1e3 are rejected even though they name
                // integers.
                if (raw.IndexOfAny(FloatChars) >= 0)
                    throw new CanonicalJsonException($"floating-point numbers are not allowed: {raw}");
                // The range is symmetric: 9007199254740992 fails, as does anything beyond the long
                // range, where TryGetInt64 returns false.
                if (!e.TryGetInt64(out long n) || n > MaxSafeInteger || n < -MaxSafeInteger)
                    throw new CanonicalJsonException($"integer outside ±(2^53 - 1): {raw}");
                // Writing from the value normalises the token: -0 and 0 both come out as 0.
                sb.Append(n.ToString(CultureInfo.InvariantCulture));
                return;

            case JsonValueKind.String:
                WriteString(GetString(e), sb);
                return;

            case JsonValueKind.Array:
                sb.Append('[');
                bool first = true;
                foreach (JsonElement item in e.EnumerateArray())
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Nested objects get no omit, so only a member of the root object is ever
                    // dropped.
                    Write(item, sb, depth + 1, null);   // the omit is top-level only
                }
                sb.Append(']');
                return;

            case JsonValueKind.Object:
                var props  = new List<(string Key, JsonElement Value)>();
                var seen   = new HashSet<string>(StringComparer.Ordinal);
                foreach (JsonProperty p in e.EnumerateObject())
                {
                    string k = PropertyName(p);
                    // The duplicate check runs before the omit test, so two members with the
                    // omitted name are still rejected.
                    if (!seen.Add(k))
                        throw new CanonicalJsonException($"duplicate object key: {k}");
                    if (omit is not null && k == omit) continue;
                    props.Add((k, p.Value));
                }
                // Ordinal order compares UTF-16 code units, so "B" (0x42) sorts before "a" (0x61).
                props.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));

                sb.Append('{');
                for (int i = 0; i < props.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteString(props[i].Key, sb);
                    sb.Append(':');
                    Write(props[i].Value, sb, depth + 1, null);
                }
                sb.Append('}');
                return;

            default:
                // Reached for Undefined, e.g. a default JsonElement.
                throw new CanonicalJsonException($"not a JSON value: {e.ValueKind}");
        }
    }

    /// <summary>
    /// The element's decoded string; text that is not valid UTF-16 becomes a
    /// <see cref="CanonicalJsonException"/>.
    /// </summary>
    static string GetString(JsonElement e)
    {
        try
        {
            return e.GetString()!;
        }
        catch (InvalidOperationException ex)
        {
            throw new CanonicalJsonException("a string holds invalid UTF-16", ex);
        }
    }

    static string PropertyName(JsonProperty p)
    {
        try
        {
            return p.Name;
        }
        catch (InvalidOperationException ex)
        {
            throw new CanonicalJsonException("a key holds invalid UTF-16", ex);
        }
    }

    static void WriteString(string s, StringBuilder sb)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                // Only these characters and C0 controls are escaped; '/', DEL and non-ASCII are
                // written as themselves.
                case '"':    sb.Append("\\\"");  break;
                case '\\':   sb.Append("\\\\");  break;
                case '\b':   sb.Append("\\b");   break;     // \u0008
                case '\t':   sb.Append("\\t");   break;     // \u0009
                case '\n':   sb.Append("\\n");   break;     // \u000A
                case '\f':   sb.Append("\\f");   break;     // \u000C
                case '\r':   sb.Append("\\r");   break;     // \u000D
                default:
                    if (c < 0x20)
                        sb.Append("\\u")
                          .Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>
    /// Strict UTF-8 out: <b>throws</b> on an unpaired surrogate instead of substituting U+FFFD.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);
}

/*
 * Converts between JSON text and System.Text.Json nodes following Python's json conventions.
 * TryInt and TryNumber tell whole numbers from floats by how a number was written. Write walks a
 * node tree, with Items laying out objects and arrays, Text escaping strings and Float spelling
 * out doubles. WriteFile indents its output, while Dumps writes a single line.
 */
namespace Alrovio.Core.MoveFormat;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>JSON as the tool's Python scripts read and write it (<c>json.dump</c>, <c>json.dumps</c>):
/// whole numbers are ints, other numbers floats, text is ASCII with <c>\uXXXX</c> escapes.</summary>
public static class PyJson
{
    /// <summary>A whole number, as Python reads an int (not a float, not a bool).</summary>
    public static bool TryInt(JsonNode? n, out long v)
    {
        v = 0;
        // 3 and −7 pass; 3.0, 1e3, true and a quoted "3" fail, as does any whole number outside
        // the range of long, because the parse fails.
        return n is JsonValue j && j.GetValueKind() == JsonValueKind.Number && !IsFloat(j)
            && long.TryParse(j.ToJsonString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v);
    }

    /// <summary>Any number.</summary>
    public static bool TryNumber(JsonNode? n, out double v)
    {
        v = 0;
        return n is JsonValue j && j.GetValueKind() == JsonValueKind.Number
            && double.TryParse(j.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    /// <summary>
    /// A parse error surfaces as a JsonException, which MovePack.Load turns into a FormatError.
    /// </summary>
    public static JsonNode? Load(string path) => JsonNode.Parse(File.ReadAllText(path));

    /// <summary>As <c>json.dump(node, f, indent=indent)</c>: no newline at the end.</summary>
    public static void WriteFile(string path, JsonNode node, int indent)
    {
        var s = new StringBuilder();
        Write(s, node, indent, 0);
        File.WriteAllText(path, s.ToString());
    }

    /// <summary>As <c>json.dumps(node)</c>, on one line.</summary>
    public static string Dumps(JsonNode? n)
    {
        var s = new StringBuilder();
        Write(s, n, null, 0);
        return s.ToString();
    }

    /// <summary>
    /// A null node, and any value kind not listed (such as Undefined), both write as null. Whole
    /// numbers keep their raw text exactly.
    /// </summary>
    static void Write(StringBuilder s, JsonNode? n, int? indent, int depth)
    {
        switch (n)
        {
            case null: s.Append("null"); break;
            case JsonObject o: Items(s, '{', '}', o.Select(kv => ((string?)kv.Key, kv.Value)), indent, depth); break;
            case JsonArray a: Items(s, '[', ']', a.Select(x => ((string?)null, x)), indent, depth); break;
            case JsonValue v:
                switch (v.GetValueKind())
                {
                    case JsonValueKind.String: Text(s, v.GetValue<string>()); break;
                    case JsonValueKind.True: s.Append("true"); break;
                    case JsonValueKind.False: s.Append("false"); break;
                    case JsonValueKind.Number:
                        var raw = v.ToJsonString();
                        s.Append(IsFloat(v) ? Float(double.Parse(raw, CultureInfo.InvariantCulture)) : raw);
                        break;
                    default: s.Append("null"); break;
                }
                break;
        }
    }

    static void Items(StringBuilder s, char open, char close, IEnumerable<(string? Key, JsonNode? Value)> items,
        int? indent, int depth)
    {
        s.Append(open);
        var first = true;
        foreach (var (key, value) in items)
        {
            // Items are separated by ", " on one line and by a bare "," before the newline when
            // indented; every key is followed by ": ".
            s.Append(first ? "" : indent is null ? ", " : ",");
            // Each item goes on its own line, indented indent × (depth+1) spaces, so indent 2 at
            // depth 1 gives 4 spaces.
            if (indent is { } i) s.Append('\n').Append(' ', i * (depth + 1));
            if (key is not null) { Text(s, key); s.Append(": "); }
            Write(s, value, indent, depth + 1);
            first = false;
        }
        // An empty object or list stays as "{}" or "[]" with no newline inside.
        if (!first && indent is { } j) s.Append('\n').Append(' ', j * depth);
        s.Append(close);
    }

    static void Text(StringBuilder s, string t)
    {
        s.Append('"');
        foreach (var c in t)
            s.Append(c switch
            {
                '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", '\b' => "\\b", '\f' => "\\f",
                < ' ' or > '~' => $"\\u{(int)c:x4}",
                _ => c.ToString(),
            });
        s.Append('"');
    }

    /// <summary>A float: a C# double, or a number written with a point or an exponent.</summary>
    static bool IsFloat(JsonValue v) => v.TryGetValue(out JsonElement e)
        ? e.GetRawText().IndexOfAny(['.', 'e', 'E']) >= 0
        : v.TryGetValue(out double _) || v.TryGetValue(out float _) || v.TryGetValue(out decimal _);

    /// <summary>Python's repr of a float: the shortest digits, fixed from 1e-4 to below 1e16.</summary>
    static string Float(double d)
    {
        if (double.IsNaN(d)) return "NaN";
        if (double.IsInfinity(d)) return d > 0 ? "Infinity" : "-Infinity";
        // Negative zero keeps its sign and prints as −0.0.
        var sign = d < 0 || d == 0 && double.IsNegative(d) ? "-" : "";
        if (d == 0) return sign + "0.0";
        // .NET's shortest form ("1.5E+20", "123.25", "0.001"): its digits, and the power of ten of the first.
        var t = Math.Abs(d).ToString("R", CultureInfo.InvariantCulture);
        var exp = 0;
        if (t.IndexOf('E') is var ei and >= 0) (exp, t) = (int.Parse(t[(ei + 1)..], CultureInfo.InvariantCulture), t[..ei]);
        var point = t.IndexOf('.') is var pi and >= 0 ? pi : t.Length;
        var digits = t.Replace(".", "");
        // e is the power of ten of the first nonzero digit. For "0.001": point 1, exp 0 and 3
        // leading zeros give e = 1+0−3−1 = −3. For "1.5E+20": point 1 and exp 20 give e = 20.
        var e = point + exp - (digits.Length - digits.TrimStart('0').Length) - 1;
        digits = digits.Trim('0');
        // Below 1e-4 or from 1e16 up, the exponent form is used with at least two exponent digits,
        // such as 1.5e+20 or 1e-05.
        if (e < -4 || e >= 16)
            return $"{sign}{digits[0]}{(digits.Length > 1 ? "." + digits[1..] : "")}e{(e < 0 ? "-" : "+")}{Math.Abs(e):00}";
        if (e < 0) return $"{sign}0.{new string('0', -e - 1)}{digits}";
        // The fixed form always has a point. For 100, the digits are "1" and e is 2, so it is
        // padded to "100.0"; 123.25 is split after e+1 = 3 digits.
        return digits.Length <= e + 1
            ? $"{sign}{digits}{new string('0', e + 1 - digits.Length)}.0"
            : $"{sign}{digits[..(e + 1)]}.{digits[(e + 1)..]}";
    }
}

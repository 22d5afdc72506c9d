/*
 * Turns raw cell strings from captured result sets into display text for the history grid and the
 * detail viewer. Display and IsLink use the same clipping rules, so a cell is shown as a link when
 * its grid text is shortened or had line breaks flattened. ForViewer formats the full value by
 * column kind: XML is re-indented through the XML reader and writer, JSON by a small bracket
 * scanner, and hex binary as a 16-byte-per-line dump. Every formatter falls back to the raw string
 * when it fails. The two WPF converters wrap Display and IsLink for a column of a fixed kind.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;

namespace ResultsHistory
{
    internal static class CellFormat
    {
        /// <summary>
        /// Display flattens tabs as well as line breaks, while IsLink and OneLine only check for
        /// line breaks.
        /// </summary>
        private static readonly char[] LineChars = new[] { '\r', '\n', '\t' };
        private static readonly char[] BreakChars = new[] { '\r', '\n' };

        public static string Display(ColumnKind kind, string v)
        {
            if (v == null) return "";
            if (kind == ColumnKind.Binary && IsHex(v))
            {
                // The 130 characters are "0x" plus 128 hex digits, which is 64 bytes; for example,
                // a 1,002-character value shows those 130 characters and then "(500 bytes)".
                const int keep = 130;
                if (v.Length > keep) return v.Substring(0, keep) + $"…  ({ByteCount(v):N0} bytes)";
                return v; // already under the cap
            }
            var clip = v.Length > Limits.DisplayChars;
            var s = clip ? v.Substring(0, Limits.DisplayChars) : v;
            // "\r\n" is replaced first, so a Windows line break becomes one space instead of two.
            if (s.IndexOfAny(LineChars) >= 0) s = s.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            return clip ? s + "…" : s;
        }

        public static bool IsLink(ColumnKind kind, string v)
        {
            if (v == null || v.Length == 0) return false;
            // Every non-empty XML or JSON cell is a link except the literal text "NULL".
            if (kind == ColumnKind.Xml || kind == ColumnKind.Json) return v != "NULL";
            // This uses the same 130-character limit as Display, so a binary cell is a link
            // exactly when its grid text is cut.
            if (kind == ColumnKind.Binary && IsHex(v)) return v.Length > 130;
            return v.Length > Limits.DisplayChars || v.IndexOfAny(BreakChars) >= 0;
        }

        public static string OneLine(string v)
        {
            if (v == null) return "";
            return v.IndexOfAny(BreakChars) < 0 ? v : v.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>
        /// Only the "0x" prefix is checked; the digits are checked later, when HexDump parses them.
        /// </summary>
        public static bool IsHex(string v) => v.Length >= 2 && v[0] == '0' && (v[1] == 'x' || v[1] == 'X');

        /// <summary>
        /// A trailing odd digit is ignored, and the Max turns a string shorter than two characters
        /// into zero bytes instead of a negative count; for example, "0xABC" counts as 1 byte.
        /// </summary>
        public static long ByteCount(string hex) => Math.Max(0, (hex.Length - 2) / 2);

        /// Formats a cell value for the detail viewer: XML and JSON indented, a hex binary value as an offset/hex/ASCII dump. Falls back to the raw value.
        public static string ForViewer(ColumnKind kind, string v)
        {
            if (v == null) return "";
            try
            {
                switch (kind)
                {
                    case ColumnKind.Xml: return IndentXml(v);
                    case ColumnKind.Json: return IndentJson(v) ?? v;
                    case ColumnKind.Binary: return IsHex(v) ? HexDump(v) : v;
                }
            }
            catch (Exception ex) { Log.Info("viewer formatting skipped (" + ex.GetType().Name + "); showing the raw value"); }
            return v;
        }

        /// DTDs are prohibited and no resolver is set, so no entity is ever loaded.
        private static string IndentXml(string xml)
        {
            // Fragment mode accepts several top-level elements or bare text, and incoming
            // whitespace is dropped so that the writer's indentation is the only layout.
            var settings = new System.Xml.XmlReaderSettings { ConformanceLevel = System.Xml.ConformanceLevel.Fragment, DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true };
            var ws = new System.Xml.XmlWriterSettings { ConformanceLevel = System.Xml.ConformanceLevel.Fragment, Indent = true, IndentChars = "  ", OmitXmlDeclaration = true, NewLineChars = "\r\n" };
            var sb = new System.Text.StringBuilder(xml.Length + xml.Length / 4);
            using (var r = System.Xml.XmlReader.Create(new System.IO.StringReader(xml), settings))
            using (var w = System.Xml.XmlWriter.Create(sb, ws)) w.WriteNode(r, true);
            return sb.ToString();
        }

        /// <summary>
        /// Re-indents by scanning characters instead of parsing, so it does not check the JSON's
        /// grammar; for example, {"a":[1,2]} becomes an opening brace, then "a": [ indented by two
        /// spaces, 1 and 2 on their own lines indented by four, then ] and } on separate lines.
        /// </summary>
        internal static string IndentJson(string json)
        {
            var t = json.Trim();
            // Only an object or an array is formatted; a scalar returns null, so the caller shows
            // it unchanged.
            if (t.Length == 0 || t[0] != '{' && t[0] != '[') return null;
            var sb = new System.Text.StringBuilder(t.Length + t.Length / 4);
            int depth = 0; bool inStr = false, esc = false;
            for (var i = 0; i < t.Length; i++)
            {
                var ch = t[i];
                // Inside a string every character is copied unchanged, and the escape flag keeps a
                // \" from ending the string.
                if (inStr)
                {
                    sb.Append(ch);
                    if (esc) esc = false;
                    else if (ch == '\\') esc = true;
                    else if (ch == '"') inStr = false;
                    continue;
                }
                switch (ch)
                {
                    case '"': inStr = true; sb.Append(ch); break;
                    case '{': case '[':
                        var j = i + 1; while (j < t.Length && char.IsWhiteSpace(t[j])) j++;
                        // An empty container, with or without whitespace inside, is written as {}
                        // or [] and the depth does not change.
                        if (j < t.Length && (t[j] == '}' || t[j] == ']')) { sb.Append(ch).Append(t[j]); i = j; }
                        else { sb.Append(ch); depth++; NewLine(sb, depth); }
                        break;
                    // More closing than opening brackets returns null.
                    case '}': case ']': depth--; if (depth < 0) return null; NewLine(sb, depth); sb.Append(ch); break;
                    case ',': sb.Append(ch); NewLine(sb, depth); break;
                    case ':': sb.Append(": "); break;
                    // Whitespace outside strings is dropped, because all spacing comes from
                    // NewLine and the ": " separator.
                    default: if (!char.IsWhiteSpace(ch)) sb.Append(ch); break;
                }
            }
            return depth == 0 && !inStr ? sb.ToString() : null; // unbalanced input, the raw value is shown instead
        }

        private static void NewLine(System.Text.StringBuilder sb, int depth) { sb.Append("\r\n").Append(' ', depth * 2); }

        /// <summary>
        /// Each line holds an 8-digit hex offset, up to 16 bytes as hex with an extra space after
        /// the eighth byte, and the printable ASCII for those bytes with '.' for any byte outside
        /// 32 to 126.
        /// </summary>
        internal static string HexDump(string hex)
        {
            var n = ByteCount(hex);
            // The size is an estimate of about five characters per byte, capped so that the int
            // cast cannot overflow for very large values.
            var sb = new System.Text.StringBuilder((int)Math.Min(n * 5, int.MaxValue / 2));
            var ascii = new System.Text.StringBuilder(16);
            for (long i = 0; i < n; i++)
            {
                if (i % 16 == 0) { if (i > 0) { sb.Append("  ").Append(ascii).Append("\r\n"); ascii.Clear(); } sb.Append(i.ToString("X8", System.Globalization.CultureInfo.InvariantCulture)).Append("  "); }
                // The bytes start after the "0x" prefix, two hex digits for each byte.
                var b = int.Parse(hex.Substring(2 + (int)i * 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                sb.Append(b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)).Append(i % 16 == 7 ? "  " : " ");
                ascii.Append(b >= 32 && b < 127 ? (char)b : '.');
            }
            if (n > 0)
            {
                // The last line is padded so its ASCII column lines up with full lines, whose hex
                // area is 16 × 3 + 1 = 49 characters; for example, 20 bytes leave 4 bytes on the
                // last line, so len is 12 and 37 spaces are added.
                var col = (int)((n - 1) % 16) + 1;
                var len = col * 3 + (col >= 8 ? 1 : 0);
                sb.Append(' ', 49 - len).Append("  ").Append(ascii);
            }
            return sb.ToString();
        }
    }

    /// A cell's one-line display text, clipped.
    internal sealed class CellDisplayConverter : IValueConverter
    {
        private readonly ColumnKind _kind;
        public CellDisplayConverter(ColumnKind kind) { _kind = kind; }
        /// <summary>
        /// If formatting throws, the bound value is returned unchanged instead of breaking the
        /// binding.
        /// </summary>
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) { try { return CellFormat.Display(_kind, value as string); } catch { return value; } }
        /// <summary>
        /// This converter is one-way, and edits are never written back to the source.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
    }

    /// Whether a cell is shown as a link.
    internal sealed class CellLinkConverter : IValueConverter
    {
        /// <summary>
        /// Both results are boxed once and reused, so Convert does not box a new bool on each call.
        /// </summary>
        private static readonly object True = true;
        private static readonly object False = false;
        private readonly ColumnKind _kind;
        public CellLinkConverter(ColumnKind kind) { _kind = kind; }
        /// <summary>
        /// A formatting error shows the cell as plain text rather than as a link.
        /// </summary>
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) { try { return CellFormat.IsLink(_kind, value as string) ? True : False; } catch { return False; } }
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
    }
}

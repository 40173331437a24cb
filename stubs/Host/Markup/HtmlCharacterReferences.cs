// Stand-in for the Ixrovik host's markup library (Ixrovik.Markup): only what the module calls.
using System;
using System.Collections.Generic;
using System.Text;

namespace Ixrovik.Markup
{
    /// <summary>A piece of an attribute value as written: literal text or one character reference.</summary>
    public sealed class HtmlValuePart
    {
        internal HtmlValuePart(string raw, string text, bool isReference)
            => (Raw, Text, IsReference) = (raw, text, isReference);

        /// <summary>The piece exactly as written.</summary>
        public string Raw { get; }
        /// <summary>The piece decoded (for literal text, the same as <see cref="Raw"/>).</summary>
        public string Text { get; }
        public bool IsReference { get; }
    }

    public static class HtmlCharacterReferences
    {
        /// <summary>
        ///     Re-encodes a value for a double-quoted attribute: literal text with '&amp;', '"',
        ///     '&lt;' and '&gt;' escaped, character references kept as written (a missing ';'
        ///     added, which decodes alike).
        /// </summary>
        public static string EncodeAttributeValue(IReadOnlyList<HtmlValuePart> parts)
        {
            var builder = new StringBuilder();
            foreach (var part in parts ?? Array.Empty<HtmlValuePart>())
            {
                if (part.IsReference)
                {
                    builder.Append(part.Raw);
                    if (!part.Raw.EndsWith(";", StringComparison.Ordinal)) builder.Append(';');
                    continue;
                }

                foreach (var c in part.Raw)
                    builder.Append(c == '&' ? "&amp;" : c == '"' ? "&quot;" : c == '<' ? "&lt;" : c == '>' ? "&gt;" : c.ToString());
            }
            return builder.ToString();
        }

        /// Splits an attribute value as written into literal text and character references.
        internal static IReadOnlyList<HtmlValuePart> Parse(string raw)
        {
            var parts = new List<HtmlValuePart>();
            var literal = new StringBuilder();
            for (var i = 0; i < raw.Length;)
            {
                string? text = null;
                var length = raw[i] == '&' ? ReadReference(raw, i, out text) : 0;
                if (length == 0)
                {
                    literal.Append(raw[i++]);
                    continue;
                }

                Flush(parts, literal);
                parts.Add(new HtmlValuePart(raw.Substring(i, length), text!, true));
                i += length;
            }
            Flush(parts, literal);
            return parts;
        }

        private static void Flush(List<HtmlValuePart> parts, StringBuilder literal)
        {
            if (literal.Length > 0) parts.Add(new HtmlValuePart(literal.ToString(), literal.ToString(), false));
            literal.Clear();
        }

        /// The length of the character reference at <paramref name="i"/> (0 where there is
        /// none) as a browser reads it in an attribute value. Numeric references need no ';';
        /// a named one without ';' is read only for the legacy names and not before '='. A
        /// name with ';' this table does not know is kept as a reference decoded as written.
        private static int ReadReference(string s, int i, out string? text)
        {
            text = null;
            var p = i + 1;
            if (p < s.Length && s[p] == '#')
            {
                var hex = ++p < s.Length && (s[p] == 'x' || s[p] == 'X');
                if (hex) p++;
                var start = p;
                long code = 0;
                for (; p < s.Length && (hex ? Uri.IsHexDigit(s[p]) : s[p] >= '0' && s[p] <= '9'); p++)
                    code = Math.Min(code * (hex ? 16 : 10) + (s[p] <= '9' ? s[p] - '0' : (s[p] | 0x20) - 'a' + 10), 0x110000);
                if (p == start) return 0;
                if (p < s.Length && s[p] == ';') p++;
                if (code == 0 || code > 0x10FFFF || code >= 0xD800 && code <= 0xDFFF) code = 0xFFFD;
                text = char.ConvertFromUtf32((int)code);
                return p - i;
            }

            var end = p;
            while (end < s.Length && (s[end] >= 'a' && s[end] <= 'z' || s[end] >= 'A' && s[end] <= 'Z' || s[end] >= '0' && s[end] <= '9')) end++;
            if (end == p) return 0;
            var name = s.Substring(p, end - p);

            if (end < s.Length && s[end] == ';')
            {
                text = Named.TryGetValue(name, out var known) ? known : s.Substring(i, end + 1 - i);
                return end + 1 - i;
            }

            if (Array.IndexOf(Legacy, name) < 0 || end < s.Length && s[end] == '=') return 0;
            text = Named[name];
            return end - i;
        }

        private static readonly string[] Legacy = { "amp", "AMP", "lt", "LT", "gt", "GT", "quot", "QUOT", "nbsp", "copy", "reg" };

        private static readonly Dictionary<string, string> Named = Table(
            "amp", "&", "AMP", "&", "lt", "<", "LT", "<", "gt", ">", "GT", ">", "quot", "\"", "QUOT", "\"", "apos", "'",
            "nbsp", "\u00A0", "Tab", "\t", "NewLine", "\n", "colon", ":", "semi", ";", "sol", "/", "bsol", "\\",
            "lpar", "(", "rpar", ")", "period", ".", "comma", ",", "excl", "!", "quest", "?", "num", "#", "percnt", "%",
            "plus", "+", "equals", "=", "commat", "@", "lowbar", "_", "grave", "`", "lsqb", "[", "rsqb", "]",
            "lcub", "{", "rcub", "}", "verbar", "|", "ast", "*", "dollar", "$", "Hat", "^",
            "copy", "\u00A9", "reg", "\u00AE", "trade", "\u2122", "hellip", "\u2026", "mdash", "\u2014", "ndash", "\u2013",
            "lsquo", "\u2018", "rsquo", "\u2019", "sbquo", "\u201A", "ldquo", "\u201C", "rdquo", "\u201D", "bdquo", "\u201E",
            "laquo", "\u00AB", "raquo", "\u00BB", "bull", "\u2022", "middot", "\u00B7", "euro", "\u20AC", "shy", "\u00AD",
            "deg", "\u00B0", "times", "\u00D7", "szlig", "\u00DF", "auml", "\u00E4", "ouml", "\u00F6", "uuml", "\u00FC",
            "Auml", "\u00C4", "Ouml", "\u00D6", "Uuml", "\u00DC", "eacute", "\u00E9", "egrave", "\u00E8", "agrave", "\u00E0");

        private static Dictionary<string, string> Table(params string[] pairs)
        {
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var i = 0; i < pairs.Length; i += 2) table[pairs[i]] = pairs[i + 1];
            return table;
        }
    }
}

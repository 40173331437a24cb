// Stand-in for the Ixrovik host's markup library (Ixrovik.Markup): only what the module calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Markup
{
    public enum HtmlTokenKind { Text, Comment, CData, RawText, OpenTag, CloseTag }

    public sealed class HtmlAttribute
    {
        internal HtmlAttribute(string name, IReadOnlyList<HtmlValuePart> parts)
            => (Name, Parts, Value) = (name, parts, string.Concat(parts.Select(part => part.Text)));

        /// <summary>The name, lower-cased.</summary>
        public string Name { get; }
        /// <summary>The value with its character references resolved.</summary>
        public string Value { get; }
        /// <summary>The value as written: literal text and character references.</summary>
        public IReadOnlyList<HtmlValuePart> Parts { get; }
    }

    public sealed class HtmlToken
    {
        internal HtmlToken(HtmlTokenKind kind, string raw, int end, string name = "",
            IReadOnlyList<HtmlAttribute>? attributes = null, bool selfClosing = false, bool foreign = false)
            => (Kind, Raw, End, Name, Attributes, SelfClosing, Foreign) =
                (kind, raw, end, name, attributes ?? Array.Empty<HtmlAttribute>(), selfClosing, foreign);

        public HtmlTokenKind Kind { get; }
        /// <summary>The token's exact source text.</summary>
        public string Raw { get; }
        /// <summary>The lower-cased name of a tag's element, or of the element a RawText token is the content of.</summary>
        public string Name { get; }
        public bool SelfClosing { get; }
        /// <summary>Whether the tag is in (or opens) an &lt;svg&gt; or &lt;math&gt; subtree.</summary>
        public bool Foreign { get; }
        /// <summary>A tag's attributes in source order, repeats included; empty for other tokens.</summary>
        public IReadOnlyList<HtmlAttribute> Attributes { get; }
        /// <summary>The index in the input just after the token.</summary>
        public int End { get; }
    }

    /// <summary>
    ///     Splits an HTML fragment into tokens in document order. It stops at the first '&lt;'
    ///     it cannot read (an unterminated tag, comment or CDATA section), so the last token's
    ///     <see cref="HtmlToken.End"/> is then short of the input's length. A raw-text element's
    ///     content is one RawText token, emitted only when non-empty.
    /// </summary>
    public static class HtmlTokenizer
    {
        private static readonly HashSet<string> Void = new HashSet<string>(StringComparer.Ordinal) { "area", "base",
            "basefont", "bgsound", "br", "col", "embed", "frame", "hr", "img", "input", "keygen", "link", "meta", "param",
            "source", "track", "wbr" };

        private static readonly HashSet<string> RawText = new HashSet<string>(StringComparer.Ordinal) { "script", "style",
            "textarea", "title", "xmp", "iframe", "noembed", "noframes", "noscript", "plaintext" };

        public static bool IsVoidElement(string name) => name is not null && Void.Contains(name);
        public static bool IsRawTextElement(string name) => name is not null && RawText.Contains(name);

        public static IReadOnlyList<HtmlToken> Tokenize(string html)
        {
            var tokens = new List<HtmlToken>();
            html ??= string.Empty;
            var foreign = new List<string>(); // open elements of the current svg/math subtree
            var i = 0;

            while (i < html.Length)
            {
                var lt = NextMarkup(html, i);
                if (lt > i) tokens.Add(new HtmlToken(HtmlTokenKind.Text, html.Substring(i, lt - i), lt));
                if (lt == html.Length) break;

                var token = ReadMarkup(html, lt, foreign.Count > 0);
                if (token is null) break;
                tokens.Add(token);
                i = token.End;

                if (token.Kind == HtmlTokenKind.OpenTag)
                {
                    if (token.Foreign && !token.SelfClosing) foreign.Add(token.Name);
                    if (token.Foreign || !IsRawTextElement(token.Name)) continue;

                    var close = token.Name == "plaintext" ? html.Length : RawTextEnd(html, i, token.Name);
                    if (close > i) tokens.Add(new HtmlToken(HtmlTokenKind.RawText, html.Substring(i, close - i), close, token.Name));
                    i = close;
                }
                else if (token.Kind == HtmlTokenKind.CloseTag)
                {
                    var open = foreign.LastIndexOf(token.Name);
                    if (open >= 0) foreign.RemoveRange(open, foreign.Count - open);
                }
            }

            return tokens;
        }

        /// The next '<' that starts markup (followed by a letter, '/' or '!'), or the input's length.
        private static int NextMarkup(string html, int from)
        {
            for (var lt = html.IndexOf('<', from); lt >= 0 && lt + 1 < html.Length; lt = html.IndexOf('<', lt + 1))
                if (IsLetter(html[lt + 1]) || html[lt + 1] == '/' || html[lt + 1] == '!') return lt;
            return html.Length;
        }

        private static HtmlToken? ReadMarkup(string html, int lt, bool inForeign)
        {
            if (html[lt + 1] == '!')
            {
                if (At(html, lt, "<!--"))
                {
                    // Ends at "-->" or "--!>", or at once for "<!-->" and "<!--->", as in browsers.
                    var start = lt + 4;
                    var plain = html.IndexOf("-->", start, StringComparison.Ordinal);
                    var bang = html.IndexOf("--!>", start, StringComparison.Ordinal);
                    var end = At(html, start, ">") ? start + 1 : At(html, start, "->") ? start + 2
                        : bang >= 0 && (plain < 0 || bang < plain) ? bang + 4 : plain < 0 ? -1 : plain + 3;
                    return end < 0 ? null : new HtmlToken(HtmlTokenKind.Comment, html.Substring(lt, end - lt), end);
                }

                if (At(html, lt, "<![CDATA["))
                {
                    var close = html.IndexOf("]]>", lt + 9, StringComparison.Ordinal);
                    return close < 0 ? null : new HtmlToken(HtmlTokenKind.CData, html.Substring(lt, close + 3 - lt), close + 3);
                }
            }

            // <!doctype>, other <!...> and </ not followed by a letter: a bogus comment up to '>'.
            if (html[lt + 1] == '!' || html[lt + 1] == '/' && (lt + 2 >= html.Length || !IsLetter(html[lt + 2])))
            {
                var gt = html.IndexOf('>', lt + 2);
                return gt < 0 ? null : new HtmlToken(HtmlTokenKind.Comment, html.Substring(lt, gt + 1 - lt), gt + 1);
            }

            var closing = html[lt + 1] == '/';
            var nameStart = lt + (closing ? 2 : 1);
            var p = Skip(html, nameStart, c => !IsSpace(c) && c != '/' && c != '>');
            var name = html.Substring(nameStart, p - nameStart).ToLowerInvariant();
            var attributes = new List<HtmlAttribute>();
            var selfClosing = false;
            while (true)
            {
                var before = p;
                p = Skip(html, p, c => IsSpace(c) || c == '/'); // a '/' not before '>' is ignored
                if (p >= html.Length) return null;
                if (html[p] == '>')
                {
                    selfClosing = p > before && html[p - 1] == '/';
                    p++;
                    break;
                }

                var attributeStart = p; // a leading '=' belongs to the name
                p = Skip(html, p + 1, c => !IsSpace(c) && c != '/' && c != '>' && c != '=');
                var attributeName = html.Substring(attributeStart, p - attributeStart).ToLowerInvariant();
                var q = Skip(html, p, IsSpace);
                if (q >= html.Length || html[q] != '=')
                {
                    attributes.Add(new HtmlAttribute(attributeName, Array.Empty<HtmlValuePart>()));
                    continue;
                }

                var valueStart = p = Skip(html, q + 1, IsSpace);
                if (p >= html.Length) return null;
                string value;
                if (html[p] == '"' || html[p] == '\'')
                {
                    p = html.IndexOf(html[valueStart], valueStart + 1) + 1;
                    if (p == 0) return null;
                    value = html.Substring(valueStart + 1, p - valueStart - 2);
                }
                else value = html.Substring(valueStart, (p = Skip(html, p, c => !IsSpace(c) && c != '>')) - valueStart);
                attributes.Add(new HtmlAttribute(attributeName, HtmlCharacterReferences.Parse(value)));
            }

            var raw = html.Substring(lt, p - lt);
            return closing
                ? new HtmlToken(HtmlTokenKind.CloseTag, raw, p, name, foreign: inForeign)
                : new HtmlToken(HtmlTokenKind.OpenTag, raw, p, name, attributes, selfClosing,
                    inForeign || name == "svg" || name == "math");
        }

        /// Where the raw text starting at <paramref name="from"/> ends: at the first "</name"
        /// followed by whitespace, '/', '>' or the end of the input; else at the end.
        private static int RawTextEnd(string html, int from, string name)
        {
            for (var p = html.IndexOf("</", from, StringComparison.Ordinal); p >= 0;
                 p = html.IndexOf("</", p + 2, StringComparison.Ordinal))
            {
                var after = p + 2 + name.Length;
                if (after <= html.Length &&
                    string.Compare(html, p + 2, name, 0, name.Length, StringComparison.OrdinalIgnoreCase) == 0 &&
                    (after == html.Length || IsSpace(html[after]) || html[after] == '/' || html[after] == '>'))
                    return p;
            }
            return html.Length;
        }

        private static int Skip(string html, int p, Func<char, bool> take)
        {
            while (p < html.Length && take(html[p])) p++;
            return p;
        }

        private static bool At(string html, int index, string text)
            => index + text.Length <= html.Length && string.CompareOrdinal(html, index, text, 0, text.Length) == 0;

        private static bool IsLetter(char c) => c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z';

        private static bool IsSpace(char c) => c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f';
    }
}

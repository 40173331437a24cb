// Stand-in for the Ixrovik host's markup library (Ixrovik.Markup): only what the module calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Markup
{
    public static class ExecutableMarkup
    {
        private static readonly string[] Animations = { "set", "animate", "animatemotion", "animatetransform", "animatecolor" };

        private static readonly string[] MarkupDataTypes =
            { "text/html", "application/xhtml+xml", "text/xml", "application/xml", "image/svg+xml" };

        /// <summary>
        ///     Null when <paramref name="value"/> (a rich-text field's HTML or plain text) holds
        ///     nothing a browser would execute; otherwise a short description of the first
        ///     executable shape found, such as "a &lt;script&gt; element".
        /// </summary>
        /// <remarks>
        ///     Raw-text and CDATA contents are searched as markup too, since whether a browser
        ///     reads them as text depends on where the fragment lands; past a '&lt;' the
        ///     tokenizer cannot read, the search goes on after it.
        /// </remarks>
        public static string? Find(string? value)
        {
            if (string.IsNullOrEmpty(value) || value!.IndexOf('<') < 0) return null;

            for (var offset = 0; offset < value.Length;)
            {
                var rest = offset == 0 ? value : value.Substring(offset);
                var tokens = HtmlTokenizer.Tokenize(rest);
                foreach (var token in tokens)
                {
                    var found = token.Kind switch
                    {
                        HtmlTokenKind.OpenTag => InTag(token),
                        HtmlTokenKind.RawText => Find(token.Raw),
                        HtmlTokenKind.CData => Find(token.Raw.Substring(9, token.Raw.Length - 12)),
                        _ => null
                    };
                    if (found is not null) return found;
                }

                var end = tokens.Count == 0 ? 0 : tokens[tokens.Count - 1].End;
                if (end >= rest.Length || rest.IndexOf('>', end) < 0) break; // nothing after can be a tag
                offset += end + 1;
            }
            return null;
        }

        private static string? InTag(HtmlToken tag)
        {
            var name = tag.Name;
            if (name == "script") return "a <script> element";
            if (name == "object" || name == "embed" || name == "applet") return "an <" + name + "> element";
            if (name == "base") return "a <base> element";
            if (name == "meta" && tag.Attributes.Any(attribute => attribute.Name == "http-equiv" &&
                    string.Equals(attribute.Value.Trim(), "refresh", StringComparison.OrdinalIgnoreCase)))
                return "a <meta http-equiv=refresh> element";

            foreach (var attribute in tag.Attributes)
            {
                var where = "'" + attribute.Name + "' on <" + name + ">";
                if (attribute.Name.Length > 2 && attribute.Name.StartsWith("on", StringComparison.Ordinal))
                    return "the event handler attribute " + where;
                if (attribute.Name == "srcdoc") return "the attribute " + where;

                // SVG animations can set an address through to/from/by/values.
                var urls = MarkupUrls.IsUrlAttribute(attribute.Name) ? new[] { attribute.Value }
                    : Animations.Contains(name) && attribute.Name is "to" or "from" or "by" or "values"
                        ? attribute.Value.Split(';') : null;
                foreach (var url in urls ?? Array.Empty<string>())
                {
                    var scheme = Executable(url, name);
                    if (scheme is not null) return "a " + scheme + " address in " + where;
                }
            }
            return null;
        }

        /// The executable scheme (or data: type) of a decoded address, or null.
        private static string? Executable(string url, string element)
        {
            var scheme = MarkupUrls.SchemeOf(url, out var colon);
            if (scheme is "javascript" or "vbscript" or "livescript") return scheme + ":";
            if (scheme != "data") return null;

            var type = new string(url.Substring(colon + 1).Where(c => c > ' ')
                .TakeWhile(c => c != ',' && c != ';').ToArray()).ToLowerInvariant();
            var markup = Array.IndexOf(MarkupDataTypes, type) >= 0 && !(type == "image/svg+xml" && element == "img");
            return markup ? "data:" + type : null;
        }
    }
}

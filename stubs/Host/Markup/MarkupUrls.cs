// Stand-in for the Ixrovik host's markup library (Ixrovik.Markup): only what the module calls.
using System;
using System.Collections.Generic;
using System.Text;

namespace Ixrovik.Markup
{
    public static class MarkupUrls
    {
        private static readonly HashSet<string> UrlAttributes = new HashSet<string>(StringComparer.Ordinal) { "href",
            "src", "srcset", "action", "formaction", "xlink:href", "poster", "cite", "background", "data", "ping",
            "longdesc", "codebase", "classid", "archive", "manifest", "usemap", "lowsrc", "dynsrc", "icon", "xml:base" };

        /// <summary>Whether the (lower-cased) attribute holds an address.</summary>
        public static bool IsUrlAttribute(string name) => name is not null && UrlAttributes.Contains(name);

        /// <summary>
        ///     Whether a character reference appears before (or as) the ':' that ends the
        ///     value's scheme, so that the scheme can only be read by decoding references,
        ///     as in <c>jav&amp;#x61;script:</c> or <c>&amp;#106;avascript:</c>.
        /// </summary>
        public static bool HasOpaqueReferenceBeforeScheme(IReadOnlyList<HtmlValuePart> parts)
        {
            if (parts is null) return false;
            var decoded = new StringBuilder();
            var firstReference = -1;
            foreach (var part in parts)
            {
                if (part.IsReference && firstReference < 0) firstReference = decoded.Length;
                decoded.Append(part.Text);
            }

            if (firstReference < 0) return false;
            SchemeOf(decoded.ToString(), out var colon);
            return colon >= firstReference;
        }

        /// The lower-cased scheme of a decoded address, or null where it has none, with the
        /// index of the ':' ending it (-1 where none): leading spaces and C0 controls are
        /// skipped and tabs and newlines ignored throughout, as browsers do.
        internal static string? SchemeOf(string url, out int colon)
        {
            colon = -1;
            var scheme = new StringBuilder();
            var i = 0;
            while (i < url.Length && url[i] <= ' ') i++;
            for (; i < url.Length; i++)
            {
                var c = url[i];
                if (c == '\t' || c == '\n' || c == '\r') continue;
                if (c == ':')
                {
                    if (scheme.Length == 0) return null;
                    colon = i;
                    return scheme.ToString();
                }

                var letter = c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z';
                if (!letter && (scheme.Length == 0 || !(c >= '0' && c <= '9' || c == '+' || c == '-' || c == '.')))
                    return null;
                scheme.Append(char.ToLowerInvariant(c));
            }
            return null;
        }
    }
}

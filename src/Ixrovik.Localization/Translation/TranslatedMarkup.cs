using Ixrovik.Markup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixrovik.Localization.Translation;

/// <summary>
///     Brings a translated markup fragment back into the vocabulary the source was written
///     in.
/// </summary>
/// <remarks>
///     <para>
///         The reconciliation happens on the translated markup, never on the source: what
///         comes back from a translator is judged afresh against the token stream of the
///         source:
///     </para>
///     <list type="bullet">
///         <item><description>
///             an element the source never used is dropped, or renamed to a browser
///             equivalent the source does use; the text around it is kept;
///         </description></item>
///         <item><description>
///             an attribute the source never carried on the element is dropped, and a
///             value-bound attribute is kept only with a value the source gave it;
///         </description></item>
///         <item><description>
///             a comment or a CDATA section keeps its place exactly or is dropped;
///         </description></item>
///         <item><description>
///             a kept raw-text element left open is closed, so the field never swallows
///             whatever follows it in the page around it.
///         </description></item>
///     </list>
///     <para>
///         The one error that is never corrected is an address carrying a character
///         reference before its scheme: what a browser would do with it depends on how
///         much of it survived, which nothing downstream can say, so it is refused.
///     </para>
/// </remarks>
internal static class TranslatedMarkup
{
    /// Each round after the first renormalises what the previous one produced; a value
    /// that still differs after the last round is refused.
    private const int MaxRounds = 4;

    /// <summary>
    ///     Reconciles <paramref name="translated"/> with <paramref name="source"/>'s
    ///     markup, repeating until the result no longer changes.
    /// </summary>
    public static string Reconcile(string translated, string source, out IReadOnlyList<string> removed)
    {
        var removals = new List<string>();
        removed = removals;
        // Null, empty, or tag-free values come back unchanged, and the removed list stays empty.
        if (string.IsNullOrEmpty(translated) || translated.IndexOf('<') < 0) return translated;

        // A null source counts as empty. It then uses no elements, so every tag in the translation
        // is dropped.
        var vocabulary = Vocabulary.Of(HtmlTokenizer.Tokenize(source ?? string.Empty));
        var current = translated;

        // Each round re-reads the previous round's output, because a rename or a dropped tag can
        // change how the rest tokenizes. The first output equal to its input is returned, and a
        // fourth round that still changes the value is refused. Removals collect across all
        // rounds.
        for (var round = 0; round < MaxRounds; ++round)
        {
            var next = ReconcileOnce(current, vocabulary, removals);
            if (string.Equals(next, current, StringComparison.Ordinal)) return next;
            current = next;
        }

        throw new InvalidOperationException("its markup does not settle when the source's markup is applied");
    }

    private static string ReconcileOnce(
        string translated, Vocabulary vocabulary, List<string> changes)
    {
        var tokens = HtmlTokenizer.Tokenize(translated);
        var output = new StringBuilder(translated.Length);

        /// The element each kept element's closing tag is owed under: normally its own
        /// name, renamed only where the source has it as something else.
        var ownClosing = new List<KeyValuePair<string, string>>();

        /// The raw-text element just opened, and whether it was kept: its content is
        /// passed on only if it was.
        KeyValuePair<string, bool>? reading = null;

        /// A kept raw-text element still open, with the name its closing tag is owed
        /// under.
        KeyValuePair<string, string>? owedClosing = null;

        foreach (var token in tokens)
        {
            // The reading state lasts exactly one token, so raw text counts as kept only when it
            // directly follows a kept raw-text opening tag.
            var previousReading = reading;
            reading = null;

            switch (token.Kind)
            {
                case HtmlTokenKind.Text:
                    // Escaping a stray '<' in text stops it from opening a tag when the result is
                    // read again, whether by the next round or by a browser.
                    output.Append(token.Raw.Replace("<", "&lt;"));
                    break;

                case HtmlTokenKind.Comment:
                    if (vocabulary.CarriesExactly(token.Raw)) output.Append(token.Raw);
                    else AddOnce(changes, "a comment");
                    break;

                case HtmlTokenKind.CData:
                    if (vocabulary.CarriesExactly(token.Raw)) output.Append(token.Raw);
                    else AddOnce(changes, "a CDATA section");
                    break;

                case HtmlTokenKind.RawText:
                    // The pattern also matches a null state, so raw text not directly after a kept
                    // opening tag is dropped.
                    if (previousReading is not { Value: true })
                    {
                        /// The content of an element that was refused goes with it.
                        AddOnce(changes, "the content of <" + token.Name + ">");
                        break;
                    }

                    /// Kept content may hold a '<' only where the source's same element
                    /// held exactly this content.
                    if (token.Raw.IndexOf('<') >= 0 && !vocabulary.CarriesRawText(token.Name, token.Raw))
                        throw new InvalidOperationException("the content of its <" + token.Name +
                            "> holds a '<' the source's does not");

                    output.Append(token.Raw);
                    break;

                case HtmlTokenKind.OpenTag:
                    string? kept;

                    // Animation tags are compared by their whole raw text, so every attribute and
                    // its spelling must match a source tag byte for byte.
                    if (AnimationElements.Contains(token.Name))
                    {
                        kept = vocabulary.CarriesExactly(token.Raw) ? token.Name : null;
                        if (kept is not null) output.Append(token.Raw);
                        else AddOnce(changes, "<" + token.Name + ">");
                    }
                    else
                    {
                        var emitted = Keep(token, vocabulary, changes);
                        kept = emitted?.Name;
                        output.Append(emitted?.Value ?? string.Empty);
                    }

                    // Void and self-closing elements never get a closing tag, so they are not put
                    // on the stack.
                    if (!token.SelfClosing && !HtmlTokenizer.IsVoidElement(token.Name))
                        ownClosing.Add(new(token.Name, kept));

                    if (!token.Foreign && HtmlTokenizer.IsRawTextElement(token.Name))
                    {
                        reading = new KeyValuePair<string, bool>(token.Name, kept is not null);

                        /// A kept <plaintext> runs to the end of the document and would
                        /// swallow the rest of the page, so the translation is refused.
                        if (kept == "plaintext")
                            throw new InvalidOperationException("its <plaintext> would swallow the rest of the page");

                        if (kept is not null)
                            owedClosing = new(token.Name, kept);
                    }
                    break;

                case HtmlTokenKind.CloseTag:
                    // The raw-text element counts as closed when a closing tag with its original
                    // name arrives, even if it was kept under another name.
                    if (owedClosing is not null &&
                        string.Equals(owedClosing.Value.Key, token.Name, StringComparison.Ordinal))
                        owedClosing = null;

                    // The closing tag matches the innermost element still open under the same
                    // original name.
                    var match = ownClosing.FindLastIndex(element =>
                        string.Equals(element.Key, token.Name, StringComparison.Ordinal));

                    if (match < 0)
                    {
                        /// A closing tag nothing here opened is kept only for an element
                        /// the source uses.
                        if (vocabulary.Uses(token.Name)) output.Append("</").Append(token.Name).Append('>');
                        else AddOnce(changes, "</" + token.Name + ">");
                    }
                    else
                    {
                        var stillOpen = ownClosing[match].Value;
                        // Elements opened after the matched one are dropped from the stack without
                        // closing tags of their own.
                        ownClosing.RemoveRange(match, ownClosing.Count - match);

                        /// An element that was edited away loses its close too; one that
                        /// was kept is closed under the name it was kept as.
                        if (stillOpen is not null) output.Append("</").Append(stillOpen).Append('>');
                    }
                    break;
            }
        }

        /// Text and tags after the last token are not there: the tokenizer stops at the
        /// first '<' it cannot read, and a browser drops what it cannot read too.
        if ((tokens.Count == 0 ? 0 : tokens[tokens.Count - 1].End) < translated.Length)
            AddOnce(changes, "markup a browser drops at the end");

        /// A kept raw-text element left open is closed under the name it was kept as.
        if (owedClosing is not null) output.Append("</").Append(owedClosing.Value.Value).Append('>');

        return output.ToString();
    }

    private static void AddOnce(List<string> changes, string change)
    {
        // The list keeps the order in which changes were first seen.
        if (!changes.Contains(change)) changes.Add(change);
    }

    /// <summary>
    ///     The element as the translation may keep it: the same element, or a browser
    ///     equivalent the source uses, with only the attributes the source carried on it
    ///     and value-bound attributes only under a value one of the source's uses of the
    ///     element gave them. A null result is the element edited away.
    /// </summary>
    private static KeptTag? Keep(HtmlToken token, Vocabulary vocabulary, List<string> changes)
    {
        var name = token.Name;

        if (!vocabulary.Uses(name))
        {
            // A spelling is taken only if the source uses it. For "strike" in a source that has
            // <del> but not <s>, the result is <del>.
            var synonym = Synonyms.TryGetValue(name, out var spellings)
                ? spellings.FirstOrDefault(vocabulary.Uses)
                : null;

            if (synonym is null)
            {
                AddOnce(changes, "<" + name + ">");
                return null;
            }

            AddOnce(changes, "<" + name + "> as <" + synonym + ">");
            name = synonym;
        }

        /// Only the first instance of a repeated attribute is kept, as a browser keeps
        /// only the first; an attribute the source never carried on the element is
        /// dropped.
        var kept = new HashSet<string>(StringComparer.Ordinal);
        var attributes = new List<HtmlAttribute>();
        foreach (var attribute in token.Attributes)
        {
            // A name counts as seen even when its first instance is dropped later, so a repeat
            // never takes the dropped one's place.
            if (!kept.Add(attribute.Name))
            {
                AddOnce(changes, "a repeated '" + attribute.Name + "' on <" + token.Name + ">");
                continue;
            }

            // Attributes are checked against the element's kept name, which is the synonym where
            // one was taken.
            if (!vocabulary.Carries(name, attribute.Name))
            {
                AddOnce(changes, "the attribute '" + attribute.Name + "' on <" + token.Name + ">");
                continue;
            }

            attributes.Add(attribute);
        }

        /// Among the source's uses of the element, the one whose value-bound attributes
        /// agree with most of this element's values wins; agreements are never summed
        /// across different uses.
        var signature = vocabulary.BestSignature(
            name, attributes.Where(attribute => IsValueBound(attribute.Name)));
        var opening = new List<HtmlAttribute>();

        foreach (var attribute in attributes)
        {
            if (IsValueBound(attribute.Name))
            {
                /// An attribute whose value selects behaviour is kept only under the
                /// value the source gave it: a translated URL in 'href' still navigates,
                /// and a rewritten handler retains none of what it was for.
                if (signature is null || !signature.TryGetValue(attribute.Name, out var sourceValue)
                    || !string.Equals(sourceValue, attribute.Value, StringComparison.Ordinal))
                {
                    AddOnce(changes, "the value of '" + attribute.Name + "' on <" + token.Name + ">");
                    continue;
                }
            }

            /// An address whose scheme is preceded by a character reference cannot be
            /// read at all: what a browser makes of it depends on how much of the value
            /// survived, which nothing downstream can say.
            if (MarkupUrls.IsUrlAttribute(attribute.Name) &&
                MarkupUrls.HasOpaqueReferenceBeforeScheme(attribute.Parts))
                throw new InvalidOperationException("the address in '" + attribute.Name +
                    "' on <" + token.Name + "> holds a character reference before its scheme that cannot be read");

            opening.Add(attribute);
        }

        /// An element that had attributes and lost them all is kept bare only where the
        /// source uses it bare.
        if (opening.Count == 0 && token.Attributes.Count > 0 && !vocabulary.UsesBare(name))
        {
            AddOnce(changes, "<" + token.Name + "> left without its attributes");
            return null;
        }

        var builder = new StringBuilder("<").Append(name);
        foreach (var attribute in opening)
            builder.Append(' ').Append(attribute.Name).Append("=\"")
                .Append(HtmlCharacterReferences.EncodeAttributeValue(attribute.Parts)).Append('"');
        builder.Append(token.SelfClosing ? " />" : ">");

        return new KeptTag { Name = name, Value = builder.ToString() };
    }

    private sealed class KeptTag
    {
        public string Name = string.Empty;
        public string Value = string.Empty;
    }

    /// <summary>
    ///     Whether an attribute is one whose <em>value</em> matters rather than only its
    ///     presence — a URL, an inline event handler — and so is kept only under the
    ///     value the source gave it.
    /// </summary>
    private static bool IsValueBound(string attribute)
    {
        // Any attribute name beginning with "on" is treated as value-bound.
        return MarkupUrls.IsUrlAttribute(attribute) || attribute.StartsWith("data-ixrovik-", StringComparison.Ordinal) ||
            attribute.StartsWith("on", StringComparison.Ordinal);
    }
    /// <summary>
    ///     SVG animation elements: one is kept only where the source has exactly the same
    ///     tag, since their attributes change what another element shows or does.
    /// </summary>
    private static readonly HashSet<string> AnimationElements = new(StringComparer.Ordinal)
    {
        "set", "animate", "animatemotion", "animatetransform", "animatecolor"
    };

    /// <summary>
    ///     Elements a browser renders alike, tried in order where a translator used one
    ///     the source does not: the first the source uses takes its place.
    /// </summary>
    private static readonly Dictionary<string, string[]> Synonyms = new(StringComparer.Ordinal)
    {
        ["b"] = new[] { "strong" },
        ["strong"] = new[] { "b" },
        ["i"] = new[] { "em" },
        ["em"] = new[] { "i" },
        ["strike"] = new[] { "s", "del" },
        ["del"] = new[] { "s", "strike" },
        ["s"] = new[] { "del", "strike" },
        ["ins"] = new[] { "u" },
        ["u"] = new[] { "ins" }
    };

    /// <summary>
    ///     What the source's markup uses: which elements, with which attributes, with
    ///     which values of value-bound attributes per use, which of those elements bare,
    ///     and which comments, CDATA sections, animation tags and raw-text contents
    ///     exactly. Case-sensitive and exact.
    /// </summary>
    private sealed class Vocabulary
    {
        public static Vocabulary Of(IEnumerable<HtmlToken> tokens)
        {
            var vocabulary = new Vocabulary();
            foreach (var token in tokens)
            {
                switch (token.Kind)
                {
                    case HtmlTokenKind.Comment:
                    case HtmlTokenKind.CData:
                        vocabulary._exact.Add(token.Raw);
                        break;

                    case HtmlTokenKind.RawText:
                        if (!vocabulary._rawText.TryGetValue(token.Name, out var keptText))
                            vocabulary._rawText[token.Name] = keptText = new HashSet<string>(StringComparer.Ordinal);
                        keptText.Add(token.Raw);
                        break;

                    case HtmlTokenKind.OpenTag:
                        if (AnimationElements.Contains(token.Name)) vocabulary._exact.Add(token.Raw);

                        if (!vocabulary._attributes.TryGetValue(token.Name, out var names))
                            vocabulary._attributes[token.Name] = names =
                                new HashSet<string>(StringComparer.Ordinal);

                        var signature = new Dictionary<string, string>(StringComparer.Ordinal);
                        foreach (var attribute in token.Attributes)
                        {
                            names.Add(attribute.Name);
                            // Only the first instance of a repeated attribute supplies a value,
                            // matching what Keep keeps.
                            if (IsValueBound(attribute.Name) && !signature.ContainsKey(attribute.Name))
                                signature[attribute.Name] = attribute.Value;
                        }

                        // Uses with no value-bound attributes add no signature, so they cannot
                        // approve a value.
                        if (signature.Count > 0)
                        {
                            if (!vocabulary._signatures.TryGetValue(token.Name, out var signatures))
                                vocabulary._signatures[token.Name] =
                                    signatures = new List<Dictionary<string, string>>();
                            signatures.Add(signature);
                        }

                        // A use counts as bare only when the tag had no attributes at all.
                        if (token.Attributes.Count == 0) vocabulary._bare.Add(token.Name);
                        break;
                }
            }

            return vocabulary;
        }

        private readonly Dictionary<string, HashSet<string>> _attributes
            = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        private readonly HashSet<string> _bare = new(StringComparer.Ordinal);

        /// Every value-bound attribute together with the value it had, one entry per use
        /// of an element in the source.
        private readonly Dictionary<string, List<Dictionary<string, string>>> _signatures
            = new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.Ordinal);

        private readonly HashSet<string> _exact = new(StringComparer.Ordinal);

        private readonly Dictionary<string, HashSet<string>> _rawText
            = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        public bool Uses(string element)
        {
            // Every opening tag in the source registers its element here, even without attributes.
            // An element seen only in closing tags is not used.
            return _attributes.ContainsKey(element);
        }

        public bool UsesBare(string element)
        {
            return _bare.Contains(element);
        }

        public bool Carries(string element, string attribute)
        {
            return _attributes.TryGetValue(element, out var names) && names.Contains(attribute);
        }

        public bool CarriesExactly(string raw)
        {
            return _exact.Contains(raw);
        }

        public bool CarriesRawText(string element, string content)
        {
            return _rawText.TryGetValue(element, out var contents) && contents.Contains(content);
        }

        /// <summary>
        ///     The recorded signature of <paramref name="element"/> that carries the most of
        ///     <paramref name="bound"/>'s values, or <c>null</c> where none of its uses
        ///     carried any of them — those attributes, being value-bound, are then removed.
        /// </summary>
        public Dictionary<string, string>? BestSignature(string element, IEnumerable<HtmlAttribute> bound)
        {
            var wanted = bound.ToList();
            // With nothing to match, or no recorded signatures, the result is null.
            if (wanted.Count == 0 || !_signatures.TryGetValue(element, out var signatures)) return null;

            Dictionary<string, string>? best = null;
            var bestScore = 0;
            foreach (var signature in signatures)
            {
                var score = wanted.Count(attribute => signature.TryGetValue(attribute.Name, out var value)
                    && string.Equals(value, attribute.Value, StringComparison.Ordinal));
                // The comparison is strict, so ties keep the earliest use and a score of 0 is
                // never chosen.
                if (score <= bestScore) continue;
                best = signature;
                bestScore = score;
            }
            return best;
        }
    }
}

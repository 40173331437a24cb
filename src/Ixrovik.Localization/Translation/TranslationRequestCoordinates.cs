using System;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Localization.Translation
{
    public static class TranslationRequestCoordinates
    {
        // Answer preconditions only: every authorization decision below is the
        // contract entity's or a structural one.
        internal static bool CanRead(string store, Guid id, string locale) => ContractAccess.MayReadPair(store, id, locale) is true;

        /// <summary>
        /// A null item is never readable. Otherwise the check uses the item's own store, id and
        /// language, not the ones the caller asked for.
        /// </summary>
        internal static bool CanRead(TranslationItem item) =>
            item != null && CanRead(item.StoreId, item.Id, item.LanguageName);

        internal static bool CanTranslate(string store, Guid id, string sourceLanguage, string targetLanguage)
        {
            // Both languages must be readable before the target is resolved, so an unreadable pair
            // never reaches the write check.
            if (!CanRead(store, id, sourceLanguage) || !CanRead(store, id, targetLanguage))
            {
                return false;
            }

            // No version is named here, so the last listed version decides write authority, or
            // version zero when none is listed. A target that cannot be resolved refuses.
            var target = Resolve(store, id, targetLanguage);
            return target != null && CanWriteTarget(store, id, sourceLanguage, targetLanguage, target.Version);
        }

        // Write authority: the named version's language when one version is
        // named, else the version-zero source.
        internal static bool CanWriteTarget(
            string store,
            Guid id,
            string sourceLanguage,
            string targetLanguage,
            int targetVersion,
            ContentSubject subject = null)
        {
            // A positive version asks about the target language at that version. Version zero
            // instead asks about the source language at version zero.
            var mayWrite = targetVersion > 0
                ? ContractAccess.MayEdit(store, id, targetLanguage, targetVersion, subject)
                : ContractAccess.MayEdit(store, id, sourceLanguage, 0, subject);
            // Both answers must be exactly true. A null from either side, meaning no answer,
            // refuses.
            return mayWrite is true && MayWriteLocaleOn(store, id, targetLanguage, targetVersion, subject) is true;
        }

        /// <summary>
        /// A null subject refuses, and so does a locale the store does not declare.
        /// </summary>
        internal static bool CanReadAs(ContentSubject subject, string store, Guid id, string locale) =>
            subject != null && Declares(store, locale) && ContractAccess.MayReadPair(store, id, locale, subject) is true;

        public static bool CanWriteTargetAs(
            ContentSubject subject,
            string store,
            Guid id,
            string sourceLanguage,
            string targetLanguage,
            int targetVersion) =>
            subject != null
            && Declares(store, targetLanguage)
            && ContractAccess.MayReadLocale(store, targetLanguage, subject) is true
            && CanWriteTarget(store, id, sourceLanguage, targetLanguage, targetVersion, subject);

        public static bool CanTranslateAs(
            ContentSubject subject,
            string store,
            Guid sourceId,
            string sourceLanguage,
            Guid targetId,
            string targetLanguage,
            int targetVersion) =>
            CanReadAs(subject, store, sourceId, sourceLanguage)
            && CanWriteTargetAs(subject, store, targetId, sourceLanguage, targetLanguage, targetVersion);

        // Boundary test: accept only IDENTIFIED subject inputs. A blank or
        // anonymous name, an account the resolver does not know, or any
        // resolver failure yields no subject.
        public static ContentSubject ExistingAccount(IContentSubjectResolver subjects, string userName)
        {
            if (subjects == null || IsBlankOrAnonymous(userName))
            {
                return null;
            }

            try
            {
                if (!subjects.Exists(userName))
                {
                    return null;
                }

                var subject = subjects.Describe(userName);
                // The described account's own name is tested again, so a name that resolves to an
                // anonymous account is still refused.
                return subject == null || IsBlankOrAnonymous(subject.UserName) ? null : subject;
            }
            catch (Exception)
            {
                // Any throw from Exists or Describe yields no subject instead of propagating.
                return null;
            }
        }

        // "anonymous" is refused case-insensitively, and the bare final segment
        // of a domain-qualified name is tested too, so "extranet\Anonymous"
        // is refused as well.
        private static bool IsBlankOrAnonymous(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return true;
            }

            var trimmed = userName.Trim();
            var separator = trimmed.LastIndexOf('\\');
            // For example, "extranet\Anonymous" tests "Anonymous", and "anonymous" tests itself.
            var last = (separator >= 0 ? trimmed.Substring(separator + 1) : trimmed);
            return string.Equals(last, AnonymousAccountName, StringComparison.OrdinalIgnoreCase);
        }

        private const string AnonymousAccountName = "anonymous";

        // The contract entity's write answer on the version's own coordinate.
        private static bool? MayWriteLocaleOn(string store, Guid id, string locale, int version, ContentSubject subject)
        {
            var coordinate = ContractBrowseTree.CoordinateAt(store, id, locale, version);
            // The returned coordinate must carry exactly the asked locale, compared ordinally. A
            // missing coordinate or a different locale answers null, which callers treat as
            // refusal.
            if (coordinate is null
                || !string.Equals(coordinate.Locale, locale, StringComparison.Ordinal))
            {
                return null;
            }

            // A missing store registry, store or access object answers null, and so does a throw.
            try { return ContractAccess.Stores?.Resolve(store)?.Access?.MayWriteLocale(coordinate, subject); }
            catch (Exception) { return null; }
        }

        // A blank locale is never declared; a store that declares no locales
        // accepts any other locale.
        private static bool Declares(string store, string locale)
        {
            if (string.IsNullOrWhiteSpace(locale))
            {
                return false;
            }

            var declared = Locales(store);
            // The match ignores case, so "en-gb" is declared by a store listing "en-GB".
            return declared.Count == 0 || declared.Any(code => string.Equals(code, locale, StringComparison.OrdinalIgnoreCase));
        }

        // The readable versions are read first, then the named version's own
        // row as one coordinate describe — which names the VERSION directly and
        // never resolves an adjacent version number. Version zero means the
        // working version; a backend that cannot describe the row answers
        // nothing.
        internal static TranslationItem Resolve(string store, Guid id, string locale, int? version = null)
        {
            // The store identifier must be non-blank, carry no surrounding whitespace, be at most
            // 450 characters and contain no NUL. The id must be non-empty and a named version must
            // not be negative. A null version passes this check.
            if (string.IsNullOrWhiteSpace(store) || store != store.Trim() || store.Length > 450 || store.IndexOf('\0') >= 0 || id == Guid.Empty
                || string.IsNullOrWhiteSpace(locale) || version < 0)
            {
                return null;
            }

            var versions = ContractItemReads.VersionNumbersOf(store, id, locale);
            // A null version list means the backend gave no answer, which is distinct from an
            // empty list.
            if (versions is null)
            {
                return null;
            }

            // With no version named, the last listed number is used. Versions [1, 2, 5] give 5,
            // and an empty list gives 0.
            var resolved = version ?? (versions.Count == 0 ? 0 : versions[versions.Count - 1]);
            // A positive version must be listed. Version zero is accepted only when the list is
            // empty or contains 0, so asking for 0 against [1, 2] answers null.
            if (resolved > 0 ? !versions.Contains(resolved) : versions.Count > 0 && !versions.Contains(0))
            {
                return null;
            }

            var row = ContractBrowseTree.DescribeAt(ContractBrowseTree.CoordinateAt(store, id, locale, resolved));
            // The described row must echo the store, id and locale exactly, compared ordinally.
            // Otherwise nothing is answered.
            return row is null
                || !string.Equals(row.Reference.StoreId, store, StringComparison.Ordinal)
                || row.Reference.ItemId != id
                || !string.Equals(row.Reference.Locale, locale, StringComparison.Ordinal)
                    ? null
                    : new TranslationItem(row, resolved);
        }

        /// <summary>
        /// A null locale list becomes empty, and by Declares an empty list accepts any non-blank
        /// locale.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<string> Locales(string store) =>
            ContractStructureReads.DeclaredLocaleCodes(store) ?? Array.Empty<string>();

        // One contract structural read per parent; an answer that is not a
        // complete listing never yields a silently truncated subtree.
        internal static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Guid>> ChildIdsAsync(string store, Guid id, ContentSubtreeBudget budget)
        {
            if (string.IsNullOrWhiteSpace(store))
            {
                throw new ArgumentException("Store is required.", nameof(store));
            }

            if (budget == null)
            {
                throw new ArgumentNullException(nameof(budget));
            }

            // The budget's level cap bounds how many children one parent may list.
            var rows = await ContractBrowseTree.ChildIdsOfAsync(store, id, budget.LevelCap).ConfigureAwait(false);
            if (rows != null)
            {
                // The rows count against the budget even when the listing is incomplete and the
                // call then throws.
                budget.Take(rows.Rows.Count);
                if (rows.IsComplete)
                {
                    return rows.Rows;
                }
            }

            // Both a null answer and an incomplete listing throw, so a partial child list is never
            // returned.
            throw new InvalidOperationException("Translation subtree discovery requires a structural hierarchy capability.");
        }
    }

    /// <summary>
    /// Store, id, language and the other row fields all come from the row. Version is the number
    /// Resolve settled on.
    /// </summary>
    internal sealed class TranslationItem
    {
        internal TranslationItem(ContentStub row, int version)
        {
            Row = row ?? throw new ArgumentNullException(nameof(row));
            Version = version;
        }

        // The ONE row the coordinate was resolved to.
        internal ContentStub Row { get; }
        internal string StoreId => Row.Reference.StoreId;
        internal Guid Id => Row.Reference.ItemId;
        internal string LanguageName => Row.Reference.Locale;
        internal int Version { get; }
        internal string Name => Row.Name;
        internal string Path => Row.Place;
        internal string TypeKey => Row.Schema.TypeKey;

        internal Export.ExportItemCoordinate ToExportCoordinate() =>
            new Export.ExportItemCoordinate(StoreId, Id, LanguageName, Version, Path);
    }
}

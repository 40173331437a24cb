/*
 * Lets contract-typed translation calls reach extensions that implement only descriptor-typed
 * members: each wrapper turns a TranslationContentField into ContentFieldDescriptor and
 * ContentItemDescriptor values, or a ContentRef into an item descriptor, and forwards the call to
 * the handler, filter or service. Conversion reads the field's Definition and Owner. Version
 * numbers come from the field when positive and otherwise from the store registry in
 * ContractRowReads.Stores, where any lookup failure yields 0. The message constants and
 * NotImplemented supply text for callers to report, including a NotSupportedException when neither
 * member shape exists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Adapts first-party extension implementations during the one-release deprecation.
    /// </summary>
    /// <remarks>
    /// <para>Legacy descriptor-typed members remain as adapters for one release and are
    /// removed in Ixrovik 2.1.</para>
    /// </remarks>
    [Obsolete("The descriptor adapter of the translation extension points is removed in Ixrovik 2.1.")]
    internal static class TranslationDescriptorAdapter
    {
        internal const string RemovalRelease = "Ixrovik 2.1";

        internal const string HandlerMessage =
            "Descriptor-typed translation field handlers are adapted for one release and removed "
            + "in " + RemovalRelease + ". Implement CanHandle(TranslationContentField), "
            + "CreateTranslationField(TranslationContentField) and "
            + "GetTargetFieldValue(TranslatedField, TranslationContentField).";

        internal const string ServiceMessage =
            "Descriptor-typed translation services are adapted for one release and removed in "
            + RemovalRelease + ". Implement TranslateFields(List<TranslationField>, string, "
            + "ContentRef, ...).";

        internal const string FilterMessage =
            "Descriptor-typed translation field filters are adapted for one release and removed "
            + "in " + RemovalRelease + ". Implement ShouldSkipField(TranslationContentField).";

        /// <summary>
        /// A null field counts as not handled, and the handler is not called.
        /// </summary>
        internal static bool CanHandle(ITranslationFieldHandler handler, TranslationContentField field)
            => field != null && handler.CanHandle(ToFieldDescriptor(field));

        /// <summary>
        /// Returns null for a null field; otherwise the handler receives both the field descriptor
        /// and its owner descriptor.
        /// </summary>
        internal static TranslationField CreateTranslationField(
            ITranslationFieldHandler handler, TranslationContentField field)
            => field == null
               ? null
               : handler.CreateTranslationField(ToFieldDescriptor(field), ToOwnerDescriptor(field));

        internal static Task<string> GetTargetFieldValue(
            ITranslationFieldHandler handler, TranslatedField translatedField, TranslationContentField target)
        {
            // Unlike the other wrappers, a null target throws, because its Owner supplies the
            // locale and store passed to the handler.
            if (target == null)
                throw new ArgumentNullException(nameof(target));

            return handler.GetTargetFieldValue(
                target.Owner.Locale, target.Owner.StoreId, translatedField, ToOwnerDescriptor(target));
        }

        /// <summary>
        /// A null field is never skipped, and the filter is consulted only for a real field.
        /// </summary>
        internal static bool ShouldSkipField(ITranslationFieldFilter filter, TranslationContentField field)
            => field != null && filter.ShouldSkipField(ToFieldDescriptor(field));

        /// <summary>
        /// Describe turns the context ref into a descriptor, which is null for a null ref or has
        /// empty names when the store cannot describe it; every other argument passes through
        /// unchanged.
        /// </summary>
        internal static Task<TranslationResult> TranslateFields(
            ITranslationService service,
            List<TranslationField> fields,
            string targetLanguage,
            ContentRef contextItem,
            Func<TranslatedField, Task> fieldTranslated,
            Action<TranslationProgress> reportProgress,
            string metadata)
            => service.TranslateFields(
                fields, targetLanguage, Describe(contextItem), fieldTranslated, reportProgress, metadata);

        /// <summary>
        /// The message names the implementing type, or a generic phrase when the type is null,
        /// along with the member that neither shape provides.
        /// </summary>
        internal static NotSupportedException NotImplemented(Type implementation, string member)
            => new NotSupportedException(
                (implementation?.FullName ?? "A translation extension")
                + " implements neither the contract-typed nor the descriptor-typed " + member
                + "; implement the contract-typed member.");

        /// <summary>
        /// Prefers values from the content type definition where one exists. A missing FieldId
        /// becomes Guid.Empty, and a missing TypeKey falls back to the lowercased text of Kind, so
        /// RichText becomes richtext. Without a definition, the display name, lookup source and
        /// native type are null.
        /// </summary>
        internal static ContentFieldDescriptor ToFieldDescriptor(TranslationContentField field)
        {
            ContentTypeFieldView definition = field.Definition;
            return new ContentFieldDescriptor(
                field.FieldId ?? Guid.Empty,
                field.Name,
                definition?.TypeKey ?? field.Kind.ToString().ToLowerInvariant(),
                field.CanonicalValue,
                definition?.DisplayName,
                definition?.LookupSource,
                field.Kind,
                definition?.NativeType)
            {
                Shared = field.IsShared
            };
        }

        /// <summary>
        /// OwnerName fills both the name and the display name. The version is OwnerVersion when it
        /// is positive; 0 or a negative value falls through to a store lookup in NumberOf.
        /// </summary>
        internal static ContentItemDescriptor ToOwnerDescriptor(TranslationContentField field)
            => new ContentItemDescriptor(
                field.Owner.ItemId,
                field.OwnerName,
                field.OwnerName,
                field.OwnerPath,
                field.Owner.StoreId,
                field.Owner.Locale,
                field.OwnerVersion > 0 ? field.OwnerVersion : NumberOf(field.Owner),
                Guid.Empty);

        /// <summary>Resolves a ref's number on its serving store. 0 when unknowable.</summary>
        private static int NumberOf(ContentRef reference)
        {
            // A null ref, or one whose version is moving, has no persisted number, so 0 is
            // returned without touching the store.
            if (reference == null || reference.IsMoving)
                return 0;

            // Any failure while resolving the store or the persisted version maps to 0, the
            // unknowable value.
            try
            {
                var backends = ContractRowReads.Stores;
                return backends?.Resolve(reference.StoreId)?.Editable
                           .PersistedVersionOf(reference.Version) ?? 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Builds the context item descriptor from the ref, adding the name, display name, place
        /// and schema display name from the store's browse stub when one is found.
        /// </summary>
        private static ContentItemDescriptor Describe(ContentRef reference)
        {
            if (reference == null)
                return null;

            ContentStub stub = null;
            int number = 0;
            try
            {
                var backend = ContractRowReads.Stores?.Resolve(reference.StoreId);
                stub = backend?.Browse?.Describe(reference);
                // The number is looked up only for a stub whose version is not moving; otherwise
                // it stays 0.
                if (stub != null && !stub.Reference.Version.IsMoving)
                    number = backend.Editable.PersistedVersionOf(stub.Reference.Version);
            }
            catch (Exception)
            {
                // A batch is already reviewed and approved; a metadata miss must not abort it.
            }

            // Ids, store and locale come from the ref itself, so a descriptor is returned even
            // when the lookup failed; in that case every stub-derived value is null and the number
            // is 0.
            return new ContentItemDescriptor(
                reference.ItemId,
                stub?.Name,
                stub?.DisplayName,
                stub?.Place,
                reference.StoreId,
                reference.Locale,
                number,
                Guid.Empty,
                stub?.Schema.DisplayName);
        }
    }
}

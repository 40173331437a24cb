/*
 * Pairs a translation record with its batch in one result; both properties are null until set.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Content;
using Ixrovik.Content.Editor;
using Ixrovik.Core;
using Ixrovik.DependencyInjection;
using Ixrovik.Definitions;

namespace Ixrovik.Localization.Translation
{
    public class TranslationJobWriteResult
    {
        public TranslationRecord Job { get; set; }
        public TranslationBatch Batch { get; set; }
    }
}

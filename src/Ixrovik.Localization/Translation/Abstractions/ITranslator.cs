/*
 * Declares an asynchronous handler for one queued translation record, given a service, edit
 * session, job and worker ids, plus source-language selection.
 */
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Localization.Translation;

public interface ITranslator
{
    Task TranslateQueued(TranslationRecord row, ITranslationService translationService, EditSession session, string jobId, string workerId, CancellationToken cancellationToken = default);

    string GetSourceLanguage(string language, ContentRef contextItem);
}

using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Decides whether a non-administrator sees every translation batch, or only the ones they started.
    /// </summary>
    public interface ITranslationBatchVisibilityPolicy
    {
        bool CanViewAllBatches(string userName);
    }

    /// <summary>
    /// The people who may write content work on translations together and see every batch;
    /// anybody else sees the batches they started.
    /// </summary>
    public class CollaborativeTranslationBatchVisibilityPolicy : ITranslationBatchVisibilityPolicy
    {
        public bool CanViewAllBatches(string userName)
        {
            var subjects = ServiceLocator.ServiceProvider?.GetService(typeof(IContentSubjectResolver)) as IContentSubjectResolver;
            var subject = TranslationRequestCoordinates.ExistingAccount(subjects, userName);
            return subject != null && subject.CanWrite;
        }
    }
}

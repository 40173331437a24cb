// Stand-in for the Ixrovik host's operations layer (Ixrovik.Operations): accounts and the acting subject, edit
// sessions, and the edit service that writes one field through the content store stand-in.
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Realtime;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Operations
{
    /// <summary>An ambient value for the current call flow, restored when the scope ends.</summary>
    public sealed class AmbientScope<T> : IDisposable
    {
        private readonly AsyncLocal<T> _slot;
        private readonly T _previous;

        public AmbientScope(AsyncLocal<T> slot, T value)
        {
            _slot = slot;
            _previous = slot.Value;
            slot.Value = value;
        }

        public void Dispose() => _slot.Value = _previous;
    }

    public sealed class Account
    {
        public string Name { get; set; }
        public bool Administrator { get; set; }
        public bool CanWrite { get; set; }
        public bool LimitedPreview { get; set; }
    }

    /// <summary>The platform's accounts; the current subject is the acting one, else the signed-in one, else anonymous.</summary>
    public sealed class Accounts : IContentSubjectResolver
    {
        internal static readonly AsyncLocal<ContentSubject> Acting = new AsyncLocal<ContentSubject>();
        private readonly Dictionary<string, Account> _accounts;

        public Accounts(IEnumerable<Account> accounts)
        {
            _accounts = accounts.ToDictionary(account => account.Name, StringComparer.OrdinalIgnoreCase);
        }

        public ContentSubject Current => Acting.Value ?? Describe(SignIn.CurrentName) ?? Describe(AccountNames.Anonymous);

        public bool Exists(string userName) => userName != null && _accounts.ContainsKey(userName);

        public ContentSubject Describe(string userName)
        {
            if (AccountNames.IsAnonymous(userName)) return new ContentSubject(AccountNames.Anonymous, false, false);
            return userName != null && _accounts.TryGetValue(userName, out var account)
                ? new ContentSubject(account.Name, account.Administrator, account.CanWrite)
                : null;
        }

        public bool IsLimitedPreview(string userName) =>
            userName != null && _accounts.TryGetValue(userName, out var account) && account.LimitedPreview;
    }

    public sealed class ActingSubject
    {
        public ActingSubject(ContentSubject subject)
        {
            Subject = subject;
        }

        public ContentSubject Subject { get; }
    }

    public interface IActingContextSwitcher
    {
        IDisposable Impersonate(ContentSubject subject);
    }

    public sealed class ActingContextSwitcher : IActingContextSwitcher
    {
        public IDisposable Impersonate(ContentSubject subject) => new AmbientScope<ContentSubject>(Accounts.Acting, subject);
    }

    public sealed class ActingSubjectOverrideScope : IDisposable
    {
        private readonly IDisposable _scope;

        public ActingSubjectOverrideScope(ActingSubject person)
        {
            _scope = new AmbientScope<ContentSubject>(Accounts.Acting, person?.Subject);
        }

        public void Dispose() => _scope.Dispose();
    }

    public sealed class EditSessionContextSwitcher : IDisposable
    {
        private static readonly AsyncLocal<EditSession> Slot = new AsyncLocal<EditSession>();
        private readonly IDisposable _scope;

        public EditSessionContextSwitcher(EditSession session)
        {
            _scope = new AmbientScope<EditSession>(Slot, session);
        }

        public static EditSession Current => Slot.Value;

        public void Dispose() => _scope.Dispose();
    }

    /// <summary>While active, field writes are not recorded in the edit history.</summary>
    public sealed class TrackEditOperationDisabler : IDisposable
    {
        private static readonly AsyncLocal<bool> Slot = new AsyncLocal<bool>();
        private readonly IDisposable _scope = new AmbientScope<bool>(Slot, true);

        public static bool IsActive => Slot.Value;

        public void Dispose() => _scope.Dispose();
    }

    /// <summary>While active, a new version is not announced to the editors.</summary>
    public sealed class VersionAddedNotificationDisabler : IDisposable
    {
        private static readonly AsyncLocal<bool> Slot = new AsyncLocal<bool>();
        private readonly IDisposable _scope = new AmbientScope<bool>(Slot, true);

        public static bool IsActive => Slot.Value;

        public void Dispose() => _scope.Dispose();
    }

    public class User
    {
        public string Name { get; set; }
        public bool Ai { get; set; }
        public bool IsLimitedPreviewUser { get; set; }
    }

    public class EditSession
    {
        public Guid SessionId { get; set; }
        public string AccountName { get; set; }
        public User User { get; set; }
    }

    public class EditSessions
    {
        private readonly Accounts _accounts;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, EditSession> _sessions =
            new System.Collections.Concurrent.ConcurrentDictionary<Guid, EditSession>();

        public EditSessions(Accounts accounts)
        {
            _accounts = accounts;
        }

        /// <summary>The current user's session with this id, opened when there is none.</summary>
        public EditSession GetOrAddSession(Guid sessionId)
        {
            var user = GetUser();
            if (sessionId == Guid.Empty) sessionId = Guid.NewGuid();
            return _sessions.AddOrUpdate(sessionId,
                id => new EditSession { SessionId = id, AccountName = user.Name, User = user },
                (id, existing) => string.Equals(existing.AccountName, user.Name, StringComparison.OrdinalIgnoreCase)
                    ? existing
                    : new EditSession { SessionId = id, AccountName = user.Name, User = user });
        }

        public EditSession GetSessionIfExists(Guid sessionId) => _sessions.TryGetValue(sessionId, out var session) ? session : null;

        public EditSession GetConnectedSessionIfExists(Guid sessionId) => GetSessionIfExists(sessionId);

        public User GetUser()
        {
            var name = _accounts.Current.UserName;
            return new User { Name = name, IsLimitedPreviewUser = _accounts.IsLimitedPreview(name) };
        }
    }

    public class EditFieldOperation : IRealtimeIdentityFrame
    {
        public string Type { get; set; }
        public Guid ItemId { get; set; }
        public Guid FieldId { get; set; }
        public string FieldName { get; set; }
        public string Value { get; set; }
        public User User { get; set; }
        public string ExecutionStatus { get; set; }
        public string ExecutionUserName { get; set; }
        public ItemDescriptor MainItem { get; set; }
        public ContentEditCoordinate ExpectedCoordinate { get; set; }
        public string ExpectedRevision { get; set; }
        public ContentEditCoordinate RecordedTargetCoordinate { get; set; }
        public ContentWriteReceipt ContentWriteReceipt { get; set; }

        IEnumerable<string> IRealtimeIdentityFrame.FrameStores => new[] { MainItem?.Database };

        object IRealtimeIdentityFrame.IdentityFrame() => new
        {
            Type,
            ItemId,
            FieldId,
            FieldName,
            ExecutionStatus,
            MainItem
        };
    }

    /// <summary>Writes one field value into the item version the operation names.</summary>
    public class EditService
    {
        private readonly IContentStores _stores;

        public EditService(IContentStores stores)
        {
            _stores = stores;
        }

        /// <returns>Null when the value was written, else why it was not.</returns>
        public Task<string> Execute(EditFieldOperation operation, EditSession session, bool checkSecurity = true, bool revision = false)
        {
            var coordinate = operation.ExpectedCoordinate ?? (operation.MainItem == null ? null
                : new ContentEditCoordinate(new ContentItemAddress(operation.MainItem.Database, operation.ItemId),
                    operation.MainItem.Language, operation.MainItem.Version));
            var backend = _stores.Resolve(coordinate?.Item.StoreId);
            var name = backend?.FieldNameOf(operation.ItemId, operation.FieldId);
            if (name == null) return Task.FromResult("The field " + operation.FieldId + " is not known on item " + operation.ItemId + ".");
            if (revision && string.IsNullOrWhiteSpace(operation.ExpectedRevision)) return Task.FromResult("The write names no revision.");

            var reference = new ContentRef(coordinate.Item.StoreId, coordinate.Item.ItemId, coordinate.Locale,
                VersionSelector.Persisted(coordinate.Version));
            MutationOutcome outcome;
            string newRevision;
            using (checkSecurity ? null : SystemContentScope.Enter())
                outcome = backend.Write(reference, new Dictionary<string, string> { [name] = operation.Value },
                    revision ? operation.ExpectedRevision : null, out newRevision);
            switch (outcome)
            {
                case MutationOutcome.Succeeded:
                    operation.RecordedTargetCoordinate = coordinate;
                    operation.ContentWriteReceipt = new ContentWriteReceipt(coordinate, false, newRevision);
                    operation.ExecutionStatus = "completed";
                    return Task.FromResult<string>(null);
                case MutationOutcome.Conflict conflict:
                    return Task.FromResult("The item changed since it was read (revision " + conflict.CurrentRevision.Value + ").");
                case MutationOutcome.Rejected rejected:
                    return Task.FromResult(rejected.Message);
                default:
                    return Task.FromResult("The write was not confirmed.");
            }
        }
    }
}

namespace Ixrovik.Content
{
    using Ixrovik.DependencyInjection;
    using Ixrovik.Operations;
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>Runs reads as a given person.</summary>
    public static class PersonReadRoute
    {
        public static ActingSubject ServingPerson() =>
            ServiceLocator.ServiceProvider?.GetService<IContentSubjectResolver>()?.Current?.Acting();

        public static IContentStores InScope(IContentStores stores) => stores;

        public static async Task<T> RunInOwnScopeAsync<T>(ActingSubject person, IContentStores stores, Func<Task<T>> call)
        {
            using (person == null ? null : new ActingSubjectOverrideScope(person))
                return await call().ConfigureAwait(false);
        }
    }

    /// <summary>Reads the coordinates a call will need before it runs.</summary>
    public static class PersonReadPrefetch
    {
        public static IReadOnlyList<ContentRef> NamesOf(IEnumerable<ContentRef> references) =>
            (references ?? Enumerable.Empty<ContentRef>()).Distinct().ToList();

        public static Task<T> RunOwnAsync<T>(string boundary, IReadOnlyList<ContentRef> names, IContentStores stores, Func<Task<T>> call)
        {
            foreach (var name in names)
                stores?.Resolve(name.StoreId)?.Describe(name);
            return call();
        }
    }
}

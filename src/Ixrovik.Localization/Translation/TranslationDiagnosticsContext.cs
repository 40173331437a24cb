/*
 * Holds the current translation job id in an AsyncLocal so code in the same async flow can read
 * it; BeginScope sets the id and returns a handle whose Dispose restores the previous value, which
 * lets scopes nest.
 */
using System;
using System.Threading;

namespace Ixrovik.Localization.Translation
{
    public static class TranslationDiagnosticsContext
    {
        private sealed class Scope : IDisposable
        {
            private readonly Guid? _previous;
            private bool _disposed;

            public Scope(Guid? previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                // A repeated Dispose restores the value only once.
                if (_disposed)
                    return;
                _disposed = true;
                _currentJobId.Value = _previous;
            }
        }

        private static readonly AsyncLocal<Guid?> _currentJobId = new AsyncLocal<Guid?>();

        public static Guid? CurrentJobId => _currentJobId.Value;

        public static IDisposable BeginScope(Guid? jobId)
        {
            var previous = _currentJobId.Value;
            _currentJobId.Value = jobId;
            return new Scope(previous);
        }
    }
}

using System;
using System.Threading;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// What the apply being run carries for the requests it makes, for code deep in
    /// the apply whose signatures take no options: set for the run with
    /// <see cref="Begin"/> and restored when the scope it returns is disposed.
    /// </summary>
    internal static class ApplyRunOptions
    {
        /// <summary>AtPrimaryEnd for the apply being run, null outside one.</summary>
        public static string AtPrimaryEnd => AtPrimaryEndValue.Value;

        public static IDisposable Begin(string atPrimaryEnd)
        {
            var was = AtPrimaryEndValue.Value;
            AtPrimaryEndValue.Value = atPrimaryEnd;
            return new Scope(was);
        }

        private sealed class Scope : IDisposable
        {
            private readonly string _before;
            public Scope(string before) { _before = before; }
            public void Dispose()
            {
                // The value is restored rather than cleared, so nested Begin scopes unwind
                // correctly.
                ApplyRunOptions.AtPrimaryEndValue.Value = _before;
            }
        }

        /// <summary>
        /// AsyncLocal follows the async flow, so concurrent applies each see their own value.
        /// </summary>
        private static readonly AsyncLocal<string> AtPrimaryEndValue =
            new AsyncLocal<string>();
    }
}

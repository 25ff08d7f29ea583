/*
 * Wraps the host's logger factory so that loggers for the MCP SDK server category quiet expected
 * noise, while other categories get the inner logger unchanged. Install swaps the last
 * ILoggerFactory registration for this decorator, and CreateLogger wraps only the SDK category in
 * QuietLogger. QuietLogger rewrites some Warning-or-higher entries: cancelled request handlers
 * become Information, and refused resource reads lose their stack trace or are dropped.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace TeklaMcpServer.Logging
{
    internal sealed class RefusalQuietLoggerFactory : ILoggerFactory
    {
        private readonly ILoggerFactory _inner;

        private const string SdkCategory = "ModelContextProtocol.Server.McpServer";

        public RefusalQuietLoggerFactory(ILoggerFactory inner) => _inner = inner;
        public static void Install(IServiceCollection services)
        {
            // Re-pin over whatever the host registered last: wrap that registration's concrete
            // factory and expose the quieter decorator in its place.
            var last = services.LastOrDefault(d => d.ServiceType == typeof(ILoggerFactory));
            // Only a type registration can be rebuilt here; a missing descriptor, or a
            // factory-delegate or instance registration, has no ImplementationType, so the
            // collection is left untouched.
            var implementation = last?.ImplementationType;
            if (implementation == null) return;

            // Removing before adding leaves a single ILoggerFactory descriptor, so the singleton
            // below is what resolves; the wrapped factory is built by the container, which
            // supplies its constructor dependencies.
            services.Remove(last);
            services.AddSingleton<ILoggerFactory>(sp =>
                new RefusalQuietLoggerFactory((ILoggerFactory)ActivatorUtilities.CreateInstance(sp, implementation)));
        }

        public ILogger CreateLogger(string categoryName)
        {
            var inner = _inner.CreateLogger(categoryName);
            // The category match is exact and case-sensitive, so only that one SDK category is
            // wrapped.
            if (categoryName != SdkCategory) return inner;
            var quiet = new QuietLogger(inner);
            return quiet;
        }

        public void AddProvider(ILoggerProvider provider) => _inner.AddProvider(provider);
        public void Dispose() => _inner.Dispose();

        // A refused or unknown read is expected chatter: -32002 is the SDK's
        // own unknown-resource code, -32602 invalid params. Anything else
        // still surfaces as logged.
        internal static bool IsExpectedReadRefusal(Exception exception)
            => exception is ModelContextProtocol.McpProtocolException mpe
               && (mpe.ErrorCode == ModelContextProtocol.McpErrorCode.InvalidParams
                   || mpe.ErrorCode == ModelContextProtocol.McpErrorCode.ResourceNotFound);

        private sealed class QuietLogger : ILogger
        {
            private readonly ILogger _inner;

            public QuietLogger(ILogger inner) => _inner = inner;
            public IDisposable BeginScope<TState>(TState state) => _inner.BeginScope(state);
            public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
                Exception exception, Func<TState, Exception, string> formatter)
            {
                // A cancelled handler is logged once as Information with the exception dropped, so
                // no stack trace is written; other cancellation messages fall through unchanged.
                if (logLevel >= LogLevel.Warning && exception is OperationCanceledException)
                {
                    var msg = formatter(state, exception);
                    if (msg.IndexOf("request handler failed", StringComparison.Ordinal) >= 0)
                    {
                        _inner.Log(LogLevel.Information, eventId, msg + " (cancelled)", null,
                            (_s, _e) => _s);
                        return;
                    }
                }
                if (logLevel >= LogLevel.Warning && IsExpectedReadRefusal(exception))
                {
                    var msg = formatter(state, exception);
                    if (msg.StartsWith("ReadResource ", StringComparison.Ordinal)
                        && msg.IndexOf("unhandled exception", StringComparison.Ordinal) >= 0)
                        return; // catch-all wording carries no state: redundant
                    // A refused resources/read stays a Warning but is written as plain text with
                    // the exception's message appended and the exception itself dropped.
                    if (msg.IndexOf("'resources/read'", StringComparison.Ordinal) >= 0)
                    {
                        _inner.Log(LogLevel.Warning, eventId,
                            msg + " Refused: " + exception.Message, null, (_s, _e) => _s);
                        return;
                    }
                }
                // Anything not matched above, including refusals whose message fits neither
                // pattern, passes through with the original state and formatter.
                _inner.Log(logLevel, eventId, state, exception, formatter);
            }
        }
    }
}

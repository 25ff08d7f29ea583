/*
 * Runs a tool body with the global-plane log reset first, then attaches any restore warning to
 * what the body returns. Every exception except McpException becomes an McpException whose message
 * begins with the operation name. Argument errors are logged as refusals and all other errors as
 * failures. RunWithImages runs its body through Run and then turns the result and its pictures
 * into a tool result, reporting a picture failure with its own message.
 */
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using System;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    internal static class OutputToolRunner
    {
        public static T Run<T>(ILogger logger, string operation, Func<T> body)
        {
            try
            {
                GlobalPlaneLog.Reset();
                return GlobalPlaneLog.AttachRestoreWarning(body());
            }
            catch (McpException)
            {
                throw;
            }
            catch (ArgumentException exception) when (
                exception is ModelEditValidationException || !TeklaRuntimeDiagnostics.IsThrownByTekla(exception))
            {
                // An argument error counts as a refusal when it is a validation error or Tekla did
                // not throw it. Argument errors thrown by Tekla fall through to the generic
                // failure branch below.
                logger.LogWarning("{Operation} refused: {Message}", operation, exception.Message);
                throw new McpException($"{operation}: {exception.Message}", exception);
            }
            catch (Exception exception) when (TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(exception))
            {
                logger.LogError(exception, "{Operation} failed: Tekla assemblies could not be loaded (teklaBinPath).", operation);
                throw new McpException($"{operation} failed: {TeklaRuntimeDiagnostics.Describe(exception)}", exception);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "{Operation} failed.", operation);
                throw new McpException($"{operation} failed: {TeklaRuntimeDiagnostics.Message(exception)}", exception);
            }
        }

        public static CallToolResult RunWithImages(
            ILogger logger,
            string operation,
            ClientFeatures features,
            SketchStore? sketches,
            Func<ImageToolResult> body)
        {
            var produced = Run(logger, operation, () =>
            {
                var result = body();
                // Run passes only the ImageToolResult wrapper to AttachRestoreWarning, so the
                // payload inside it gets the warning here as well.
                GlobalPlaneLog.AttachRestoreWarning(result.Payload);
                return result;
            });
            try
            {
                // Run has already returned by this point, so a failure while attaching pictures is
                // caught here with its own wording.
                return ToolImages.ToResult(produced, features, sketches, operation);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "{Operation} failed while attaching its pictures.", operation);
                throw new McpException($"{operation} failed: its pictures could not be attached ({exception.Message}).", exception);
            }
        }
    }
}

using System.Text.Json;
using System.Threading;

namespace TeklaMcpServer.Services;

/// <summary>
/// Carries a <see cref="TeklaEditionGate"/> decision from the tool dispatcher to a
/// Tekla interceptor that cannot obtain it any other way.
/// </summary>
/// <remarks>
/// <para>
/// The edition gate is decided in <c>TeklaToolRegistry.Dispatch</c>. The few operations
/// it cannot reach gate their own model version inside the interceptor, and that gate
/// would otherwise read the edition again on its own.
/// </para>
/// <para>
/// The refusal text is composed once and then carried down the same call, so the
/// dispatcher and the interceptor report an identical result. An <see cref="AsyncLocal{T}"/>
/// is used rather than a method parameter so that every interceptor stays untouched and
/// the scope ends on its own; the value does not leak onto other calls on the thread.
/// </para>
/// </remarks>
internal static class EditionGateScope
{
    /// <summary>
    /// An AsyncLocal flows with the async call that set it. Setting null clears the value, so
    /// nothing is carried into later calls on the same flow.
    /// </summary>
    private static readonly AsyncLocal<string?> Pending = new();

    /// <param name="refusal">The already-composed refusal text, or <c>null</c> to let the interceptor decide for itself.</param>
    public static void Set(string? refusal) => Pending.Value = refusal;

    /// <summary>Throws the carried refusal, if any.</summary>
    /// <exception cref="ModelEditValidationException"></exception>
    public static void ThrowIfRefused()
    {
        // When no refusal is set, this does nothing and the interceptor goes on to its own check.
        var refusal = Pending.Value;
        if (refusal is not null)
            throw new ModelEditValidationException(refusal);
    }
}

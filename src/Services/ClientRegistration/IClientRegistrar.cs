namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>One assistant client whose settings can hold this server's entry.</summary>
    public interface IClientRegistrar
    {
        /// <summary>The name the command line and the record use (claude-desktop, codex, ...).</summary>
        string Name { get; }

        string DisplayName { get; }

        ClientStatus Detect(RegistrationContext context);

        ClientActionResult Connect(RegistrationContext context, ConnectOptions options);

        ClientActionResult Disconnect(RegistrationContext context, DisconnectOptions options);
    }

    /// <summary>
    /// Where one client stands with this server's entry. Missing and LostConnection are the
    /// same states as NotConnected and NeedsRepair (an entry the client lost is repaired); the
    /// order of the names keeps the plain ones in what is printed.
    /// </summary>
    public enum ClientState
    {
        Unknown,
        NotFound,
        Missing,
        NotConnected = Missing,
        Connected,
        NeedsRepair,
        LostConnection = NeedsRepair
    }
}

namespace TeklaMcpServer.Services;

/// <summary>What <see cref="ConnectionRepeats.Decide"/> says to do after a repeated build.</summary>
public enum RepeatAction
{
    None,
    Ask,
    AutoSave
}

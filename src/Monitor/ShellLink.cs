using System.Runtime.InteropServices;

namespace TeklaMcpServer.Monitor
{
    /// <summary>The shell's shortcut COM class, used through IShellLinkW to write and read .lnk files.</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLink
    {
    }
}

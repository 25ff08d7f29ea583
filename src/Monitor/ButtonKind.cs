/*
 * Lists four button kinds; Auto, numbered zero, is the default value.
 */
namespace TeklaMcpServer.Monitor
{
    internal enum ButtonKind
    {
        Auto,
        Primary,
        Secondary,
        Danger,
    }
}

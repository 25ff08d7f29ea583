namespace TeklaMcpServer.Services
{
    /// <summary>The axes of a joint's own coordinates; the value is the axis's index there (0 out, 1 up, 2 across).</summary>
    public enum JointAxis
    {
        Out = 0,
        Up = 1,
        Across = 2,
    }
}

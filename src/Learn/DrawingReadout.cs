namespace TeklaMcpServer.Learn
{
    public sealed class DrawingReadout { }
    public sealed class DrawingViewReadout { }
    public sealed class DrawingViewContent { }
    public sealed class DrawingMainPart { }
    public sealed class DrawingProfile { }
}
namespace TeklaMcpServer.Learn
{
    public sealed class DrawingFamily { }
    public sealed class DrawingGaSheet { }
    public sealed class DrawingNamedCount { }
    public sealed class DrawingRange { }
    public sealed class DrawingSettingsFile { }
}

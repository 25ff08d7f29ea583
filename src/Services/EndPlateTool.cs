namespace TeklaMcpServer.Services;

/// <summary>The face an end plate lands on: its kind and the side it sits on.</summary>
internal readonly record struct EndPlateFace(string Kind, int Sign);

/// <summary>A hole in a web, by its position along the web and its height.</summary>
internal readonly record struct WebHole(double U, double Z);

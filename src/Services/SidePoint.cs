namespace TeklaMcpServer.Services {

	/// <summary>
	/// A beam flange-edge corner expressed relative to the column, in millimetres:
	/// A = along the column axis, V = across the column along the beam,
	/// S = lateral.
	/// </summary>
	internal readonly record struct SidePoint(double A, double V, double S);
}

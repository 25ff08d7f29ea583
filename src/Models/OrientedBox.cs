/*
 * Holds an oriented box as centre, three axis vectors, lengths and volume.
 */
namespace TeklaMcpServer.Models;

public sealed record OrientedBoxDto(PointDto Centre, CoordinateSystemAxesDto Axes, VectorDto Lengths, double Volume);

public sealed record CoordinateSystemAxesDto(VectorDto X, VectorDto Y, VectorDto Z);

/*
 * Stores an axis as a start point, three direction vectors, a length and a half value.
 * RestingGeometry.Find treats Along as unit length and adds Half to the other axis's Half to bound
 * the gap between them.
 */
using System;

namespace TeklaMcpServer.Services;

internal readonly record struct RestingAxis : IEquatable<RestingAxis>
{
	public Vec3 Start { get; init; }

	public Vec3 Along { get; init; }

	public Vec3 Up { get; init; }

	public Vec3 Side { get; init; }

	public double Length { get; init; }

	public double Half { get; init; }

	public RestingAxis(Vec3 Start, Vec3 Along, Vec3 Up, Vec3 Side, double Length, double Half)
	{
		this.Start = Start;
		this.Along = Along;
		this.Up = Up;
		this.Side = Side;
		this.Length = Length;
		this.Half = Half;
	}

	public void Deconstruct(out Vec3 Start, out Vec3 Along, out Vec3 Up, out Vec3 Side, out double Length, out double Half)
	{
		Start = this.Start;
		Along = this.Along;
		Up = this.Up;
		Side = this.Side;
		Length = this.Length;
		Half = this.Half;
	}
}

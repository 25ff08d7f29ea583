/*
 * An immutable record carrying a name, a type, the raw text, and string, int and double values.
 */
using System.Text.Json;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

public sealed record ParsedComponentAttribute(string Name, string Type, string RawValue, string StringValue, int IntValue, double DoubleValue);

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ModelContextProtocol.Server;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Mounts the tool classes as <em>individual</em> SDK tools.
///
/// Only the methods of each registered tool class are inspected — there is no assembly-wide
/// scan. Each method is registered as a singleton factory, and its tool (the JSON schema
/// generation and the delegate) is built once, either by the background prebuild or when a
/// client first lists or calls it, whichever comes first.
///
/// The schema generator's output is passed through <c>NumberTypes</c>, which gives numeric
/// parameters and properties an explicit <c>number</c> type.
/// </summary>
public static class ToolRegistration
{
    // Names of the registered tools.
    private static readonly ConcurrentDictionary<string, byte> Registered = new(StringComparer.Ordinal);

    /// <summary>Per-method build cell: the schema generation for a given tool does not run twice, whichever thread asks first.</summary>
    private static readonly ConcurrentDictionary<MethodInfo, Lazy<McpServerTool>> Built = new();

    /// <summary>Every registered method, for the background prebuild. Guarded by its own lock.</summary>
    private static readonly List<(MethodInfo Method, Type Type)> Methods = [];

    /// <summary>Schema options that run <see cref="NumberTypes"/> over every generated node.</summary>
    public static readonly AIJsonSchemaCreateOptions SchemaOptions =
        new() { TransformSchemaNode = NumberTypes };

    /// <summary>
    /// Kicks every tool's schema build onto the thread pool once, so the builds happen while the
    /// server would otherwise be waiting for the client. A failed prebuild is only a tool built
    /// later, on demand.
    /// </summary>
    public static Task PrebuildAsync(IServiceProvider services)
    {
        (MethodInfo Method, Type Type)[] methods;
        // The list is copied under the lock so registrations still arriving do not race the
        // enumeration.
        lock (Methods)
        {
            methods = [.. Methods];
        }

        return Task.Run(() =>
        {
            try
            {
                // The shared serializer options are frozen before the parallel builds so they are
                // not modified while in use.
                ToolJson.Options.MakeReadOnly();
                Parallel.ForEach(methods, entry =>
                {
                    try
                    {
                        // Build goes through the same per-method Lazy as the DI factory, so a
                        // prebuild and a first call never build one tool twice.
                        Build(services, entry.Method, entry.Type);
                    }
                    catch (Exception)
                    {
                        // The same failure resurfaces, deterministically, on the first call — which
                        // is where the client gets an error response instead of a hung request.
                    }
                });
            }
            catch (Exception)
            {
                // Warm-up is best-effort; a failing thread pool must not kill the host.
            }
        });
    }

    /// <summary>
    /// Registers every <c>[McpServerTool]</c> method on <typeparamref name="T"/> as its own tool.
    /// </summary>
    public static IMcpServerBuilder WithTeklaTools<T>(this IMcpServerBuilder builder)
    {
        // Only the public methods of T — no assembly-wide attribute scan. Every tool is public; a private
        // helper's signature may name a host type, which reading its attributes loads under Mono.
        foreach (var method in typeof(T).GetMethods(
                     BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public))
        {
            if (method.GetCustomAttribute<McpServerToolAttribute>() is not { } attribute)
            {
                continue;
            }

            // A tool without an explicit name is built but not recorded, so HasNumberTypes returns
            // false for it.
            if (!string.IsNullOrEmpty(attribute.Name))
            {
                Registered[attribute.Name] = 0;
            }

            // Stored as a local so each factory lambda captures its own method.
            var toolMethod = method;
            lock (Methods)
            {
                Methods.Add((toolMethod, typeof(T)));
            }

            // The factory defers the costly build until DI first resolves the tool, unless the
            // prebuild got there first.
            builder.Services.AddSingleton(services => Build(services, toolMethod, typeof(T)));
        }

        return builder;
    }

    /// <summary>
    /// Serves one tool, building it on first use. The cell is per <em>method</em>, not per host.
    /// </summary>
    private static McpServerTool Build(IServiceProvider services, MethodInfo method, Type type)
    {
        // The default Lazy mode is thread-safe and caches an exception, so a failed build fails
        // the same way on every later request.
        return Built.GetOrAdd(method, m => new Lazy<McpServerTool>(() =>
        {
            if (!m.IsStatic)
            {
                // Instance methods get a fresh target for each request, created from the request's
                // services.
                return McpServerTool.Create(m, request => CreateTarget(request.Services, type), CreateOptions(services));
            }

            // Static: no target.
            return McpServerTool.Create(m, (object?)null, CreateOptions(services));
        })).Value;
    }

    /// <summary>Whether a tool of this name was registered here.</summary>
    internal static bool HasNumberTypes(string toolName) => Registered.ContainsKey(toolName);

    private static McpServerToolCreateOptions CreateOptions(IServiceProvider services)
    {
        return new McpServerToolCreateOptions
        {
            Services = services,
            SerializerOptions = ToolJson.Options,
            SchemaCreateOptions = SchemaOptions,
        };
    }

    /// <summary>
    /// Per-call instance for instance tool methods. ActivatorUtilities injects DI constructor
    /// parameters when a service provider is available.
    /// </summary>
    private static object CreateTarget(IServiceProvider? services, Type type)
    {
        if (services is not null)
        {
            // Without a provider only a parameterless constructor can be used.
            return ActivatorUtilities.CreateInstance(services, type);
        }

        return Activator.CreateInstance(type)!;
    }

    /// <summary>
    /// Gives numeric values an explicit <c>number</c> type (<c>["number", "null"]</c> for a
    /// nullable double): the value itself, the numeric properties of an object, and the items or
    /// values of a numeric collection or dictionary. The type is skipped where the schema already
    /// says something (a type, a <c>$ref</c>, an enum, a const or an anyOf).
    ///
    /// A property's description is taken from its <c>[Description]</c> attribute.
    /// </summary>
    internal static JsonNode NumberTypes(AIJsonSchemaCreateContext context, JsonNode schema)
    {
        var typeInfo = context.TypeInfo;
        // A numeric schema at the root is typed directly; nothing else applies to it.
        if (IsNumber(typeInfo.Type))
        {
            return Typed(schema, typeInfo.Type, description: null);
        }

        if (schema is not JsonObject node)
        {
            return schema;
        }

        if (typeInfo.Kind == JsonTypeInfoKind.Object)
        {
            if (node["properties"] is JsonObject properties)
            {
                foreach (var property in typeInfo.Properties)
                {
                    // Properties the schema omits or holds as null are left alone.
                    if (!IsNumber(property.PropertyType) || !properties.TryGetPropertyValue(property.Name, out var value) || value is null)
                    {
                        continue;
                    }

                    var typed = Typed(value, property.PropertyType, Description(property));
                    // Typed returns the same node when it changes nothing, so only a newly created
                    // replacement is written back.
                    if (!ReferenceEquals(typed, value))
                    {
                        properties[property.Name] = typed;
                    }
                }
            }

            return schema;
        }

        if (typeInfo.Kind is JsonTypeInfoKind.Enumerable or JsonTypeInfoKind.Dictionary
            && typeInfo.ElementType is { } element && IsNumber(element))
        {
            // A numeric collection types its "items"; a numeric dictionary types its
            // "additionalProperties".
            var keyword = typeInfo.Kind == JsonTypeInfoKind.Enumerable ? "items" : "additionalProperties";
            if (node.TryGetPropertyValue(keyword, out var inner) && inner is not null
                && !ReferenceEquals(Typed(inner, element, null), inner))
            {
                node[keyword] = Typed(inner, element, description: null);
            }
        }

        return schema;
    }

    /// <summary>
    /// Only double, double? and float count; integers and float? keep the generator's own schema.
    /// </summary>
    private static bool IsNumber(Type type) =>
        type == typeof(double) || type == typeof(double?) || type == typeof(float);

    private static string? Description(System.Text.Json.Serialization.Metadata.JsonPropertyInfo property)
    {
        return property.AttributeProvider?
            .GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), inherit: true)
            .OfType<System.ComponentModel.DescriptionAttribute>()
            .FirstOrDefault()?.Description;
    }

    private static JsonNode Typed(JsonNode schema, Type type, string? description)
    {
        // A bare `true` schema becomes an object carrying the description and the type.
        if (schema is not JsonObject node)
        {
            // Any non-object schema other than true, such as false, is returned unchanged.
            if (schema.GetValueKind() != JsonValueKind.True)
            {
                return schema;
            }

            var annotated = new JsonObject();
            if (description is not null)
            {
                annotated["description"] = description;
            }

            annotated["type"] = TypeNode();
            return annotated;
        }

        if (node.ContainsKey("type") || node.ContainsKey("$ref") || node.ContainsKey("enum") ||
            node.ContainsKey("const") || node.ContainsKey("anyOf"))
        {
            return schema;
        }

        if (description is not null && !node.ContainsKey("description"))
        {
            // The description goes first, or second after "$schema", so the key order is
            // "$schema", "description", "type".
            node.Insert(node.ContainsKey("$schema") ? 1 : 0, "description", description);
        }

        // "type" is placed right after "$schema" and "description" if present: with both, index 2.
        int index = (node.ContainsKey("$schema") ? 1 : 0) + (node.ContainsKey("description") ? 1 : 0);
        node.Insert(index, "type", TypeNode());
        return node;

        JsonNode TypeNode() => type == typeof(double?)
            ? new JsonArray("number", "null")
            : (JsonNode)JsonValue.Create("number")!;
    }
}

// Stand-in for the CAD host's Open API (Tekla.Structures.Plugins): written from the plug-in source that
// src's PluginGenerator writes, not the host's own code. Only the attributes and base classes a generated
// plug-in compiles against; no host runs a plug-in here, so nothing sets Primary, Secondaries or the inputs.
using System;
using System.Collections;
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace Tekla.Structures.Plugins
{
    /// <summary>The plug-in's name in the host's catalog.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>The plug-in's dialog: the dialog text itself.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginUserInterfaceAttribute : Attribute
    {
        public PluginUserInterfaceAttribute(string description) { Description = description; }
        public string Description { get; }
    }

    /// <summary>The dialog attribute a data field is read from.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StructuresFieldAttribute : Attribute
    {
        public StructuresFieldAttribute(string attributeName) { AttributeName = attributeName; }
        public string AttributeName { get; }
    }

    /// <summary>How many secondaries a connection takes.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SecondaryTypeAttribute : Attribute
    {
        public SecondaryTypeAttribute(ConnectionBase.SecondaryType type) { Type = type; }
        public ConnectionBase.SecondaryType Type { get; }
    }

    /// <summary>Where a connection's up direction is taken from.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PositionTypeAttribute : Attribute
    {
        public PositionTypeAttribute(PositionTypeEnum type) { Type = type; }
        public PositionTypeEnum Type { get; }
    }

    /// <summary>A connection plug-in: the host hands it the primary and the secondaries, then calls Run.</summary>
    public abstract class ConnectionBase
    {
        public enum SecondaryType { SECONDARYTYPE_ONE, SECONDARYTYPE_MULTIPLE }

        public Identifier Primary { get; set; } = new Identifier();
        public ArrayList Secondaries { get; set; } = new ArrayList();

        public abstract bool Run();
    }

    /// <summary>A component plug-in: the host calls DefineInput to pick, then Run with what was picked.</summary>
    public abstract class PluginBase
    {
        /// <summary>One picked input: a part's identifier, a point or a list of points.</summary>
        public class InputDefinition
        {
            private readonly object input;

            public InputDefinition(Identifier id) { input = id; }
            public InputDefinition(Point point) { input = point; }
            public InputDefinition(ArrayList points) { input = points; }

            public object GetInput() => input;
        }

        public abstract List<InputDefinition> DefineInput();

        public abstract bool Run(List<InputDefinition> Input);
    }
}

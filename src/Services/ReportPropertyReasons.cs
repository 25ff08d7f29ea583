using System;
using TeklaMcpServer.Semantic;

namespace TeklaMcpServer.Services
{
    /// <summary>Why a report property came back without a value, told from the attribute catalog.</summary>
    internal static class ReportPropertyReasons
    {
        /// <summary>The attribute catalog's object type of a model object.</summary>
        public static string ObjectTypeOf(string typeName, bool isPart, bool isAssembly, bool isBoltGroup, bool isWeld, bool isComponent)
        {
            if (isPart) return "PART";
            if (isAssembly) return "ASSEMBLY";
            if (isBoltGroup) return "BOLT";
            if (isWeld) return "WELD";
            if (isComponent) return "COMPONENT";
            return (typeName ?? string.Empty).ToUpperInvariant();
        }

        /// <summary>True when the attribute is text that applies to the object type, so empty text is its value.</summary>
        public static bool EmptyTextIsValue(TeklaAttribute? attribute, string objectType)
            => attribute != null
               && string.Equals(attribute.DataType, "string", StringComparison.OrdinalIgnoreCase)
               && attribute.AppliesTo(objectType);

        /// <summary>The reason a property was not read.</summary>
        public static string Explain(string name, string objectType, TeklaAttribute? attribute)
        {
            if (attribute == null)
                return $"{name} is not in the attribute catalog: misspelt, or not a report property.";
            if (!attribute.AppliesTo(objectType))
                return $"{name} is not a report property of a {objectType.ToLowerInvariant()} (it applies to {string.Join(", ", attribute.ObjectTypes)}).";
            return $"{name} has no value on this object.";
        }
    }
}

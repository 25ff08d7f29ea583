// Stand-in for the CAD host's Open API (catalogs), written from the callers in src, not the host's
// own code: the profile catalog. Library profiles come from CatalogData (and copies or imports made
// in this process); a parametric profile is parsed from its string, e.g. PL10*200 or RHS200*100*8.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tekla.Structures.Catalogs
{
    public enum ProfileItemTypeEnum
    {
        /// <summary>
        /// The host's enum has more profile types than this stub's; a type code that is not listed
        /// here gives PROFILE_UNKNOWN in this stub.
        /// </summary>
        PROFILE_UNKNOWN, PROFILE_I, PROFILE_L, PROFILE_U, PROFILE_PL, PROFILE_D, PROFILE_PD, PROFILE_P,
    }

    public enum ProfileItemSubTypeEnum
    {
        PROFILE_UNKNOWN_SUBTYPE, PROFILE_I_I, PROFILE_L_L, PROFILE_U_U, PROFILE_PL_PL, PROFILE_D_D, PROFILE_PD_PD, PROFILE_P_P,
    }

    public enum ParameterUnitType
    {
        UNITLESS, INTEGER, LENGTH, AREA, MOMENT_OF_INERTIA, SECTION_MODULUS, WEIGHT_PER_LENGTH,
    }

    public class ProfileItemParameter
    {
        public ProfileItemParameter() { }
        internal ProfileItemParameter(string property, string symbol, double value, ParameterUnitType unit)
        {
            Property = property; Symbol = symbol; Value = value; ParameterUnitType = unit;
        }

        public string Property { get; set; }
        public string Symbol { get; set; }
        public double Value { get; set; }
        public int IntegerValue { get; set; }
        public string StringValue { get; set; }
        public ParameterUnitType ParameterUnitType { get; set; } = ParameterUnitType.LENGTH;

        internal ProfileItemParameter Copy() => (ProfileItemParameter)MemberwiseClone();
    }

    public abstract class ProfileItem
    {
        public ProfileItemTypeEnum ProfileItemType { get; protected set; }
        public ProfileItemSubTypeEnum ProfileItemSubType { get; protected set; }
        public ArrayList aProfileItemParameters { get; protected set; } = new ArrayList();
        public string ParameterString { get; protected set; } = string.Empty;

        internal static ProfileItemTypeEnum TypeOf(string code) =>
            Enum.TryParse("PROFILE_" + code, out ProfileItemTypeEnum type) ? type : ProfileItemTypeEnum.PROFILE_UNKNOWN;

        internal static ProfileItemSubTypeEnum SubTypeOf(string code) =>
            Enum.TryParse("PROFILE_" + code + "_" + code, out ProfileItemSubTypeEnum sub) ? sub : ProfileItemSubTypeEnum.PROFILE_UNKNOWN_SUBTYPE;

        private static readonly Dictionary<string, string> Properties = new Dictionary<string, string>
        {
            { "h", "HEIGHT" }, { "b", "WIDTH" }, { "s", "WEB_THICKNESS" }, { "r", "ROUNDING_RADIUS_1" }, { "d", "DIAMETER" },
        };

        /// <summary>The catalog parameter of a dimension symbol for a profile type.</summary>
        internal static ProfileItemParameter Dimension(string type, string symbol, double value)
        {
            string property = symbol == "t"
                ? (type == "I" || type == "U" ? "FLANGE_THICKNESS" : type == "L" ? "THICKNESS" : "PLATE_THICKNESS")
                : Properties.TryGetValue(symbol, out var p) ? p : symbol.ToUpperInvariant();
            return new ProfileItemParameter(property, symbol, value, ParameterUnitType.LENGTH);
        }

        internal static double Value(IEnumerable<ProfileItemParameter> parameters, string symbol) =>
            parameters.FirstOrDefault(p => p.Symbol == symbol)?.Value ?? 0;
    }

    /// <summary>A profile of the library catalog, selected by its name.</summary>
    public class LibraryProfileItem : ProfileItem
    {
        public LibraryProfileItem() { }

        public string ProfileName { get; set; } = string.Empty;
        public ArrayList aProfileItemAnalysisParameters { get; private set; } = new ArrayList();

        public bool Select(string name)
        {
            var record = ProfileCatalog.Library(name);
            if (record == null) return false;
            Load(record);
            return true;
        }

        internal void Load(LibraryProfileItem record)
        {
            ProfileName = record.ProfileName;
            ProfileItemType = record.ProfileItemType;
            ProfileItemSubType = record.ProfileItemSubType;
            ParameterString = record.ParameterString;
            aProfileItemParameters = new ArrayList(record.aProfileItemParameters.OfType<ProfileItemParameter>().Select(p => p.Copy()).ToList());
            aProfileItemAnalysisParameters = new ArrayList(record.aProfileItemAnalysisParameters.OfType<ProfileItemParameter>().Select(p => p.Copy()).ToList());
        }

        /// <summary>Adds a copy of the selected profile to the catalog under a new name.</summary>
        public bool Copy(string newName)
        {
            if (string.IsNullOrWhiteSpace(newName) || string.IsNullOrEmpty(ProfileName) || ProfileCatalog.Library(newName) != null) return false;
            var copy = new LibraryProfileItem();
            copy.Load(this);
            copy.ProfileName = newName;
            ProfileCatalog.Add(copy);
            return true;
        }

        public bool ModifyProfileItemParameter(ProfileItemParameter parameter) => Replace(aProfileItemParameters, parameter);

        public bool ModifyProfileItemAnalysisParameter(ProfileItemParameter parameter) => Replace(aProfileItemAnalysisParameters, parameter);

        private static bool Replace(ArrayList list, ProfileItemParameter parameter)
        {
            if (parameter == null) return false;
            int index = list.OfType<ProfileItemParameter>().ToList().FindIndex(p => p.Property == parameter.Property);
            if (index < 0) return false;
            list[index] = parameter.Copy();
            return true;
        }

        /// <summary>Writes the selected profile's values back to its catalog entry.</summary>
        public bool Modify()
        {
            var record = ProfileCatalog.Library(ProfileName);
            if (record == null) return false;
            record.Load(this);
            return true;
        }

        /// <summary>A library profile from one catalog row: name, type, then its dimensions.</summary>
        internal static LibraryProfileItem FromRow(string[] cells)
        {
            string type = cells[1];
            string[] symbols = type == "L" ? new[] { "h", "b", "t", "r" } : new[] { "h", "b", "s", "t", "r" };
            var item = new LibraryProfileItem
            {
                ProfileName = cells[0],
                ProfileItemType = TypeOf(type),
                ProfileItemSubType = SubTypeOf(type),
                ParameterString = string.Join("*", symbols),
            };
            var dims = new List<ProfileItemParameter>();
            for (int i = 0; i < symbols.Length && i + 2 < cells.Length; i++)
                dims.Add(Dimension(type, symbols[i], double.Parse(cells[i + 2], CultureInfo.InvariantCulture)));
            item.aProfileItemParameters = new ArrayList(dims);
            item.aProfileItemAnalysisParameters = new ArrayList(SectionProperties.Of(type, dims));
            // analysis values kept in the row (symbol=value) stand instead of the computed ones
            foreach (var kept in cells.Where(c => c.Contains('=')).Select(c => c.Split('=')))
                foreach (var parameter in item.aProfileItemAnalysisParameters.OfType<ProfileItemParameter>().Where(p => p.Symbol == kept[0]))
                    parameter.Value = double.Parse(kept[1], CultureInfo.InvariantCulture);
            return item;
        }
    }

    /// <summary>A parametric profile: a prefix and the dimensions its string gives.</summary>
    public class ParametricProfileItem : ProfileItem
    {
        public ParametricProfileItem() { }
        internal ParametricProfileItem(string prefix) { ProfilePrefix = prefix; }

        public string ProfilePrefix { get; set; } = string.Empty;

        /// <summary>Reads the prefix's own entry: its type, symbols and default values.</summary>
        public bool Select()
        {
            var row = ProfileCatalog.Prefix(ProfilePrefix);
            if (row == null) return false;
            Fill(row, row.Skip(3).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToList());
            return true;
        }

        /// <summary>Reads a profile string such as PL10*200: the prefix of the catalog and its numbers.</summary>
        public bool Select(string profileName) => SelectByProfileName(profileName);

        public bool SelectByProfileName(string profileName)
        {
            var match = Regex.Match(profileName ?? string.Empty, @"^\s*([A-Za-z]+)\s*([0-9.]+(?:\s*[*Xx/]\s*[0-9.]+)*)\s*$");
            if (!match.Success) return false;
            var row = ProfileCatalog.Prefix(match.Groups[1].Value);
            if (row == null) return false;
            var numbers = Regex.Split(match.Groups[2].Value, @"\s*[*Xx/]\s*")
                .Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToList();
            int expected = row[2].Split('*').Length;
            if (numbers.Any(double.IsNaN) || numbers.Count == 0 || numbers.Count > expected) return false;
            ProfilePrefix = row[0];
            Fill(row, numbers);
            return true;
        }

        private void Fill(string[] row, List<double> numbers)
        {
            string type = row[1];
            string[] symbols = row[2].Split('*');
            ProfileItemType = TypeOf(type);
            ProfileItemSubType = SubTypeOf(type);
            ParameterString = row[2];
            var dims = new List<ProfileItemParameter>();
            for (int i = 0; i < symbols.Length && i < numbers.Count; i++)
                dims.Add(Dimension(type, symbols[i], numbers[i]));
            // A square or round section of one number takes it for its width too (SHS100*5 is 100 wide).
            if (type == "P" && numbers.Count == 2) dims.Insert(1, Dimension(type, "b", numbers[0]));
            aProfileItemParameters = new ArrayList(dims);
        }
    }

    /// <summary>Section values computed from a profile's dimensions (steel, 7850 kg/m3).</summary>
    internal static class SectionProperties
    {
        internal static List<ProfileItemParameter> Of(string type, List<ProfileItemParameter> dims)
        {
            double h = ProfileItem.Value(dims, "h"), b = ProfileItem.Value(dims, "b"), s = ProfileItem.Value(dims, "s"), t = ProfileItem.Value(dims, "t");
            double area, iy, iz;
            switch (type)
            {
                case "I":
                    area = 2 * b * t + (h - 2 * t) * s;
                    iy = (b * Math.Pow(h, 3) - (b - s) * Math.Pow(h - 2 * t, 3)) / 12;
                    iz = (2 * t * Math.Pow(b, 3) + (h - 2 * t) * Math.Pow(s, 3)) / 12;
                    break;
                case "U":
                    area = 2 * b * t + (h - 2 * t) * s;
                    iy = (b * Math.Pow(h, 3) - (b - s) * Math.Pow(h - 2 * t, 3)) / 12;
                    iz = 0;
                    break;
                case "L":
                    area = (h + b - t) * t;
                    iy = iz = 0;
                    break;
                default:
                    return new List<ProfileItemParameter>();
            }
            var result = new List<ProfileItemParameter>
            {
                new ProfileItemParameter("CROSS_SECTION_AREA", "A", area, ParameterUnitType.AREA),
                new ProfileItemParameter("WEIGHT_PER_LENGTH", "G", area * 7850e-6, ParameterUnitType.WEIGHT_PER_LENGTH),
            };
            if (iy > 0) result.Add(new ProfileItemParameter("MOMENT_OF_INERTIA_Y", "Iy", iy, ParameterUnitType.MOMENT_OF_INERTIA));
            if (iz > 0) result.Add(new ProfileItemParameter("MOMENT_OF_INERTIA_Z", "Iz", iz, ParameterUnitType.MOMENT_OF_INERTIA));
            if (iy > 0) result.Add(new ProfileItemParameter("SECTION_MODULUS_Y", "Wy", 2 * iy / h, ParameterUnitType.SECTION_MODULUS));
            if (iz > 0) result.Add(new ProfileItemParameter("SECTION_MODULUS_Z", "Wz", 2 * iz / b, ParameterUnitType.SECTION_MODULUS));
            return result;
        }
    }

    /// <summary>The profile catalog of this process: the library rows and the parametric prefixes.</summary>
    internal static class ProfileCatalog
    {
        private static readonly object Sync = new object();
        private static List<LibraryProfileItem> library;

        private static IEnumerable<string[]> Rows(string text) =>
            text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#", StringComparison.Ordinal))
                .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

        /// <summary>The open model's profile database: one row a library profile (name, type, dimensions, then its analysis values as symbol=value).</summary>
        private static string Database => Tekla.Structures.Model.ModelStore.Folder is string model ? Path.Combine(model, "profdb.bin") : null;

        private static List<LibraryProfileItem> Library()
        {
            lock (Sync)
                return library ??= Rows(Database is string file && File.Exists(file) ? File.ReadAllText(file) : CatalogData.LibraryProfiles)
                    .Select(LibraryProfileItem.FromRow).ToList();
        }

        internal static bool Save()
        {
            string file = Database;
            if (file == null) return false;
            lock (Sync)
                File.WriteAllLines(file, Library().Select(p => string.Join(" ", new[] { p.ProfileName, p.ProfileItemType.ToString().Substring("PROFILE_".Length) }
                    .Concat(p.ParameterString.Split('*').Select(symbol => ProfileItem.Value(p.aProfileItemParameters.OfType<ProfileItemParameter>(), symbol).ToString("R", CultureInfo.InvariantCulture)))
                    .Concat(p.aProfileItemAnalysisParameters.OfType<ProfileItemParameter>().Select(a => a.Symbol + "=" + a.Value.ToString("R", CultureInfo.InvariantCulture))))));
            return true;
        }

        internal static LibraryProfileItem Library(string name)
        {
            lock (Sync) return Library().FirstOrDefault(p => string.Equals(p.ProfileName, name, StringComparison.Ordinal));
        }

        internal static List<LibraryProfileItem> AllLibrary()
        {
            lock (Sync) return Library().ToList();
        }

        internal static void Add(LibraryProfileItem item)
        {
            lock (Sync)
            {
                Library().RemoveAll(p => p.ProfileName == item.ProfileName);
                Library().Add(item);
            }
        }

        internal static string[] Prefix(string prefix) =>
            Rows(CatalogData.ParametricProfiles).FirstOrDefault(r => string.Equals(r[0], prefix, StringComparison.OrdinalIgnoreCase));

        internal static List<ParametricProfileItem> AllPrefixes() =>
            Rows(CatalogData.ParametricProfiles).Select(r => new ParametricProfileItem(r[0])).ToList();

        /// <summary>Imports every .lis file of a folder: each line a profile row as in the catalog data.</summary>
        internal static bool Import(string folder)
        {
            if (!Directory.Exists(folder)) return false;
            bool any = false;
            foreach (var file in Directory.GetFiles(folder, "*.lis"))
                foreach (var row in Rows(File.ReadAllText(file)))
                {
                    if (row.Length < 4 || ProfileItem.TypeOf(row[1]) == ProfileItemTypeEnum.PROFILE_UNKNOWN) continue;
                    try { Add(LibraryProfileItem.FromRow(row)); any = true; }
                    catch (FormatException) { }
                }
            return any;
        }
    }

    public class ProfileItemEnumerator : CatalogEnumerator<ProfileItem>
    {
        internal ProfileItemEnumerator(IEnumerable<ProfileItem> items) : base(items) { }

        /// <summary>Whether each item is read in full as it is listed; the stand-in always has it at hand.</summary>
        public bool SelectInstances { get; set; } = true;
    }
}

// Stand-in for the CAD host's Open API (analysis), written from the callers in src, not the host's
// own code. The stand-in host has no analysis engine: its analysis database holds no analysis models
// (none is made by the program), so every model, part and result query answers from that empty
// store; a part read from "AnalysisPartDefaults" gets the default bar ends, both fully fixed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Analysis
{
    internal static class AnalysisStore
    {
        internal const string DefaultsName = "AnalysisPartDefaults";
        internal static readonly List<AnalysisModel> Models = new List<AnalysisModel>();
        internal static readonly List<AnalysisObject> Objects = new List<AnalysisObject>();
        internal static string ActiveModelName;

        internal static AnalysisModel Model(string name)
        {
            lock (Models) return Models.FirstOrDefault(m => string.Equals(m.AnalysisModelName, name, StringComparison.Ordinal));
        }
    }

    public class Analysis
    {
        /// <summary>
        /// Always true in this stub; in the Tekla Structures API this reports whether a running
        /// Tekla Structures session is connected.
        /// </summary>
        public bool GetConnectionStatus() => true;
        public AnalysisObjectSelector GetAnalysisObjectSelector() => new AnalysisObjectSelector();
    }

    public class AnalysisModelHandler
    {
        public AnalysisModel GetActiveModel() => AnalysisStore.ActiveModelName == null ? null : AnalysisStore.Model(AnalysisStore.ActiveModelName);
    }

    public class AnalysisObjectSelector
    {
        public AnalysisObjectEnumerator GetAnalysisModels()
        {
            lock (AnalysisStore.Models) return new AnalysisObjectEnumerator(AnalysisStore.Models.Cast<AnalysisObject>());
        }

        public AnalysisObjectEnumerator GetAllObjectsWithType(AnalysisObject.AnalysisObjectEnum type, string analysisModelName)
        {
            lock (AnalysisStore.Models)
                return new AnalysisObjectEnumerator(AnalysisStore.Objects.Where(o => o.Kind == type && o.AnalysisModelName == analysisModelName));
        }
    }

    public class AnalysisObjectEnumerator : IEnumerator
    {
        private readonly List<AnalysisObject> items;
        private int index = -1;
        internal AnalysisObjectEnumerator(IEnumerable<AnalysisObject> items) { this.items = items.ToList(); }
        public AnalysisObject Current => index >= 0 && index < items.Count ? items[index] : null;
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() => index = -1;
        public int GetSize() => items.Count;
    }

    public abstract class AnalysisObject
    {
        public enum AnalysisObjectEnum { ANALYSIS_MODEL, ANALYSIS_PART, ANALYSIS_BAR, ANALYSIS_NODE, ANALYSIS_MEMBER }

        public Identifier ID { get; set; } = new Identifier();
        public string AnalysisModelName { get; set; } = string.Empty;
        internal abstract AnalysisObjectEnum Kind { get; }

        /// <summary>Reads the object of this id (or part) in its analysis model; false when the model does not hold it.</summary>
        public virtual bool Select()
        {
            // This only checks that a matching object exists and reads nothing into this instance,
            // unlike the Tekla Structures API, whose Select fills the object's attributes.
            lock (AnalysisStore.Models)
                return AnalysisStore.Objects.Any(o => o.Kind == Kind && o.AnalysisModelName == AnalysisModelName && o.ID.ID == ID.ID);
        }
    }

    public class AnalysisModelIssue
    {
        public string Severity { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    public class AnalysisModel : AnalysisObject
    {
        public enum AnalysisMethodEnum { LINEAR, NON_LINEAR }
        public enum ConstructionMethodEnum { PHYSICAL_MEMBERS, CONNECTED_MEMBERS }
        public enum MemberAxisLocationEnum { NEUTRAL_AXIS, REFERENCE_AXIS }

        internal override AnalysisObjectEnum Kind => AnalysisObjectEnum.ANALYSIS_MODEL;

        public string FilterName { get; set; } = string.Empty;
        public string BracingFilterName { get; set; } = string.Empty;
        public string AnalysisEngine { get; set; } = string.Empty;
        public AnalysisMethodEnum AnalysisMethod { get; set; }
        public ConstructionMethodEnum ConstructionMethod { get; set; }
        public MemberAxisLocationEnum MemberAxislocation { get; set; }
        public bool MemberEndReleaseMethodByJoint { get; set; }
        public string ResultsTime { get; set; } = string.Empty;
        public bool ResultsFrozen { get; set; }
        public bool PhysicalFrozen { get; set; }
        public bool AutodetectSecondaries { get; set; }

        private AnalysisObjectEnumerator Of(AnalysisObjectEnum kind)
        {
            lock (AnalysisStore.Models) return new AnalysisObjectEnumerator(AnalysisStore.Objects.Where(o => o.Kind == kind && o.AnalysisModelName == AnalysisModelName));
        }

        public AnalysisObjectEnumerator AnalysisParts => Of(AnalysisObjectEnum.ANALYSIS_PART);
        public AnalysisObjectEnumerator AnalysisNodes => Of(AnalysisObjectEnum.ANALYSIS_NODE);
        /// <summary>
        /// These four enumerators are always empty and GetIssues always gives an empty list in this
        /// stub, whereas the Tekla Structures API returns what the analysis model holds.
        /// </summary>
        public AnalysisObjectEnumerator AnalysisNodeLinks => new AnalysisObjectEnumerator(Enumerable.Empty<AnalysisObject>());
        public AnalysisObjectEnumerator AnalysisLoadGroups => new AnalysisObjectEnumerator(Enumerable.Empty<AnalysisObject>());
        public AnalysisObjectEnumerator AnalysisLoadCombinations => new AnalysisObjectEnumerator(Enumerable.Empty<AnalysisObject>());
        public AnalysisObjectEnumerator AnalysisConnectivityRules => new AnalysisObjectEnumerator(Enumerable.Empty<AnalysisObject>());

        public List<AnalysisModelIssue> GetIssues() => new List<AnalysisModelIssue>();

        /// <summary>Reads the model of this name, optionally with its objects; false when there is none.</summary>
        public bool Select(bool withObjects)
        {
            // withObjects is ignored and only ID is copied from the stored model; the Tekla
            // Structures API reads the model's other attributes as well.
            var found = AnalysisStore.Model(AnalysisModelName);
            if (found == null) return false;
            ID = found.ID;
            return true;
        }

        public override bool Select() => Select(false);
    }

    public class AnalysisConnectivity
    {
        public enum ConnectivityEnum { FIXED, FREE, SPRING, PARTIAL }
        public ConnectivityEnum[] Connectivity { get; set; } = Enumerable.Repeat(ConnectivityEnum.FIXED, 6).ToArray();
        public double[] Spring { get; set; } = new double[6];
    }

    public class AnalysisSupport
    {
        public enum SupportEnum { FREE, FIXED, SPRING }
        public SupportEnum[] Support { get; set; } = Enumerable.Repeat(SupportEnum.FREE, 6).ToArray();
        public double[] Spring { get; set; } = new double[6];
    }

    public class AnalysisPartEnd
    {
        public enum ConditionEnum { CONNECTED, SUPPORT, SUPPORTED = SUPPORT }
        public enum EccentricityModeEnum { NONE, AUTOMATIC, USER_DEFINED }

        public ConditionEnum Condition { get; set; } = ConditionEnum.CONNECTED;
        public AnalysisConnectivity Connectivity { get; set; } = new AnalysisConnectivity();
        public AnalysisSupport Support { get; set; } = new AnalysisSupport();
        public EccentricityModeEnum EccentricityMode { get; set; }
        public Vector Eccentricity { get; set; } = new Vector(0, 0, 0);
    }

    public class AnalysisPartBarAttributes
    {
        public AnalysisPartEnd BarStartCondition { get; set; }
        public AnalysisPartEnd BarEndCondition { get; set; }
    }

    public class AnalysisPartAnalysisProperties
    {
        public enum AnalysisClassEnum { MAIN_MEMBER, SECONDARY_MEMBER, IGNORED }
        public AnalysisClassEnum AnalysisClass { get; set; }
    }

    public class AnalysisProfile
    {
        public string Name { get; set; } = string.Empty;
        public double Iyy { get; set; }
        public double Izz { get; set; }
    }

    public class AnalysisPart : AnalysisObject
    {
        public enum AnalysisTypeEnum { BEAM, COLUMN, PLATE, NONE }

        internal override AnalysisObjectEnum Kind => AnalysisObjectEnum.ANALYSIS_PART;

        public Identifier PartID { get; set; } = new Identifier();
        public AnalysisTypeEnum AnalysisType { get; set; }
        public string PartType { get; set; } = string.Empty;
        public AnalysisProfile Profile { get; set; }
        public AnalysisPartAnalysisProperties AnalysisPartAnalysisProperties { get; set; }
        public AnalysisPartBarAttributes AnalysisPartBarAttributes { get; set; }

        /// <summary>Reads the analysis part of PartID in its model; the defaults model gives both bar ends fully fixed.</summary>
        public override bool Select()
        {
            if (AnalysisModelName == AnalysisStore.DefaultsName)
            {
                AnalysisPartAnalysisProperties = new AnalysisPartAnalysisProperties();
                AnalysisPartBarAttributes = new AnalysisPartBarAttributes { BarStartCondition = new AnalysisPartEnd(), BarEndCondition = new AnalysisPartEnd() };
                return true;
            }
            lock (AnalysisStore.Models)
            {
                var found = AnalysisStore.Objects.OfType<AnalysisPart>().FirstOrDefault(p => p.AnalysisModelName == AnalysisModelName && p.PartID.ID == PartID.ID);
                if (found == null) return false;
                ID = found.ID; AnalysisType = found.AnalysisType; PartType = found.PartType; Profile = found.Profile;
                AnalysisPartAnalysisProperties = found.AnalysisPartAnalysisProperties; AnalysisPartBarAttributes = found.AnalysisPartBarAttributes;
                return true;
            }
        }

        public AnalysisObjectEnumerator GetAnalysisBars()
        {
            lock (AnalysisStore.Models)
                return new AnalysisObjectEnumerator(AnalysisStore.Objects.OfType<AnalysisBar>().Where(b => b.AnalysisModelName == AnalysisModelName && b.PartID == PartID.ID));
        }
    }

    public class AnalysisBar : AnalysisObject
    {
        internal override AnalysisObjectEnum Kind => AnalysisObjectEnum.ANALYSIS_BAR;
        internal int PartID;
        internal readonly List<AnalysisObject> Positions = new List<AnalysisObject>();
        internal readonly List<AnalysisObject> Members = new List<AnalysisObject>();

        public AnalysisPart.AnalysisTypeEnum AnalysisType { get; set; }
        public AnalysisObjectEnumerator GetPositions() => new AnalysisObjectEnumerator(Positions);
        public AnalysisObjectEnumerator GetMembers() => new AnalysisObjectEnumerator(Members);
    }

    public class AnalysisPosition : AnalysisObject
    {
        internal override AnalysisObjectEnum Kind => AnalysisObjectEnum.ANALYSIS_NODE;
        public AnalysisNode Node { get; set; }
    }

    public class AnalysisNode : AnalysisObject
    {
        internal override AnalysisObjectEnum Kind => AnalysisObjectEnum.ANALYSIS_NODE;
        public Vector Position { get; set; } = new Vector(0, 0, 0);
    }

    public class AnalysisMemberLabel
    {
        public string Prefix { get; set; } = string.Empty;
        public int Number { get; set; }
    }

    public class AnalysisMemberEnd
    {
        public AnalysisConnectivity Connectivity { get; set; } = new AnalysisConnectivity();
    }

    public class AnalysisMember : AnalysisObject
    {
        internal override AnalysisObjectEnum Kind => AnalysisObjectEnum.ANALYSIS_MEMBER;
        public AnalysisMemberLabel Label { get; set; } = new AnalysisMemberLabel();
        public AnalysisMemberEnd Start { get; set; } = new AnalysisMemberEnd();
        public AnalysisMemberEnd End { get; set; } = new AnalysisMemberEnd();
    }

    public class AnalysisResult
    {
        public enum ObjectTypeEnum { BAR, NODE, AREA }
        public enum ResultPositionEnum { ResultPositionEnum_START, ResultPositionEnum_MIDDLE, ResultPositionEnum_END }

        public string LoadCaseName { get; set; } = string.Empty;
        public string LoadCaseType { get; set; } = string.Empty;
        public string ValueType { get; set; } = string.Empty;
        public double Value { get; set; }

        private static readonly List<(ObjectTypeEnum Type, int Id, ResultPositionEnum Position, AnalysisResult Result)> Results =
            new List<(ObjectTypeEnum, int, ResultPositionEnum, AnalysisResult)>();

        public static List<int> GetResultObjectIds(ObjectTypeEnum type)
        {
            lock (Results) return Results.Where(r => r.Type == type).Select(r => r.Id).Distinct().ToList();
        }

        public static List<AnalysisResult> GetResults(ObjectTypeEnum type, int id, ResultPositionEnum position)
        {
            lock (Results) return Results.Where(r => r.Type == type && r.Id == id && r.Position == position).Select(r => r.Result).ToList();
        }
    }
}

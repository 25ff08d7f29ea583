// Stand-in for the CAD host's Open API (Tekla.Structures.Datatype): written from the callers in src, not
// the host's own code. src only names the type (to find the assembly that holds it).
namespace Tekla.Structures.Datatype
{
    /// <summary>A length in millimetres.</summary>
    public struct Distance
    {
        public Distance(double millimeters) { Millimeters = millimeters; }

        public double Millimeters { get; set; }
    }
}

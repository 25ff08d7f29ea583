/*
 * Holds one erection detail's places: the first place is the one drawn, and the remaining places
 * are listed by their At value as typical of it.
 */
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Structure
{
    public sealed class ErectionDetailGroup
    {
        public string Kind { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public List<ErectionDetailPlace> Places { get; set; } = new List<ErectionDetailPlace>();
        /// <summary>
        /// Throws ArgumentOutOfRangeException when Places is empty.
        /// </summary>
        public ErectionDetailPlace Drawn => this.Places[0];
        public List<string> TypicalFor => this.Places.Skip(1).Select(p => p.At).ToList();
    }
}

/*
 * Holds one bolt size as plain settable properties: head, nut and washer numbers, the size and
 * thread texts, and its list of lengths; the strings and the list start empty rather than null.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Services.OfficeCatalog
{
    // One bolt size with its head, nut and washer dimensions and its lengths.
    public sealed class BoltSizeRowDto
    {
        public double S { get; set; }
        public double K { get; set; }
        public double E { get; set; }
        public double Pitch { get; set; }
        public double NutM { get; set; }
        public double NutS { get; set; }
        /// <summary>
        /// Unlike the nut values, the washer values are nullable, so a size can carry no washer
        /// dimensions at all.
        /// </summary>
        public double? WasherD1 { get; set; }
        public double? WasherD2 { get; set; }
        public double? WasherH { get; set; }
        public string Size { get; set; } = string.Empty;
        public string Thread { get; set; } = string.Empty;
        public List<double> Lengths { get; set; } = new List<double>();
    }
}

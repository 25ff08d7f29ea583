using System.IO;
using System.Text;
using TeklaMcpServer.Dxf;

// In Models, where DxfReadOperations finds it, so that DwgImport's DxfReader stays ACadSharp's.
namespace TeklaMcpServer.Models;

/// <summary>
/// Reads a drawing file into a <see cref="DxfDocument"/>. DWG and binary DXF go through
/// <see cref="DwgImport"/>; an ASCII DXF takes the same reader, which reads both DXF encodings, and
/// keeps the tags of a native DXF.
/// </summary>
internal static class DxfReader
{
    private const string BinarySentinel = "AutoCAD Binary DXF";

    public static DxfDocument Read(string path, int maxEntities)
    {
        var bytes = File.ReadAllBytes(path);
        var dwg = DwgImport.IsDwg(bytes);
        var binary = dwg || bytes.Length >= BinarySentinel.Length && Encoding.ASCII.GetString(bytes, 0, BinarySentinel.Length) == BinarySentinel;
        var doc = DwgImport.Read(bytes, dwg, maxEntities);
        doc.Path = path;
        doc.SizeBytes = bytes.Length;
        if (!binary)
        {
            // A native DXF: no source format tag, and not the note that names a binary read.
            doc.SourceFormat = null;
            doc.EncodingName = "utf-8";
            doc.Notes.RemoveAt(0);
        }
        return doc;
    }
}

namespace TeklaMcpServer.Services;

using System;

/// <summary>Marks drawings this MCP server created. A drawing is only update-able afterwards if it
/// carries this mark, so the user's own drawings can never be rewritten over the wire (the EditDrawing
/// contract).</summary>
internal static class DrawingProvenance {
   public const string AttributeName = "MCP_CREATED";

   /// <summary>Stamps obj with MCP_CREATED = the current Unix time (seconds). SetUserProperty is
   /// numeric-only, so the time is stored as a number.</summary>
   public static bool TryTag(Tekla.Structures.Drawing.DatabaseObject obj, out string? error) {
      try {
         // Seconds since the Unix epoch, cast to int; any time after 1970 gives a positive value,
         // which is what IsTagged requires.
         int now = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
         // A false return is reported as an error string, not thrown, so the caller decides
         // whether an untagged drawing is fatal.
         if (obj.SetUserProperty(AttributeName, now)) {
            error = null;
            return true;
         }
         error = "SetUserProperty(" + AttributeName + ") returned false.";
         return false;
      }
      catch (Exception ex) {
         error = "SetUserProperty(" + AttributeName + ") threw: " + ex.Message;
         return false;
      }
   }

   /// <summary>True when obj carries a positive MCP_CREATED mark.</summary>
   public static bool IsTagged(Tekla.Structures.Drawing.DatabaseObject obj) {
      try {
         int value = 0;
         // A missing property leaves value at 0 and a zero or negative mark counts as untagged;
         // any exception also reads as untagged.
         return obj.GetUserProperty(AttributeName, ref value) && value > 0;
      }
      catch (Exception) {
         return false;
      }
   }
}

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TeklaMcpServer.SavedTools;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A prepared macro for one run: where the .cs is, its SHA-256, the allow-list plan that stages it into the model's macro
    /// folder, and the run's result folder.
    /// </summary>
    public sealed record PreparedDefineMacro(
        string Path,
        string Sha256,
        MacroRunPlan Plan,
        string ResultFolder);

    /// <summary>
    /// Compiles, checks, writes and plans the Define-custom-component macro. It never runs it; it writes only its own macro
    /// file and creates the run's result folder. The build checks need no Tekla type; the macro folders come from the
    /// model's XS_MACRO_DIRECTORY option (MacroCatalog).
    /// </summary>
    public static class CustomComponentDefineMacro
    {
        /// <summary>Where the macro came from, for the allow-list's source (one MCP action's allow-list entry, pinned to one SHA-256).</summary>
        public const string AllowListSource = "obdedor_custom_component action=define (the server's own macro, pinned to its SHA-256)";

        /// <summary>
        /// Compiles the macro, writes it into the model's macro folder and plans the allow-list entry (its name and bytes' SHA-256),
        /// under the model's own folder selection (MacroCatalog: the lead-in folder rule, Tekla's UTF-8+BOM files).
        /// </summary>
        public static PreparedDefineMacro Prepare(string option, CustomComponentDefineRequest request)
        {
            // the model's folder selection; the allow-list's macro folder is the first folder that exists, so the first folder of
            // the selection is where the macro's folder belongs
            var folders = MacroCatalog.WithoutLeadingMissing(MacroCatalog.SplitDirectories(option), out _);
            // MacroCatalog drops the leading folders that do not exist, so an empty list means no
            // configured folder exists and nothing has been written yet.
            if (folders.Count == 0)
            {
                throw new ModelEditValidationException("None of the XS_MACRO_DIRECTORY folders exists, so the define macro has nowhere to go.");
            }

            // check the source compiles before any model state is touched
            var fileName = CustomComponentDefine.MacroFileName(request.RunId);
            var name = CustomComponentDefine.MacroName(request.RunId);
            var source = CustomComponentDefine.GenerateMacro(request.RunId, CustomComponentDefine.EncodeRequest(request));
            // Compiled before any directory is created, so a failing build leaves neither the
            // macro folder nor the result folder behind.
            var compile = SavedToolMacroExporter.CompileCheckAkitMacro(source, fileName);
            if (!compile.Success)
            {
                throw new InvalidOperationException("The define macro does not compile, so nothing was run (a fault of this server, please report it): "
                    + string.Join(" | ", compile.Diagnostics.Take(5)));
            }

            var destinationChain = Path.Combine(folders[0].Path, "modeling", CustomComponentDefine.MacroSubfolder);
            var path = Path.Combine(destinationChain, fileName);
            // The BOM is part of the hashed bytes, so the pinned SHA-256 matches the file exactly
            // as written: a BOM prepended at hashing alone, or missed at writing alone, would make
            // the allow-list refuse the macro.
            var body = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(source)).ToArray();
            try
            {
                Directory.CreateDirectory(destinationChain);
                // The result folder is created here as well as in the macro, so Cleanup finds the
                // folder even when the macro never runs.
                Directory.CreateDirectory(request.ResultFolder);
                // CreateNew makes a second write to the same path throw instead of overwriting:
                // the file name carries only the first 12 hex digits of the run id, so a clash
                // shows up as an IOException here.
                using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                file.Write(body, 0, body.Length);
            }
            catch (Exception ex) when (IsFileFailure(ex))
            {
                throw new ModelEditValidationException("The define macro could not be written to " + path + " (" + ex.GetType().Name + ": " + ex.Message
                    + "); the first macro folder must be writable.");
            }

            // From here on the macro file exists, so any failure deletes it before rethrowing; no
            // half-planned macro stays in the model's folder.
            try
            {
                using var sha256 = SHA256.Create();
                // Lowercase hex without dashes, for example "A1-B2" becomes "a1b2", so the pin
                // compares as one 64-digit string.
                var sha = BitConverter.ToString(sha256.ComputeHash(body)).Replace("-", string.Empty).ToLowerInvariant();
                if (!MacroCatalog.TryParseMacroPath(name, out var parts, out var problem))
                {
                    // a fault of this server: the run id is validated and the subfolder is a constant, so a name that does not parse is a bug
                    throw new InvalidOperationException("The define macro's name '" + name + "' is not valid: " + problem + ".");
                }

                var allowList = new MacroAllowList(
                    new[] { new MacroAllowEntry(name, sha, false) },
                    [],
                    [],
                    AllowListSource);
                // The plan uses the same option string as above, so staging sees the same folder
                // selection that picked the write location.
                var plan = MacroCatalog.PrepareRun(option, new MacroRequest(name, parts), allowList);
                return new PreparedDefineMacro(path, sha, plan, request.ResultFolder);
            }
            catch
            {
                TryDelete(path);
                throw;
            }
        }

        /// <summary>Removes the macro from the model macro folder and the run's result folder (idempotent: never throws).</summary>
        public static void Cleanup(PreparedDefineMacro macro)
        {
            TryDelete(macro.Path);
            try
            {
                if (Directory.Exists(macro.ResultFolder))
                {
                    Directory.Delete(macro.ResultFolder, recursive: true);
                }
            }
            catch (Exception)
            {
                // a result folder that cannot be removed stays
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
                // a macro file that cannot be deleted stays
            }
        }

        private static bool IsFileFailure(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException;
        }
    }
}

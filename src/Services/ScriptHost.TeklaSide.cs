using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    public static partial class ScriptHost
    {
        /// <summary>
        /// The script host's calls into Tekla's Open API: the connection, plane restore, commit,
        /// lookups and the drawing handler, each one a separate non-inlined method.
        /// </summary>
        internal static class TeklaSide
        {
            /// <summary>
            /// The installed Tekla's assembly files: each Tekla assembly is loaded by touching one
            /// of its types, then the files of the loaded assemblies are listed; an assembly without
            /// a usable file location is looked up in the Tekla bin folder instead.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Dictionary<string, string> InstalledTeklaFiles(string teklaBin)
            {
                // Touching each type loads its assembly; a type that fails to load is skipped, and
                // its file is then looked up on disk instead.
                foreach (Func<Type> use in new Func<Type>[]
                {
                    () => typeof(Tekla.Structures.Identifier),
                    () => typeof(Tekla.Structures.Model.Model),
                    () => typeof(Tekla.Structures.Drawing.DrawingHandler),
                    () => typeof(Tekla.Structures.Geometry3d.Point),
                    () => typeof(Tekla.Structures.Datatype.Distance),
                    () => typeof(Tekla.Structures.Catalogs.CatalogHandler),
                })
                {
                    try { _ = use().Assembly; } catch (Exception) { /* the file on disk stands in */ }
                }
                var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (string name in ScriptCompiler.TeklaAssemblyNames)
                {
                    // Dynamic assemblies have no file, so they are skipped; names are compared
                    // without regard to case.
                    var assembly = assemblies.FirstOrDefault(a => !a.IsDynamic && string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
                    string location = assembly == null ? null : SafeLocation(assembly);
                    // A location that is empty or no longer exists on disk falls through to the
                    // bin-folder lookup; an assembly found neither way is left out of the map.
                    if (!string.IsNullOrEmpty(location) && System.IO.File.Exists(location)) files[name] = location;
                    else
                    {
                        string installed = TeklaInstalledAssemblies.Find(teklaBin, name);
                        if (installed != null) files[name] = installed;
                    }
                }
                return files;
            }

            private static string SafeLocation(System.Reflection.Assembly assembly)
            {
                // Reading Location can throw for some assemblies; that is treated as having no
                // location.
                try { return assembly.Location; } catch (Exception) { return null; }
            }

            private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

            /// <summary>
            /// Connects to Tekla's Open API. GetConnectionStatus can block while Tekla is busy, so
            /// the call is given a bounded wait on a worker thread, then reported plainly.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static object Connect()
            {
                var model = new Tekla.Structures.Model.Model();
                Task<bool> status = Task.Run(() => model.GetConnectionStatus());
                // A timeout leaves the worker task running, since it is only waited on and not
                // stopped.
                if (!status.Wait(ConnectTimeout))
                    throw new InvalidOperationException("The script host could not reach Tekla Structures within " + ConnectTimeout.TotalSeconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s (GetConnectionStatus did not return). A second Open API client process may not be accepted by this Tekla version; nothing was run.");
                if (!status.Result)
                    throw new InvalidOperationException("The script host is not connected to Tekla Structures (GetConnectionStatus returned false): Tekla must be running with a model open in this Windows session (session " + Process.GetCurrentProcess().SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "). Nothing was run.");
                return model;
            }

            /// <summary>Throws when a Tekla macro is running; checked after connecting for a writing run and right before the commit.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void ThrowIfMacroRunning()
            {
                MacroGuard.ThrowIfMacroRunning();
            }

            /// <summary>
            /// Runs the body in Tekla's global work plane and attaches a warning to the result
            /// when the user's work plane was not restored.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void RunInGlobalPlane(object model, Func<int> body, ScriptHostResult result)
            {
                GlobalPlaneLog.Reset();
                GlobalPlane.Run((Tekla.Structures.Model.Model)model, body);
                GlobalPlaneLog.AttachRestoreWarning(result);
            }

            /// <summary>
            /// Captures the current work plane and returns the action that restores it, reporting
            /// how the restore went.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Func<string> CapturePlaneRestore(object model)
            {
                var handler = ((Tekla.Structures.Model.Model)model).GetWorkPlaneHandler();
                Tekla.Structures.Model.TransformationPlane original = handler.GetCurrentTransformationPlane();
                // The handler and plane are captured now, so the restore goes back to the plane
                // that was current before the run.
                return () =>
                {
                    try
                    {
                        // The restore never throws; every outcome, including an exception, comes
                        // back as a status text.
                        return handler.SetCurrentTransformationPlane(original)
                            ? "restored by the time-limit watchdog"
                            : "NOT restored: Tekla refused (SetCurrentTransformationPlane returned false); it may now be the global plane";
                    }
                    catch (Exception ex) { return "NOT restored (" + ex.GetType().Name + ": " + ex.Message + "); it may now be the global plane"; }
                };
            }

            /// <summary>Commits the model's changes with the given message.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Commit(object model, string message)
            {
                return ((Tekla.Structures.Model.Model)model).CommitChanges(message);
            }

            /// <summary>Resolves a GUID or decimal model id to the model's object.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static object Resolve(object model, string identifier, out string error)
            {
                return ModelEditOperations.Resolve((Tekla.Structures.Model.Model)model, identifier, out error);
            }

            /// <summary>The currently selected objects as a plain list.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static object Selected()
            {
                var objects = new List<Tekla.Structures.Model.ModelObject>();
                Tekla.Structures.Model.ModelObjectEnumerator enumerator = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
                while (enumerator.MoveNext())
                {
                    // Null entries from the enumerator are dropped.
                    if (enumerator.Current != null) objects.Add(enumerator.Current);
                }
                return objects;
            }

            /// <summary>A new drawing handler.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static object NewDrawingHandler()
            {
                return new Tekla.Structures.Drawing.DrawingHandler();
            }

        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>Turns an exception thrown by a script into a readable error with an origin.</summary>
    internal static class ScriptExceptions
    {
        public static ScriptExceptionDto Describe(Exception exception)
        {
            // Look at the exception the script actually wrote, not at the reflection wrapper around it.
            Exception inner = exception;
            // Only single-inner AggregateExceptions are unwrapped; one with several inner
            // exceptions is reported as it is.
            while (inner.InnerException != null &&
                   (inner is TargetInvocationException ||
                    (inner is AggregateException && ((AggregateException)inner).InnerExceptions.Count == 1)))
            {
                inner = inner.InnerException;
            }

            int? line = null;
            string origin = null;
            var stack = new List<string>();
            try
            {
                // True asks for file and line info, which script frames carry when the script was
                // compiled with debug information.
                var trace = new StackTrace(inner, true);
                StackFrame[] frames = trace.GetFrames() ?? Array.Empty<StackFrame>();
                for (int index = 0; index < frames.Length; index++)
                {
                    StackFrame frame = frames[index];
                    MethodBase method = frame.GetMethod();
                    bool scriptFrame = IsScriptFrame(frame, method);

                    // Only the frame where the exception was thrown can set the origin, and only
                    // when that frame is outside the script.
                    if (index == 0 && !scriptFrame)
                    {
                        // Where the exception was thrown when that is outside the script, for example a Tekla API method.
                        Type declaringType = method == null ? null : method.DeclaringType;
                        if (declaringType != null) origin = declaringType.FullName + "." + method.Name;
                    }
                    if (!scriptFrame) continue;

                    int lineNumber = frame.GetFileLineNumber();
                    // Frames without a line number are skipped, so line is the innermost script
                    // line that has one.
                    if (lineNumber <= 0) continue;
                    if (line == null) line = lineNumber;
                    string methodName = method == null ? "?" : method.Name;
                    // Compiler-generated names (lambdas, async state machines) are reported by
                    // line alone, as they mean nothing to the script's author.
                    stack.Add(methodName.Contains("<") || methodName == "MoveNext"
                        ? String.Format(CultureInfo.InvariantCulture, "line {0}", lineNumber)
                        : String.Format(CultureInfo.InvariantCulture, "line {0} in {1}", lineNumber, methodName));
                }
            }
            catch (Exception)
            {
                // The exception itself is still worth reporting without its stack.
            }

            return new ScriptExceptionDto(inner.GetType().FullName ?? inner.GetType().Name, inner.Message, line, origin,
                stack.Count == 0 ? null : stack);
        }

        private static bool IsScriptFrame(StackFrame frame, MethodBase method)
        {
            string file = frame.GetFileName();
            // A frame whose source file ends in script.csx counts as script regardless of its
            // assembly.
            if (!String.IsNullOrEmpty(file) && file.EndsWith("script.csx", StringComparison.OrdinalIgnoreCase)) return true;
            // Compiled script assemblies are dynamic or carry the scripting prefix; everything else is the host or a library.
            Assembly assembly = method == null ? null : method.DeclaringType?.Assembly;
            if (assembly == null) return false;
            if (assembly.IsDynamic) return true;
            string name = assembly.GetName().Name ?? String.Empty;
            return name.StartsWith("ℛ", StringComparison.Ordinal);
        }
    }
}

using System;
using System.Reflection;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Moves folders and files to the Windows Recycle Bin through
    /// Microsoft.VisualBasic.dll's FileSystem methods, loaded by reflection so
    /// the build needs no reference to it. The overloads with an UIOption and a
    /// RecycleOption argument are the ones that send an item to the Recycle Bin
    /// instead of deleting it.
    /// </summary>
    internal static class RecycleBin
    {
        /// <summary>
        /// Resolved on first use only. If the assembly or a method cannot be found, Lazy caches
        /// that exception and every later delete throws it again.
        /// </summary>
        private static readonly Lazy<(MethodInfo DeleteDirectory, MethodInfo DeleteFile, object UiOption, object RecycleOption)>
            Api = new Lazy<(MethodInfo, MethodInfo, object, object)>(Resolve);

        /// <summary>
        /// Deletes recursively into the Recycle Bin; only error dialogs are shown.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            Call(Api.Value.DeleteDirectory, path);
        }

        public static void DeleteFile(string path)
        {
            Call(Api.Value.DeleteFile, path);
        }

        private static void Call(MethodInfo method, string path)
        {
            try
            {
                // The argument order matches the overload's signature: path, UIOption, then
                // RecycleOption.
                method.Invoke(null, new[] { path, Api.Value.UiOption, Api.Value.RecycleOption });
            }
            catch (TargetInvocationException wrapped) when (wrapped.InnerException != null)
            {
                // The inner exception is rethrown so callers see the real IO or cancel exception
                // rather than the reflection wrapper. The original stack trace is lost.
                throw wrapped.InnerException;
            }
        }

        private static (MethodInfo, MethodInfo, object, object) Resolve()
        {
            // Microsoft.VisualBasic.dll.
            var vb = Assembly.Load("Microsoft.VisualBasic, Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            var fileSystem = vb.GetType("Microsoft.VisualBasic.FileIO.FileSystem", true);
            var uiOption = vb.GetType("Microsoft.VisualBasic.FileIO.UIOption", true);
            var recycleOption = vb.GetType("Microsoft.VisualBasic.FileIO.RecycleOption", true);
            var signature = new[] { typeof(string), uiOption, recycleOption };
            return (
                fileSystem.GetMethod("DeleteDirectory", signature) ?? throw new MissingMethodException("FileSystem.DeleteDirectory"),
                fileSystem.GetMethod("DeleteFile", signature) ?? throw new MissingMethodException("FileSystem.DeleteFile"),
                Enum.Parse(uiOption, "OnlyErrorDialogs"),
                Enum.Parse(recycleOption, "SendToRecycleBin"));
        }
    }
}

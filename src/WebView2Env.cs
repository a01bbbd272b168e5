/*
 * Builds a CoreWebView2Environment by loading the WebView2Loader.dll under the add-on's
 * runtimes\win-x64\native folder, calling its CreateCoreWebView2EnvironmentWithOptions export
 * directly, and wrapping the returned COM object with the SDK's non-public
 * CoreWebView2Environment(object) constructor. If the library, the export or that constructor
 * cannot be obtained, it logs the error and uses CoreWebView2Environment.CreateAsync instead. On
 * the direct path, completion arrives through a COM callback that EnvironmentCompletedHandler
 * turns into a Task. A missing runtime reported by either path surfaces as
 * RuntimeMissingException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Zennedex.CalligraphyMaker
{
    /// <summary>
    /// Creates the WebView2 environment through the add-on's own WebView2Loader.dll,
    /// falling back to the SDK loader when that copy cannot be used.
    /// </summary>
    internal static class WebView2Env
    {
        /// <summary>
        /// Both the direct call's return value and the completion callback map this HRESULT to
        /// RuntimeMissingException; other failures keep their own exception.
        /// </summary>
        private const int HrFileNotFound = unchecked((int)0x80070002);

        /// <summary>
        /// Lets callers catch one type for a missing runtime, whichever loading path ran; the
        /// original error stays as InnerException.
        /// </summary>
        public class RuntimeMissingException : Exception
        {
            public RuntimeMissingException(Exception inner)
                : base("The Microsoft Edge WebView2 Runtime is not installed.", inner) { }
        }

        public static async Task<CoreWebView2Environment> CreateAsync(
            string addonDir, string userDataFolder)
        {
            string ours = Path.Combine(addonDir, "runtimes", "win-x64", "native",
                "WebView2Loader.dll");
            // Diagnostic only: it records a WebView2Loader.dll that the process already holds from
            // another path, and any failure inside it is logged and ignored.
            LogForeignLoader(ours);

            CreateEnvironmentFn fn;
            ConstructorInfo wrap;
            // Only the setup steps sit in this try, so a failure here selects the SDK loader,
            // while errors from the creation call below reach the caller.
            try
            {
                // The module is not freed here, so the function pointer taken from it stays valid
                // after this method returns.
                IntPtr module = LoadLibrary(ours);
                if (module == IntPtr.Zero)
                    throw new DllNotFoundException(ours +
                        " (Win32 error " + Marshal.GetLastWin32Error() + ")");
                IntPtr proc = GetProcAddress(module, "CreateCoreWebView2EnvironmentWithOptions");
                if (proc == IntPtr.Zero)
                    throw new EntryPointNotFoundException(
                        "CreateCoreWebView2EnvironmentWithOptions in " + ours);

                fn = (CreateEnvironmentFn)Marshal.GetDelegateForFunctionPointer(
                    proc, typeof(CreateEnvironmentFn));

                // Wrapping the raw COM object through this constructor gives an ordinary SDK
                // environment object; if this SDK build lacks the constructor, the result is null
                // and the fallback is used.
                wrap = typeof(CoreWebView2Environment).GetConstructor(
                    BindingFlags.NonPublic | BindingFlags.Instance, null,
                    new[] { typeof(object) }, null);
                if (wrap == null)
                    throw new MissingMethodException("CoreWebView2Environment(object)");
            }
            catch (Exception ex)
            {
                Log.Error("WebView2 direct loader unavailable, using the SDK loader", ex);
                try
                {
                    // A null browser folder lets the SDK find the installed runtime; only its
                    // runtime-not-found exception is translated, and other errors propagate.
                    return await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                }
                catch (WebView2RuntimeNotFoundException ex2)
                {
                    throw new RuntimeMissingException(ex2);
                }
            }

            var handler = new EnvironmentCompletedHandler();
            // Under COM reference rules, the callee adds its own reference to a handler it keeps,
            // so this local reference is released once the call returns or throws.
            IntPtr comHandler = Marshal.GetComInterfaceForObject(handler,
                typeof(ICoreWebView2CreateEnvironmentCompleted));
            int hr;
            try
            {
                // A null browser folder and a zero options pointer request the defaults; the
                // HRESULT reports only immediate failures, and the environment itself arrives
                // through the handler.
                hr = fn(null, userDataFolder, IntPtr.Zero, comHandler);
            }
            finally
            {
                Marshal.Release(comHandler);
            }

            if (hr == HrFileNotFound)
                throw new RuntimeMissingException(Marshal.GetExceptionForHR(hr));
            // Throws for any other failing HRESULT, while success codes pass through.
            Marshal.ThrowExceptionForHR(hr);

            // Resumes once the handler's Invoke runs; an exception set there is rethrown here.
            object created = await handler.Task;
            Log.Write("WebView2 environment created via " + ours);
            return (CoreWebView2Environment)wrap.Invoke(new object[] { created });
        }

        private sealed class EnvironmentCompletedHandler : ICoreWebView2CreateEnvironmentCompleted
        {
            private readonly TaskCompletionSource<object> _tcs = new TaskCompletionSource<object>();
            public Task<object> Task { get { return _tcs.Task; } }

            /// <summary>
            /// The checks run in order: the missing-runtime code, then any other negative HRESULT,
            /// then success with no object. The TrySet calls keep a repeated callback from
            /// throwing.
            /// </summary>
            public void Invoke(int errorCode, object environment)
            {
                if (errorCode == HrFileNotFound)
                    _tcs.TrySetException(new RuntimeMissingException(
                        Marshal.GetExceptionForHR(errorCode)));
                else if (errorCode < 0)
                    _tcs.TrySetException(Marshal.GetExceptionForHR(errorCode));
                else if (environment == null)
                    _tcs.TrySetException(new InvalidOperationException(
                        "WebView2 returned no environment"));
                else
                    _tcs.TrySetResult(environment);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateEnvironmentFn(
            [MarshalAs(UnmanagedType.LPWStr)] string browserExecutableFolder,
            [MarshalAs(UnmanagedType.LPWStr)] string userDataFolder,
            IntPtr environmentOptions,
            IntPtr completedHandler);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetModuleFileName(IntPtr module, StringBuilder path, int size);

        private static void LogForeignLoader(string ours)
        {
            try
            {
                IntPtr existing = GetModuleHandle("WebView2Loader.dll");
                if (existing == IntPtr.Zero) return;

                var path = new StringBuilder(1024);
                // A zero return means the path could not be read, so nothing is logged.
                if (GetModuleFileName(existing, path, path.Capacity) == 0) return;
                string found = path.ToString();
                // Comparing full paths case-insensitively keeps the add-on's own copy, if already
                // loaded, from being reported.
                if (string.Equals(Path.GetFullPath(found), Path.GetFullPath(ours),
                    StringComparison.OrdinalIgnoreCase))
                    return;

                Log.Write("host already holds " + found + " (" +
                    FileVersionInfo.GetVersionInfo(found).FileVersion + ")");
            }
            catch (Exception ex)
            {
                Log.Error("loader probe", ex);
            }
        }
    }

    // COM completion interface for CreateCoreWebView2EnvironmentWithOptions.
    [ComImport]
    [Guid("4E8A3389-C9D8-4BD2-B6B5-124FEE6CC14D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface ICoreWebView2CreateEnvironmentCompleted
    {
        /// <summary>
        /// The HRESULT arrives as a plain int, so EnvironmentCompletedHandler.Invoke decides how to
        /// fail the task instead of the interop layer throwing.
        /// </summary>
        void Invoke([MarshalAs(UnmanagedType.Error)] int errorCode,
            [MarshalAs(UnmanagedType.IUnknown)] object environment);
    }
}

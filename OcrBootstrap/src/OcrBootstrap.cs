/*
 * Checks that the C++ runtime and ONNX Runtime native libraries sit in the application folder and
 * actually load from there, then loads the managed ONNX wrapper and the main assembly, and either
 * reports readiness or runs that assembly's entry point. Each check runs in a fixed order and
 * stops at its first failure, which `Fail` reports as one `FP-CRT` line on standard error with
 * exit code 14. Loader error codes come from Win32 last-error values, literal markers or exception
 * HResults via `ErrorCode`.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

internal static class OcrBootstrap
{
    private const uint SearchLoadedDllDirectory = 0x00000100;
    private const uint SearchSystem32 = 0x00000800;
    /// <summary>
    /// Restricts dependency search to System32 and the loading DLL's own folder, so the current
    /// directory and PATH are not searched.
    /// </summary>
    private const uint PrivateLibrarySearch = SearchSystem32 | SearchLoadedDllDirectory;
    /// <summary>
    /// Suppresses the system's critical-error and open-file dialogs, so load failures come back as
    /// error codes instead of blocking on a message box.
    /// </summary>
    private const uint DisableErrorDialogs = 0x8003;
    private const int BadRuntime = 14;

    [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(
        string fileName,
        IntPtr reserved,
        uint flags);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleFileName", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetModuleFileName(
        IntPtr module,
        StringBuilder fileName,
        uint size);

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, SetLastError = true)]
    private static extern IntPtr GetProcAddress(
        IntPtr module,
        string procedureName);

    [DllImport("kernel32.dll", EntryPoint = "SetErrorMode", ExactSpelling = true)]
    private static extern uint SetErrorMode(uint mode);

    [STAThread]
    private static int Main(
        string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        SetErrorMode(DisableErrorDialogs);

        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // 64-bit processes also need `vcruntime140_1.dll`. The list is walked in order, and the
        // first file that fails ends the run.
        string[] names = Environment.Is64BitProcess
            ? new[]
            {
                "vcruntime140.dll",
                "vcruntime140_1.dll",
                "msvcp140.dll",
                "msvcp140_1.dll",
                "onnxruntime.dll"
            }
            : new[]
            {
                "vcruntime140.dll",
                "msvcp140.dll",
                "msvcp140_1.dll",
                "onnxruntime.dll"
            };

        foreach (string name in names)
        {
            string path = Path.Combine(baseDirectory, name);
            if (!File.Exists(path))
            {
                // "2" marks a file absent from the folder, before any load is tried.
                return Fail(name, "2");
            }

            IntPtr handle = LoadLibraryEx(
                path,
                IntPtr.Zero,
                PrivateLibrarySearch);
            if (handle == IntPtr.Zero)
            {
                return Fail(
                    name,
                    Marshal.GetLastWin32Error()
                          .ToString(CultureInfo.InvariantCulture));
            }

            // 32768 characters is enough for an extended-length path. A return value equal to the
            // capacity means the path was truncated, which the next check rejects.
            var modulePath = new StringBuilder(32768);
            uint length = GetModuleFileName(handle, modulePath, (uint)modulePath.Capacity);
            // Compares the loaded module's actual file with the expected one, ignoring case. A
            // module resolved from another location is reported as "PATH".
            if (length == 0 ||
                length >= modulePath.Capacity ||
                !string.Equals(
                    Path.GetFullPath(modulePath.ToString()),
                    Path.GetFullPath(path),
                    StringComparison.OrdinalIgnoreCase))
            {
                return Fail(name, "PATH");
            }

            // "127" here means `onnxruntime.dll` loaded but lacks the `OrtGetApiBase` export.
            if (name == "onnxruntime.dll" &&
                GetProcAddress(handle, "OrtGetApiBase") == IntPtr.Zero)
            {
                return Fail(name, "127");
            }
        }

        try
        {
            Assembly onnx = Assembly.LoadFrom(
                Path.Combine(baseDirectory, "Microsoft.ML.OnnxRuntime.dll"));
            Type env = onnx.GetType(
                "Microsoft.ML.OnnxRuntime.OrtEnv",
                true);
            // Calling the static `Instance` method forces the native environment to initialise
            // now. If the method is missing, the resulting null dereference is caught below and
            // reported through its HResult.
            env.GetMethod(
                "Instance",
                BindingFlags.Public | BindingFlags.Static,
                null,
                Type.EmptyTypes,
                null).Invoke(null, null);
        }
        catch (Exception error)
        {
            return Fail(
                "Microsoft.ML.OnnxRuntime.dll",
                ErrorCode(error.GetBaseException()));
        }

        MethodInfo entry;
        try
        {
            Assembly application = Assembly.LoadFrom(
                Path.Combine(baseDirectory, "RecognizeFormula.Core.exe"));
            entry = application.EntryPoint;
            if (entry == null)
            {
                return Fail("RecognizeFormula.Core.exe", "127");
            }
        }
        catch (Exception error)
        {
            return Fail(
                "RecognizeFormula.Core.exe",
                ErrorCode(error.GetBaseException()));
        }

        // The runtime check returns only after the main assembly has also loaded and exposed an
        // entry point, so "OK" covers that step too.
        if (args.Length == 1 &&
            args[0] == "--check-runtime")
        {
            Console.WriteLine(
                Environment.Is64BitProcess ? "OK x64" : "OK x86");
            return 0;
        }

        try
        {
            return (int)entry.Invoke(null, new object[] { args });
        }
        catch (TargetInvocationException failure)
        {
            Exception error = failure.GetBaseException();
            // Only loader-type failures from inside the application become `FP-CRT` reports. Any
            // other exception prints its message and yields exit code 1.
            if (error is DllNotFoundException ||
                error is EntryPointNotFoundException ||
                error is BadImageFormatException ||
                error is FileLoadException)
            {
                return Fail(
                    "RecognizeFormula.Core.exe",
                    ErrorCode(error));
            }

            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>
    /// For example, an HResult of -2147467261 becomes "0x80004003". A missing file always gives
    /// "2", matching the native check.
    /// </summary>
    private static string ErrorCode(Exception error)
    {
        return error is FileNotFoundException
            ? "2"
            : "0x"
              + error.HResult.ToString(
                    "X8",
                    CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// For example, `Fail("onnxruntime.dll", "2")` writes `FP-CRT: onnxruntime.dll (2)` and returns
    /// 14.
    /// </summary>
    private static int Fail(
        string file,
        string code)
    {
        Console.Error.WriteLine(
            "FP-CRT: " + file + " (" + code + ")");
        return BadRuntime;
    }
}

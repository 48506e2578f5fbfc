/*
 * Installs or removes the plug-in for one selected Solver.exe. Main reads the flags and finds
 * Solver.exe from a running process, from known folders, from the uninstall registry keys or from
 * a file dialog. It checks the Windows version and the Solver assembly version, then does the work
 * while holding a per-session named mutex. Install checks the embedded zip against the SHA-256
 * hashes in its manifest, unpacks it into a staging folder and renames that into place. The
 * previous copy is kept aside so it can be put back on failure, and a per-version config file is
 * then written. Last, it runs the bundled recognizer's runtime check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

static class Setup
{
    const string Title = "Formula Paste 1.5.2.8";
    const string Release = "1.5.2.8";
    const string PluginId = "3df843be-2647-4f78-9649-c47097f1c19a";
    const string PluginDll = "FormulaPaste.dll";
    /// <summary>
    /// Worked out once at startup from the UI culture; every call to Text picks its message from
    /// this flag.
    /// </summary>
    static readonly bool Russian = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
    /// <summary>
    /// Both the dialog path and the automatic search reject any Solver assembly older than this.
    /// </summary>
    static readonly Version MinimumSolver = new Version(1, 5, 0, 9678);
    [DllImport("ntdll.dll", ExactSpelling = true)]
    static extern int RtlGetVersion(IntPtr version);
    /// <summary>
    /// Allocates a 276-byte buffer and stores that size in its first field before the call, as
    /// RtlGetVersion requires. The major version is read at offset 4. A nonzero status counts as
    /// unsupported.
    /// </summary>
    static bool IsSupportedWindows()
    {
        IntPtr info = Marshal.AllocHGlobal(276);
        try
        {
            Marshal.WriteInt32(info, 276);
            return RtlGetVersion(info) == 0 && Marshal.ReadInt32(info, 4) >= 10;
        }
        finally { Marshal.FreeHGlobal(info); }
    }
    [STAThread]
    static int Main(string[] args)
    {
        // The flags are read in a fixed order: --quiet, then --uninstall, then --solver PATH. For
        // example "--uninstall --quiet" sets uninstall, leaves "--quiet" unread and ends in the
        // usage error.
        int arg = 0; bool quiet = arg < args.Length && args[arg] == "--quiet";
        if (quiet) arg++;
        bool uninstall = arg < args.Length && args[arg] == "--uninstall";
        if (uninstall) arg++;
        try
        {
            string solver;
            // FindSolver returns null when it finds no candidate, or more than one.
            if (args.Length == arg) solver = FindSolver();
            else if (args.Length == arg + 2 && args[arg] == "--solver") solver = Path.GetFullPath(args[arg + 1]);
            else throw new ArgumentException("Usage: FormulaPaste-Setup.exe [--quiet] [--uninstall] [--solver PATH]");
            // Removal skips the Windows check, so an unsupported system can still uninstall.
            if (!uninstall && !IsSupportedWindows()) throw new PlatformNotSupportedException(Text("Для установки Formula Paste нужна Windows 10 или 11.", "Formula Paste requires Windows 10 or Windows 11."));
            if (!quiet)
            {
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                // In quiet mode a null solver stays null. SolverVersion then returns null, and the
                // run fails with the "install SMath first" message.
                if (solver == null)
                {
                    using (OpenFileDialog dialog = new OpenFileDialog()) {
                        dialog.Title = Text("Укажите Solver.exe из SMath Studio 1.5.0.9678 или новее", "Select Solver.exe from SMath Studio 1.5.0.9678 or newer");
                        dialog.Filter = "SMath Solver (Solver.exe)|Solver.exe";
                        if (dialog.ShowDialog() != DialogResult.OK) return 1;
                        solver = dialog.FileName; }
                }
            }
            Version solverVersion = SolverVersion(solver);
            if (solverVersion == null || solverVersion < MinimumSolver) throw new InvalidOperationException(Text("Сначала установите SMath Studio 1.5.0.9678 или новее.", "Install SMath Studio 1.5.0.9678 or newer first."));
            string status = null, log = null; bool works = false;
            // The Local\ prefix limits the mutex to the current logon session. An abandoned mutex
            // means the last holder died, so it counts as acquired. ReleaseMutex runs only after a
            // successful wait.
            using (Mutex mutex = new Mutex(false, @"Local\FormulaPasteSetup-" + PluginId))
            {
                bool owned;
                try { owned = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new IOException(Text("Установка уже выполняется.", "An installation is already running."));
                try
                {
                    if (uninstall) { Remove(solver); WriteLog("Removed Formula Paste from " + SettingsFolder(solver)); }
                    else { string installed = Install(solver, solverVersion); status = VerifyOcr(installed, out works);
                        log = WriteLog("Installed Formula Paste " + Release + Environment.NewLine + "SMath " + solverVersion + " | " + SettingsFolder(solver) + Environment.NewLine + status); }
                }
                finally { mutex.ReleaseMutex(); }
            }
            if (uninstall)
            {
                if (!quiet) MessageBox.Show(Text("Плагин удалён из выбранного профиля SMath.", "Formula Paste was removed from the selected SMath profile."), Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            if (!quiet) {
                if (works) MessageBox.Show(Text("Готово. Откройте SMath заново. Команда находится в меню «Вставка».", "Installed. Reopen SMath and use the Insert menu."), Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                else MessageBox.Show(Text("Плагин установлен. Вставка текста доступна. Проверка распознавания изображений не прошла.", "The plug-in is installed and can import text. The image recognition check failed.") + Environment.NewLine + status + (log == null ? "" : Environment.NewLine + log), Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            // Exit codes: 0 when installed and the recognizer check passed, 2 when installed but
            // the check failed, 1 on any error or a cancelled dialog.
            return works ? 0 : 2;
        }
        catch (Exception error)
        {
            // The full exception text goes to the log. The short message shown to the user gets
            // the log path appended only if the log was written.
            string log = WriteLog(error.ToString());
            string message = error.Message;
            if (error is PathTooLongException) message = Text("Слишком длинный путь к SMath. Используйте более короткий путь к папке программы.", "The path to SMath is too long. Use a shorter path to the program folder.");
            else if (error is UnauthorizedAccessException) message = Text("Нет доступа к папке плагина. Для переносимого SMath выберите доступную для записи папку.", "The plug-in folder is not writable. For portable SMath, use a writable location.");
            if (!quiet) MessageBox.Show(message + (log == null ? "" : Environment.NewLine + log), Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
    /// <summary>
    /// A portable.version file beside Solver.exe makes the program folder the profile; otherwise
    /// the profile is SMath under the roaming AppData folder. Install, Remove and the
    /// running-process check all resolve the profile this way.
    /// </summary>
    static string SettingsFolder(string solver)
    {
        string dir = Path.GetDirectoryName(solver);
        return File.Exists(Path.Combine(dir, "portable.version")) ? dir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SMath");
    }
    static void Remove(string solver)
    {
        string folder = SettingsFolder(solver);
        // Refuses to uninstall while a Solver process in this session uses the same profile. If a
        // process's module path cannot be read, candidate is null and the removal is refused too.
        // A process that has already exited is skipped.
        int session; using (Process self = Process.GetCurrentProcess()) session = self.SessionId;
        foreach (Process process in Process.GetProcessesByName("Solver")) using (process)
        {
            string candidate;
            try { if (process.SessionId != session) continue; candidate = process.MainModule.FileName; } catch (InvalidOperationException) { continue; } catch (System.ComponentModel.Win32Exception) { candidate = null; } catch (NotSupportedException) { candidate = null; }
            if (candidate == null || String.Equals(SettingsFolder(candidate), folder, StringComparison.OrdinalIgnoreCase)) throw new IOException(Text("Закройте SMath перед удалением Formula Paste.", "Close SMath before uninstalling Formula Paste."));
        }
        string plugins = Path.Combine(folder, "extensions", "plugins");
        string installed = Path.Combine(plugins, PluginId);
        string tombstone = Path.Combine(folder, ".fp-removed-" + PluginId);
        string rollback = Path.Combine(folder, ".fp-rollback-" + Release);
        // Stops if any of these directories is a reparse point, such as a junction or symbolic
        // link. This keeps the recursive deletes below from running on a redirected location.
        foreach (string path in new[] { plugins, installed, tombstone, rollback })
            if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException(Text("Путь к папке плагина перенаправлен. Уточните папку профиля SMath.", "The plug-in directory is redirected. Check the SMath profile location."));
        // The plug-in folder is renamed to the tombstone first, so it leaves the plugins path even
        // if the recursive delete later fails partway. An old tombstone is cleared first because
        // Directory.Move fails when the destination exists.
        if (Directory.Exists(installed)) {
            if (Directory.Exists(tombstone)) Directory.Delete(tombstone, true);
            MoveInstallDirectory(installed, tombstone); }
        if (Directory.Exists(tombstone)) Directory.Delete(tombstone, true);
        if (Directory.Exists(rollback)) Directory.Delete(rollback, true);
    }
    /// <summary>
    /// Returns the versioned install folder. Any exception is rethrown after the folders are put
    /// back as they were.
    /// </summary>
    static string Install(string solver, Version solverVersion)
    {
        string folder = SettingsFolder(solver);
        string pluginsFolder = Path.Combine(folder, "extensions", "plugins");
        string target = Path.Combine(pluginsFolder, PluginId);
        Directory.CreateDirectory(target);
        // The random token makes the staging folder and the staging config file unique to this
        // run.
        string token = Guid.NewGuid().ToString("N");
        string install = Path.Combine(target, Release);
        string stage = Path.Combine(folder, ".fp-" + token);
        string rollback = Path.Combine(folder, ".fp-rollback-" + Release);
        // One config file per Solver version, with dots swapped for underscores. For example,
        // 1.5.0.9678 gives config.1_5_0_9678.ini.
        string config = Path.Combine(target, "config." + solverVersion.ToString().Replace('.', '_') + ".ini");
        // The first line of an existing config is read as the registered version. Only a strictly
        // greater version stops the run; an equal or unparsable line lets it continue.
        if (File.Exists(config)) using (StreamReader reader = File.OpenText(config)) { Version registered; if (Version.TryParse(reader.ReadLine(), out registered) && registered > new Version(Release)) throw new InvalidOperationException(Text("В этом профиле уже зарегистрирована более новая версия Formula Paste.", "A newer version of Formula Paste is already registered in this profile.")); }
        string configStage = Path.Combine(target, ".config-" + token);
        bool promoted = false, restorePrevious = false;
        // A rollback folder left by an interrupted run is put back if no install folder exists;
        // otherwise it is discarded.
        if (Directory.Exists(rollback)) { if (!Directory.Exists(install)) MoveInstallDirectory(rollback, install); else TryRemove(rollback); }
        // On failure, a freshly promoted install is moved back to the staging path, where the
        // finally block deletes it. The previous copy is then moved back from rollback.
        try {
        using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("FormulaPastePayload"))
        using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            Dictionary<string, string> manifest;
            using (StreamReader reader = new StreamReader(archive.GetEntry("manifest.json").Open(), Encoding.UTF8)) manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
            // The manifest maps each relative path to its SHA-256 hex. The archive must hold
            // exactly those entries plus manifest.json; for example, 3 manifest files means 4
            // entries.
            if (!manifest.ContainsKey(PluginDll) || archive.Entries.Count != manifest.Count + 1) throw new InvalidDataException("Incomplete Formula Paste package.");
            // Every package path is checked before any file is touched. An entry that resolves
            // outside the install folder aborts the install.
            foreach (string relative in manifest.Keys) PackagePath(install, relative);
            // If the current install already matches every hash, extraction is skipped and only
            // the config is rewritten.
            if (!MatchesPackage(install, manifest)) {
                Extract(archive, stage, manifest);
                if (AssemblyName.GetAssemblyName(Path.Combine(stage, PluginDll)).Version.ToString() != Release) throw new InvalidDataException("Unexpected Formula Paste version.");
                if (Directory.Exists(install)) { MoveInstallDirectory(install, rollback); restorePrevious = true; }
                MoveInstallDirectory(stage, install);
                promoted = true;
            }
        }
        // Written as UTF-8 without a BOM, with CRLF line breaks, into a staging file. File.Replace
        // or File.Move then swaps it in, so the config is never left half-written.
        File.WriteAllText(configStage, Release + "\r\n0\r\nFormulaPaste.dll", new UTF8Encoding(false));
        if (File.Exists(config)) File.Replace(configStage, config, null);
        else File.Move(configStage, config);
        } catch { if (promoted) MoveInstallDirectory(install, stage); if (restorePrevious && Directory.Exists(rollback)) MoveInstallDirectory(rollback, install); throw; }
        finally { try { if (File.Exists(configStage)) File.Delete(configStage); } catch (IOException) { } catch (UnauthorizedAccessException) { } TryRemove(stage); }
        // Runs only after success. If removal fails, the leftover folder is handled at the next
        // install.
        TryRemove(rollback);
        return install;
    }
    /// <summary>
    /// Retries only on Win32 codes 5, 32 and 33 (access denied, sharing violation, lock violation)
    /// or on UnauthorizedAccessException. It gives up at once if the source is gone or the
    /// destination exists. Six attempts are made, with waits of 100, 200, 400, 800 and 1600 ms,
    /// about 3.1 s in all.
    /// </summary>
    private static void MoveInstallDirectory(string source, string destination)
    {
        for (int attempt = 0; ; ++attempt)
        {
            try { Directory.Move(source, destination); return; }
            catch (IOException error) when ((error.HResult & 0xffff) == 5 || (error.HResult & 0xffff) == 32 || (error.HResult & 0xffff) == 33)
            {
                if (attempt == 5 || !Directory.Exists(source) || Directory.Exists(destination)) throw;
            }
            catch (UnauthorizedAccessException)
            {
                if (attempt == 5 || !Directory.Exists(source) || Directory.Exists(destination)) throw;
            }
            System.Threading.Thread.Sleep(100 * (1 << attempt));
        }
    }
    /// <summary>
    /// On 64-bit Windows the x64 build, in the ocr folder itself, is tried first and the x86 build
    /// is skipped if it passes. If x64 fails, both result lines are returned and works reflects the
    /// x86 probe.
    /// </summary>
    static string VerifyOcr(string installed, out bool works)
    {
        string root = Path.Combine(installed, "ocr");
        string result = null;
        if (Environment.Is64BitOperatingSystem) { result = ProbeRuntime(root, "x64", out works); if (works) return result; }
        string x86 = ProbeRuntime(Path.Combine(root, "x86"), "x86", out works);
        return result == null ? x86 : result + Environment.NewLine + x86;
    }
    /// <summary>
    /// Never throws for expected failures; each is turned into a status line starting with "OCR
    /// &lt;arch&gt; ".
    /// </summary>
    static string ProbeRuntime(string directory, string architecture, out bool works)
    {
        works = false;
        string prefix = "OCR " + architecture + " ";
        try {
            using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(directory, "RecognizeFormula.exe"), "--check-runtime") {
                WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 })) {
                if (process == null) return prefix + "start failed";
                // Both pipes are read asynchronously before the wait, so a child that fills a pipe
                // buffer cannot block while the installer waits for it to exit.
                Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
                // The process gets 15 s to exit and the streams get 1 s more to finish. On timeout
                // the process is killed and "timeout" is reported.
                if (!process.WaitForExit(15000) || !Task.WaitAll(new Task[] { output, error }, 1000))
                { try { process.Kill(); } catch (InvalidOperationException) { } return prefix + "timeout"; }
                // Success requires exit code 0 and standard output that is exactly "OK x64" or "OK
                // x86" after trimming.
                works = process.ExitCode == 0 && output.GetAwaiter().GetResult().Trim() == "OK " + architecture;
                if (works) return prefix + "OK";
                string diagnostic = error.GetAwaiter().GetResult().Trim();
                // Falls back to the exit code as eight hex digits when standard error is empty.
                // For example, -1 gives 0xFFFFFFFF.
                return prefix + (diagnostic.Length > 0 ? diagnostic : "0x" + process.ExitCode.ToString("X8"));
            }
        } catch (System.ComponentModel.Win32Exception error) { return prefix + "Win32 " + error.NativeErrorCode; }
        catch (InvalidOperationException error) { return prefix + error.Message; }
        catch (IOException error) { return prefix + error.Message; }
        catch (UnauthorizedAccessException error) { return prefix + error.Message; }
        catch (AggregateException error) { return prefix + error.GetBaseException().Message; }
    }
    /// <summary>
    /// Overwrites a single file in the temp folder on each call. It returns the path, or null if
    /// writing failed.
    /// </summary>
    static string WriteLog(string message)
    {
        try { string path = LogPath(); File.WriteAllText(path, DateTimeOffset.Now + Environment.NewLine + message); return path; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
    static string LogPath() { return Path.Combine(Path.GetTempPath(), "FormulaPaste-install.log"); }
    /// <summary>
    /// Checks only the files listed in the manifest; extra files in the folder do not affect the
    /// result.
    /// </summary>
    static bool MatchesPackage(string folder, IDictionary<string, string> manifest)
    {
        foreach (KeyValuePair<string, string> entry in manifest) { string path = PackagePath(folder, entry.Key); if (!File.Exists(path) || !ValidHash(path, entry.Value)) return false; }
        return true;
    }
    static void Extract(ZipArchive archive, string stage, IDictionary<string, string> manifest)
    {
        foreach (KeyValuePair<string, string> expected in manifest)
        {
            ZipArchiveEntry entry = archive.GetEntry(expected.Key);
            if (entry == null) throw new InvalidDataException("Missing file: " + expected.Key);
            string output = PackagePath(stage, expected.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            // FileMode.CreateNew makes an existing file at the target path throw instead of being
            // overwritten.
            using (Stream input = entry.Open())
            using (FileStream target = new FileStream(output, FileMode.CreateNew, FileAccess.Write)) input.CopyTo(target);
            if (!ValidHash(output, expected.Value)) throw new InvalidDataException("Damaged file: " + expected.Key);
        }
    }
    static string PackagePath(string folder, string entry)
    {
        // The full path must start with the folder plus a separator, so "../x.dll", or an entry
        // that resolves to the folder itself, is rejected. Any colon is also rejected.
        string output = Path.GetFullPath(Path.Combine(folder, entry.Replace('/', Path.DirectorySeparatorChar)));
        if (!output.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || entry.Contains(":")) throw new InvalidDataException("Invalid package path.");
        return output;
    }
    static bool ValidHash(string path, string expected)
    {
        // The digest becomes uppercase hex with the dashes removed and is compared to the manifest
        // value ignoring case.
        using (Stream stream = File.OpenRead(path)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").Equals(expected, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Used for cleanup only: IO and access errors are swallowed, and the folder is left in place.
    /// </summary>
    static void TryRemove(string folder) { try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch (IOException) {} catch (UnauthorizedAccessException) { } }
    static string FindSolver()
    {
        // Running Solver processes come first. Exactly one compatible path wins; two or more
        // return null so the user must choose.
        HashSet<string> running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Process process in Process.GetProcessesByName("Solver")) using (process)
        {
            try { string solver = process.MainModule.FileName; if (IsCompatible(solver)) running.Add(solver); }
            catch (System.ComponentModel.Win32Exception) { } catch (InvalidOperationException) { } catch (NotSupportedException) { }
        }
        if (running.Count == 1) { foreach (string solver in running) return solver; }
        if (running.Count > 1) return null;
        HashSet<string> found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Environment.SpecialFolder folderId in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string folder = Environment.GetFolderPath(folderId);
            if (String.IsNullOrEmpty(folder)) continue;
            // Per-user installs are looked for under LocalApplicationData\Programs.
            if (folderId == Environment.SpecialFolder.LocalApplicationData) folder = Path.Combine(folder, "Programs");
            foreach (string parent in new[] { folder, Path.Combine(folder, "SMath") })
            { string solver = Path.Combine(parent, "SMath Studio", "Solver.exe"); if (IsCompatible(solver)) found.Add(Path.GetFullPath(solver)); }
        }
        foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (RegistryView view in Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry32, RegistryView.Registry64 } : new[] { RegistryView.Registry32 })
        {
            try {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) {
                    if (uninstall == null) continue;
                    foreach (string name in uninstall.GetSubKeyNames()) using (RegistryKey key = uninstall.OpenSubKey(name)) {
                        if (key == null) continue;
                        string title = key.GetValue("DisplayName") as string, location = key.GetValue("InstallLocation") as string;
                        if (title == null || !title.StartsWith("SMath Studio", StringComparison.OrdinalIgnoreCase) || String.IsNullOrWhiteSpace(location)) continue;
                        // Surrounding whitespace and quotes are removed from InstallLocation
                        // before Solver.exe is appended.
                        string solver = Path.Combine(location.Trim().Trim('"'), "Solver.exe"); if (IsCompatible(solver)) found.Add(Path.GetFullPath(solver)); } } }
            catch (System.Security.SecurityException) {} catch (UnauthorizedAccessException) {}
        }
        // Folder and registry hits are combined by full path ignoring case, so one install found
        // in several places still counts once.
        if (found.Count == 1) { foreach (string solver in found) return solver; }
        return null;
    }
    static bool IsCompatible(string path)
    {
        Version version = SolverVersion(path);
        return version != null && version >= MinimumSolver;
    }
    /// <summary>
    /// Returns null for a missing file, a file that is not a .NET assembly, a read error, or an
    /// assembly not named "Solver".
    /// </summary>
    static Version SolverVersion(string path)
    {
        if (!File.Exists(path)) return null;
        try { AssemblyName name = AssemblyName.GetAssemblyName(path); return name.Name == "Solver" ? name.Version : null; }
        catch (BadImageFormatException) { return null; } catch (IOException) { return null; }
    }
    static string Text(string ru, string en) { return Russian ? ru : en; }
}

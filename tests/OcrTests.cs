// Tests of the OCR runner, the recognizer and the installer as built into out/, each run as a program.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

/// <summary>
/// Each test runs a built program from out/ through HostTests.Run and checks its exit code and
/// printed text, or the installer's log.
/// </summary>
public static class OcrTests
{
    static readonly string Runner = Path.Combine(HostTests.Out, "payload", "ocr", "RecognizeFormula.exe");

    /// <summary>
    /// Draws the text in 30-point sans serif at (10, 10) on a white 300 × 80 bitmap and returns the
    /// PNG bytes.
    /// </summary>
    internal static byte[] Png(string text)
    {
        using (var bitmap = new Bitmap(300, 80))
        using (var stream = new MemoryStream())
        {
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                graphics.DrawString(text, new Font(FontFamily.GenericSansSerif, 30), Brushes.Black, 10, 10);
            }
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
    }

    internal static string TempFolder()
    {
        // A new folder on each call, named by a GUID's 32 hex digits; nothing here deletes it.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fp-ocr-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    public static void RuntimeCheck()
    {
        string output;
        Assert.Equal(0, HostTests.Run(Runner, "--check-runtime", out output), "exit code");
        Assert.Equal("OK x64", output.Trim());
        string copy = TempFolder();
        // The copy holds every file of the runner's folder except that one runtime library, so the
        // check must report it missing with exit code 14.
        foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Runner)).Where(file => Path.GetFileName(file) != "vcruntime140_1.dll"))
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        Assert.Equal(14, HostTests.Run(Path.Combine(copy, "RecognizeFormula.exe"), "--check-runtime", out output), "exit code without a runtime file");
        Assert.Equal("FP-CRT: vcruntime140_1.dll (2)", output.Trim());
    }

    public static void RecognizesImagesAndCellLayouts()
    {
        string folder = TempFolder(), image = Path.Combine(folder, "formula.png"), output, other;
        File.WriteAllBytes(image, Png("x+1"));
        // Without a cells file the runner prints a bare JSON array; with a file named image path
        // plus ".cells", one cell of four numbers per line, it prints an object with Blocks.
        Assert.Equal(0, HostTests.Run(Runner, "\"" + image + "\" --thorough", out output), "exit code");
        Assert.True(output.StartsWith("[[\""), output);
        File.WriteAllBytes(image, Png("y = 2"));
        HostTests.Run(Runner, "\"" + image + "\"", out other);
        Assert.True(other != output, "another image gives other text");
        File.WriteAllText(image + ".cells", "0,0,40,80\n40,0,60,80");
        Assert.Equal(0, HostTests.Run(Runner, "\"" + image + "\"", out output), "exit code with cells");
        Assert.True(output.StartsWith("{\"Blocks\":[[[\""), output);
        // Here the second cell does not fit the 300 × 80 image, so the runner refuses with exit
        // code 1.
        File.WriteAllText(image + ".cells", "0,0,150,80\n200,0,150,80");
        Assert.Equal(1, HostTests.Run(Runner, "\"" + image + "\"", out output), "exit code with a cell outside the image");
        Assert.Equal("Invalid OCR table cell.", output.Trim());
        // A missing image argument and the unknown --fast option each give exit code 1.
        Assert.Equal(1, HostTests.Run(Runner, "", out output), "exit code without an image");
        Assert.Equal(1, HostTests.Run(Runner, "\"" + image + "\" --fast", out output), "exit code with an unknown option");
    }

    internal static int Setup(string arguments, out string log)
    {
        // The log is deleted first so that a log from an earlier run is never read; the log comes
        // back null when Setup writes none.
        string output, path = Path.Combine(Path.GetTempPath(), "FormulaPaste-install.log");
        File.Delete(path);
        int code = HostTests.Run(Path.Combine(HostTests.Out, "FormulaPaste-Setup.exe"), arguments, out output);
        log = File.Exists(path) ? File.ReadAllText(path) : null;
        return code;
    }

    public static void InstallerRepairsRefusesAndRemoves()
    {
        string solver = Path.Combine(HostTests.InstalledSolver(), "Solver.exe"), log;
        string plugin = Path.Combine(Path.GetDirectoryName(solver), "extensions", "plugins", "3df843be-2647-4f78-9649-c47097f1c19a");
        string dll = Path.Combine(plugin, "1.5.2.8", "FormulaPaste.dll");
        // Overwriting the installed DLL with text forces the next Setup to repair it, checked byte
        // for byte against the payload copy.
        File.WriteAllText(dll, "damaged");
        Assert.Equal(0, Setup("--quiet --solver \"" + solver + "\"", out log), "exit code of the repair");
        Assert.True(log.Contains("OCR x64 OK"), log);
        Assert.True(File.ReadAllBytes(dll).SequenceEqual(File.ReadAllBytes(Path.Combine(HostTests.Out, "payload", "FormulaPaste.dll"))), "repaired plug-in");
        string config = Directory.GetFiles(plugin, "config.*.ini").Single();
        // Rewritten in the three-line form LoadPlugins reads (version, 0, DLL name) but claiming
        // version 9.0, so Setup refuses to overwrite it.
        File.WriteAllText(config, "9.0\r\n0\r\nFormulaPaste.dll");
        Assert.Equal(1, Setup("--quiet --solver \"" + solver + "\"", out log), "exit code over a newer version");
        Assert.True(log.Contains("A newer version"), log);
        Assert.Equal(0, Setup("--quiet --uninstall --solver \"" + solver + "\"", out log), "exit code of the removal");
        Assert.True(!Directory.Exists(plugin), "plug-in folder removed");
        // --solver without its path is a bad argument list and gets the usage text.
        Assert.Equal(1, Setup("--quiet --solver", out log), "exit code with a bad argument list");
        Assert.True(log.Contains("Usage:"), log);
        // A fresh empty folder has no Solver.exe, so Setup fails, and its log must contain the
        // version string asserted next.
        Assert.Equal(1, Setup("--quiet --solver \"" + Path.Combine(TempFolder(), "Solver.exe") + "\"", out log), "exit code without a Solver");
        Assert.True(log.Contains("1.5.0.9678"), log);
    }
}

// Tests of the plug-in as the installer puts it into the host stand-in and the host loads it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SMath.Controls;
using SMath.UI.Desktop.Solver;

/// <summary>
/// Each test builds a MainForm on a freshly installed copy and drives it through its menus, toolbar
/// and clipboard as a user would.
/// </summary>
public static class HostTests
{
    /// <summary>
    /// FORMULAPASTE_OUT when set, else "out" under the current directory, made absolute once.
    /// </summary>
    internal static readonly string Out = Path.GetFullPath(Environment.GetEnvironmentVariable("FORMULAPASTE_OUT") ?? "out");

    /// <summary>Runs a program of out/ under Mono; returns its exit code and sets its output and errors.</summary>
    internal static int Run(string program, string arguments, out string output)
    {
        var start = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process process = Process.Start(start))
        {
            // Standard error is read asynchronously while standard output is read to its end, so a
            // child that fills the error pipe cannot block; the text returned is output followed
            // by errors.
            var errors = process.StandardError.ReadToEndAsync();
            output = process.StandardOutput.ReadToEnd() + errors.Result;
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>A fresh portable copy of the host stand-in, with the plug-in installed by Setup.</summary>
    internal static string InstalledSolver()
    {
        string folder = OcrTests.TempFolder();
        foreach (string file in Directory.GetFiles(Path.Combine(Out, "solver")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        string log;
        // A nonzero exit code from Setup fails the test before any host is built.
        Assert.Equal(0, OcrTests.Setup("--quiet --solver \"" + Path.Combine(folder, "Solver.exe") + "\"", out log), "setup exit code");
        return folder;
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds, and pumps messages with DoEvents between
    /// checks so the form can do pending work; throws TimeoutException if find never gives
    /// non-null.
    /// </summary>
    static T WaitFor<T>(Func<T> find) where T : class
    {
        for (int i = 0; i < 100; i++)
        {
            Application.DoEvents();
            T found = find();
            if (found != null) return found;
            Thread.Sleep(50);
        }
        throw new TimeoutException();
    }

    public static void ClipboardPasteThroughHost()
    {
        using (var host = new MainForm(InstalledSolver()))
        {
            host.Show();
            var toolbar = (ToolStrip)host.Controls["insertTS"];
            // MainForm puts nothing on this toolbar, so the button can only come from the plug-in;
            // waiting allows it to appear after the form is shown.
            var button = WaitFor(() => toolbar.Items["FormulaPaste.Toolbar"] as ToolStripSplitButton);
            var insert = (ToolStripMenuItem)host.MainMenuStrip.Items["insertToolStripMenuItem"];
            // MainForm's own Text Region entry plus one entry from the plug-in.
            Assert.Equal(2, insert.DropDownItems.Count, "Insert submenu");
            Clipboard.SetText("x^2+1 =");
            button.PerformButtonClick();
            Assert.Equal("x^2+1=#", string.Join(" | ", host.CurrentSheet.Regions));
            // The evaluation request is counted separately from the inserted region, so the count
            // is polled rather than checked at once.
            WaitFor(() => host.CurrentSheet.EvaluationRequests == 1 ? host : null);
            Clipboard.SetText("a/(b+c)");
            // MainForm names each context item after its MenuButton.Name, which is how this item
            // is found.
            host.CurrentSheet.ContextMenuStrip.Items["FormulaPaste.ContextClipboard"].PerformClick();
            Assert.Equal("a/(b+c)", host.CurrentSheet.Regions.Last().ToString(), "context button");
            Assert.True(host.CurrentSheet.Regions[1].Location.Y > host.CurrentSheet.Regions[0].Location.Y, "placed below");
        }
    }

    /// <summary>
    /// Depth-first: a control of type T that matches is returned, otherwise its children are
    /// searched; null when nothing matches.
    /// </summary>
    static T Find<T>(Control parent, Func<T, bool> match) where T : Control
    {
        foreach (Control control in parent.Controls)
        {
            T found = control as T != null && match((T)control) ? (T)control : Find(control, match);
            if (found != null) return found;
        }
        return null;
    }

    public static void ClipboardImageThroughHost()
    {
        using (var host = new MainForm(InstalledSolver()))
        {
            host.Show();
            var insert = (ToolStripMenuItem)host.MainMenuStrip.Items["insertToolStripMenuItem"];
            var menu = WaitFor(() => insert.DropDownItems["FormulaPaste.InsertMenu"] as ToolStripMenuItem);
            var data = new DataObject();
            data.SetData("PNG", OcrTests.Png("x+1"));
            Clipboard.SetDataObject(data, true);
            // The review dialog is modal: a timer inserts the first alternative once the editor holds it.
            string candidate = null;
            int ticks = 0;
            // Clicking the menu item opens the review modally and blocks until it closes, so the
            // checks run from this timer inside the modal loop; after 150 ticks of 200 ms, about
            // 30 s, with no filled editor, the review is closed so the test can end.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                Form review = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "ImageReview");
                // The first text box holding any text is taken as the editor with the first
                // alternative.
                TextBoxBase editor = review == null ? null : Find<TextBoxBase>(review, box => box.Text.Length > 0);
                if (editor != null) { candidate = editor.Text; Find<Button>(review, button => button.Text == "Insert").PerformClick(); }
                else if (++ticks > 150 && review != null) review.Close();
                if (editor != null || ticks > 150) timer.Stop();
            };
            timer.Start();
            menu.DropDownItems["FormulaPaste.ClipboardImage"].PerformClick();
            timer.Dispose();
            Assert.True(candidate != null, "recognized candidate");
            // The last region must show exactly the text the editor held.
            Assert.Equal(candidate, host.CurrentSheet.Regions.Last().ToString(), "inserted formula");
        }
    }
}

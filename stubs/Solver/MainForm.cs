/*
 * STAND-IN for the Solver host application, which can't be had here. It does only the host's part
 * for a plug-in: finds the profile, loads the plug-ins registered in it, and shows one editable
 * worksheet with an Insert menu, an "insertTS" toolbar and a context menu of the plug-ins'
 * buttons. It computes nothing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SMath.Controls;
using SMath.Manager;

namespace SMath.UI.Desktop.Solver
{
    public class MainForm : Form
    {
        readonly IPlugin[] plugins;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(ProfileFolder(Application.ExecutablePath)));
        }

        /// <summary>
        /// A portable.version file beside Solver.exe makes its folder the profile; otherwise it is
        /// SMath under the roaming application data folder.
        /// </summary>
        public static string ProfileFolder(string solver)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(solver));
            return File.Exists(Path.Combine(folder, "portable.version")) ? folder
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SMath");
        }

        public MainForm(string profileFolder)
        {
            Name = "MainForm";
            Text = "Solver";
            Width = 800;
            Height = 600;
            var culture = CultureInfo.CurrentUICulture;
            var profile = new SessionProfile
            {
                DecimalSymbol = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0],
                CurrentLanguage = new Language(culture.TwoLetterISOLanguageName == "ru" ? "rus" : "eng")
            };
            CurrentSheet = new EditableWorksheet(profile) { Dock = DockStyle.Fill, ContextMenuStrip = new ContextMenuStrip() };
            Controls.Add(CurrentSheet);
            Controls.Add(new ToolStrip { Name = "insertTS" });
            MainMenuStrip = new MenuStrip();
            MainMenuStrip.Items.Add(new ToolStripMenuItem("Insert") { Name = "insertToolStripMenuItem" });
            ((ToolStripMenuItem)MainMenuStrip.Items[0]).DropDownItems.Add("Text Region");
            Controls.Add(MainMenuStrip);
            plugins = LoadPlugins(profileFolder);
            foreach (var extender in plugins.OfType<IPluginMenuExtender>())
                foreach (MenuButton button in extender.GetMenuItem(profile))
                {
                    MenuButton target = button;
                    CurrentSheet.ContextMenuStrip.Items.Add(target.Text, null, delegate { target.Action(new MenuButtonArgs(CurrentSheet)); }).Name = target.Name;
                }
        }

        public EditableWorksheet CurrentSheet { get; private set; }

        public bool HasCurrentDoc { get { return CurrentSheet != null && !CurrentSheet.IsDisposed; } }

        /// <summary>
        /// Reads extensions/plugins/ID/config.VERSION.ini (version, 0, dll), loads ID/version/dll
        /// and initializes each IPlugin it holds.
        /// </summary>
        static IPlugin[] LoadPlugins(string profileFolder)
        {
            string config = "config." + typeof(MainForm).Assembly.GetName().Version.ToString().Replace('.', '_') + ".ini";
            string plugins = Path.Combine(profileFolder, "extensions", "plugins");
            if (!Directory.Exists(plugins)) return new IPlugin[0];
            return Directory.GetDirectories(plugins).Where(folder => File.Exists(Path.Combine(folder, config))).SelectMany(folder =>
            {
                string[] lines = File.ReadAllLines(Path.Combine(folder, config));
                Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, lines[0], lines[2]));
                return assembly.GetTypes().Where(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract)
                    .Select(type => (IPlugin)Activator.CreateInstance(type));
            }).ToArray().Select(plugin => { plugin.Initialize(); return plugin; }).ToArray();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            foreach (IPlugin plugin in plugins) plugin.Dispose();
            base.OnFormClosed(e);
        }
    }
}

/*
 * Adds a formula-insertion feature to the host editor's main window and fills worksheets from
 * clipboard data, image files or typed text. Initialize starts a thread-pool timer that polls for
 * the main form. When the form is ready, it marshals AttachWhenReady onto the UI thread, which
 * adds a toolbar split button and an Insert menu. Every command resolves the active worksheet
 * through a reflected CurrentSheet property. Each command then runs inside TryImport, so any
 * failure becomes a message box. Clipboard and file input is parsed into Formula arrays, passed
 * through a review or input dialog where needed, and turned into MathRegion objects that are
 * committed to the worksheet.
 */
using SMath.Controls;
using SMath.Manager;
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Threading.Timer;
namespace FormulaPaste
{
    public sealed class Plugin : IPluginMenuExtender, IPlugin, IDisposable
    {
        /// <summary>
        /// Russian caption for message boxes; TryImport pairs it with an English counterpart
        /// through UiLanguage.Select.
        /// </summary>
        const string Title = "Вставка формул";
        /// <summary>
        /// The split button added to the "insertTS" strip; it stays null until the button is
        /// attached and is cleared again by Dispose.
        /// </summary>
        ToolStripItem toolbar;
        /// <summary>
        /// Polling timer used during startup; Initialize installs it, and StopStartup takes it with
        /// Interlocked.Exchange so only one caller disposes it.
        /// </summary>
        Timer startup;
        /// <summary>
        /// Counts timer ticks; polling gives up after 300 of them.
        /// </summary>
        int startupAttempts;
        /// <summary>
        /// Volatile because the timer thread and the UI thread both read it, and Dispose may set it
        /// from either side.
        /// </summary>
        volatile bool disposed;
        InsertMenuRegistration insertMenuRegistration;
        /// <summary>
        /// Set to 1 while a call to AttachWhenReady is queued or running, so timer ticks do not
        /// queue a second attach on the UI thread.
        /// </summary>
        int attachQueued;
        /// <summary>
        /// Form handed from the timer callback to AttachWhenReady; both paths reset it to null when
        /// an attempt ends.
        /// </summary>
        Form startupHost;

        public void Initialize()
        {
            // A repeated call, or a call after Dispose, does nothing.
            if (disposed || startup != null)
                return;
            // The timer is created stopped so it cannot fire before it is published in the startup
            // field.
            Timer timer = new Timer(FindSolverWindow, null, Timeout.Infinite, Timeout.Infinite);
            // Only the caller that installs its timer keeps it; a racing caller disposes its own
            // copy.
            if (Interlocked.CompareExchange(ref startup, timer, null) != null)
            {
                timer.Dispose();
                return;
            }
            // Dispose may have run between the first check and publishing the timer; in that case
            // StopStartup removes the timer just installed.
            if (disposed)
            {
                StopStartup();
                return;
            }
            try
            {
                // First tick after 150 ms, then one every 400 ms, so 300 attempts span roughly two
                // minutes. Catching ObjectDisposedException covers a concurrent StopStartup that
                // has already disposed the timer.
                timer.Change(150, 400);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            // Set first so timer ticks and queued UI callbacks that check it stop doing work.
            disposed = true;
            StopStartup();
            if (insertMenuRegistration != null)
            {
                insertMenuRegistration.Dispose();
                insertMenuRegistration = null;
            }
            // Swaps the field out before disposing so a later Dispose call finds nothing to
            // release.
            ToolStripItem item = toolbar;
            toolbar = null;
            if (item == null || item.IsDisposed)
                return;
            Control owner = item.Owner;
            // A ToolStripItem must be disposed on the thread that owns its strip, so the call is
            // posted there when Dispose runs on another thread. InvalidOperationException, which
            // is thrown when the owner's handle is gone, is ignored.
            if (owner != null && !owner.IsDisposed && owner.InvokeRequired)
            {
                try { owner.BeginInvoke((Action)item.Dispose); }
                catch (InvalidOperationException) { }
            }
            else
                item.Dispose();
        }

        void StopStartup()
        {
            var timer = Interlocked.Exchange(ref startup, null);
            if (timer != null)
                timer.Dispose();
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. It may run while a previous tick is still
        /// active, so the attachQueued gate admits only one tick at a time.
        /// </summary>
        void FindSolverWindow(object state)
        {
            if (disposed)
            {
                StopStartup();
                return;
            }
            // If an attach is already pending, this tick is skipped. The tick does not count as an
            // attempt.
            if (Interlocked.CompareExchange(ref attachQueued, 1, 0) != 0)
                return;
            bool queued = false;
            try
            {
                // Example: with the 400 ms period, the 301st admitted tick stops the timer for
                // good, even if the main form never appeared.
                if (Interlocked.Increment(ref startupAttempts) > 300)
                {
                    StopStartup();
                    return;
                }
                // The form must be found under the name "MainForm", have a handle and have exactly
                // this type name; otherwise the tick ends and the timer retries.
                var form = Application.OpenForms["MainForm"] as Form;
                if (form == null || !form.IsHandleCreated || form.IsDisposed ||
                    form.GetType().FullName != "SMath.UI.Desktop.Solver.MainForm")
                    return;
                startupHost = form;
                // BeginInvoke needs a live handle and may throw InvalidOperationException, which
                // the catch below swallows. queued is set only after the post succeeds.
                form.BeginInvoke((Action)AttachWhenReady);
                queued = true;
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                // When nothing was queued, the gate and the host reference are released here;
                // otherwise AttachWhenReady releases them.
                if (!queued)
                {
                    startupHost = null;
                    Interlocked.Exchange(ref attachQueued, 0);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. The worksheet is read through reflection, and the getter is
        /// captured in a delegate so each later click reads the sheet that is current at that
        /// moment.
        /// </summary>
        void AddToolbarButton(Form host)
        {
            if (disposed || host.IsDisposed)
                return;
            var currentSheet = host.GetType().GetProperty("CurrentSheet", BindingFlags.Public | BindingFlags.Instance);
            if (currentSheet == null)
                return;
            Func<Worksheet> active = () =>
                currentSheet.GetValue(host, null) as Worksheet;
            // Sets the UI language from the current worksheet before any captions are created.
            UiLanguage.SetWorksheet(active());
            // Runs on every attempt so the menu can still be added when the toolbar button already
            // exists, or the other way round.
            RegisterInsertMenu(host, active);
            if (toolbar != null)
                return;
            // The button is added only when exactly one control named "insertTS" exists and it is
            // a ToolStrip; otherwise toolbar stays null and polling continues.
            var controls = host.Controls.Find("insertTS", true);
            var insert = controls.Length == 1 ? controls[0] as ToolStrip : null;
            if (insert != null)
            {
                var button = new ToolStripSplitButton(UiLanguage.Select("Вставить формулу", "Insert Formula"))
                {
                    Name = "FormulaPaste.Toolbar",
                    DisplayStyle = ToolStripItemDisplayStyle.Text,
                    ToolTipText = UiLanguage.Select("Вставить формулу из буфера обмена", "Insert a formula from the clipboard"),
                    Overflow = ToolStripItemOverflow.Never
                };
                // Clicking the main part of the split button performs the same clipboard paste as
                // the first drop-down command.
                button.ButtonClick += delegate
                {
                    ForActiveSheet(active, Paste);
                };
                AddCommands(button.DropDownItems, active);
                insert.Items.Add(button);
                toolbar = button;
            }
        }

        /// <summary>
        /// Builds the shared command list for both the toolbar drop-down and the Insert menu.
        /// RegisterInsertMenu relies on the clipboard command being added first.
        /// </summary>
        static void AddCommands(ToolStripItemCollection commands,
            Func<Worksheet> active)
        {
            commands.Add(UiLanguage.Select("Из буфера обмена", "From Clipboard"), null, delegate { ForActiveSheet(active, Paste); });
            commands.Add(UiLanguage.Select("Из файла изображения…", "From Image File…"), null, delegate { ForActiveSheet(active, Open); });
            commands.Add(UiLanguage.Select("Ввести формулу…", "Enter Formula…"), null, delegate { ForActiveSheet(active, Enter); });
            commands.Add(UiLanguage.Select("Таблица из буфера", "Table from Clipboard"), null, delegate { ForActiveSheet(active, PasteTable); }).Name = "FormulaPaste.Table";
            AddClipboardImageCommand(commands, active);
        }

        /// <summary>
        /// Wraps a command so that a missing worksheet is shown as a message by TryImport instead
        /// of calling the action with a null sheet.
        /// </summary>
        static void ForActiveSheet(Func<Worksheet> active, Action<MenuButtonArgs> action)
        {
            TryImport(() =>
            {
                var worksheet = active();
                UiLanguage.SetWorksheet(worksheet);
                if (worksheet == null)
                    throw new FormatException(UiLanguage.Select("Откройте расчёт, чтобы вставить формулу.", "Open a worksheet to insert a formula."));
                action(new MenuButtonArgs(worksheet));
            });
        }

        /// <summary>
        /// Called by the host with the session profile. The new profile may change the interface
        /// language, so the existing toolbar button and menu are refreshed before the single
        /// context-menu command for input regions is returned.
        /// </summary>
        public MenuButton[] GetMenuItem(SMath.Manager.SessionProfile profile)
        {
            UiLanguage.SetProfile(profile);
            UiLanguage.RefreshToolbar(toolbar);
            if (insertMenuRegistration != null)
                UiLanguage.RefreshToolbar(insertMenuRegistration.Menu);
            return new[]
            {
                new MenuButton (UiLanguage.Select("Вставить формулу из буфера", "Insert Formula from Clipboard"),
                    Paste)
                {
                    Name = "FormulaPaste.ContextClipboard",
                    Location = MenuButtonLocation.Input,
                    Behavior = MenuButtonBehavior.One | MenuButtonBehavior.Top |
                               MenuButtonBehavior.Image
                }
            };
        }

        /// <summary>
        /// Tries the clipboard sources in a fixed order: MathML or TeX markup, then rich HTML, then
        /// plain text, then a picture. When none of them yields formulas, it opens the input
        /// dialog, pre-filled with editable text and carrying the last parse error.
        /// </summary>
        static void Paste(MenuButtonArgs args)
        {
            var worksheet = args.Worksheet;
            UiLanguage.SetWorksheet(worksheet);
            if (worksheet == null)
                return;
            TryImport(() =>
            {
                var data = Clipboard.GetDataObject();
                if (data == null)
                {
                    ImportText(args, null, UiLanguage.Select("Буфер обмена пуст. Введите формулу.", "The clipboard is empty. Enter a formula."));
                    return;
                }
                string html = ReadClipboardString(data, DataFormats.Html);
                string plain = ReadClipboardString(data, DataFormats.UnicodeText);
                // Plain text that is only an http or https address is not parsed as a formula.
                bool usePlain = !string.IsNullOrWhiteSpace(plain) && !IsWebAddress(plain);
                string markup = ReadMarkup(data);
                string error = UiLanguage.Select("Введите формулу или скопируйте её в буфер.", "Enter a formula or copy it to the clipboard.");
                Formula[] formulas = null;
                bool invalidMarkup = false;
                if (markup != null)
                {
                    // A markup parse error is kept and blocks the plain-text attempt, so the user
                    // sees the markup message and not a plain-text one.
                    try { formulas = Formula.Read(markup, false); }
                    catch (FormatException ex)
                    {
                        error = ex.Message;
                        invalidMarkup = true;
                    }
                }
                if (formulas == null)
                {
                    string rtfMath = null;
                    // When markup already produced formulas, this branch is skipped. rtfMath
                    // receives any math text found in the HTML and, if set, replaces the markup
                    // shown for editing.
                    try { formulas = Formula.ReadRichText(html, out rtfMath, false); }
                    catch (FormatException ex)
                    {
                        error = ex.Message;
                        invalidMarkup = true;
                    }
                    if (rtfMath != null)
                        markup = rtfMath;
                }
                // Plain text is parsed last and uses the session's decimal separator.
                if (formulas == null && !invalidMarkup && usePlain)
                {
                    try { formulas = Formula.Read(plain, DecimalComma(args)); }
                    catch (FormatException ex) { error = ex.Message; }
                }
                if (formulas != null)
                {
                    Insert(args, formulas);
                    return;
                }
                // The bitmap returned by ReadImage is a copy owned here and disposed once the
                // review dialog closes.
                using (Bitmap image = ReadImage(data))
                {
                    if (image != null)
                    {
                        ImportImage(args, image);
                        return;
                    }
                }
                // Explains a failure caused by a copied link instead of showing a generic message.
                if (!string.IsNullOrWhiteSpace(plain) && IsWebAddress(plain))
                    error = UiLanguage.Select("В буфере ссылка. Скопируйте саму формулу или её изображение.",
                        "The clipboard contains a link. Copy the formula itself or an image of it.");
                ImportText(args, ChooseEditableSource(markup, plain, usePlain, DecimalComma(args)), error);
            });
        }

        /// <summary>
        /// Returns the first non-blank text among the listed MathML and TeX clipboard formats, in
        /// list order, or null when none exists.
        /// </summary>
        static string ReadMarkup(IDataObject data)
        {
            foreach (string format in new[] { "application/mathml+xml", "MathML", "MathML Presentation",
                "application/x-tex" })
            {
                string text = ReadClipboardString(data, format);
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
            return null;
        }

        static void Enter(MenuButtonArgs args)
        {
            var worksheet = args.Worksheet;
            UiLanguage.SetWorksheet(worksheet);
            if (worksheet != null)
                TryImport(() => ImportText(args, null, null));
        }

        /// <summary>
        /// source and error may be null. In that case the dialog opens empty and without a message;
        /// formulas are inserted only when it closes with OK.
        /// </summary>
        static void ImportText(MenuButtonArgs args, string source, string error)
        {
            using (var dialog = new FormulaInput(source, error, DecimalComma(args)))
                if (dialog.ShowDialog(Form.ActiveForm) == DialogResult.OK)
                    Insert(args, dialog.Result);
        }

        /// <summary>
        /// Returns a new Bitmap owned by the caller, or null. It tries PNG formats first, then the
        /// standard bitmap format, then other raster and DIB formats, and finally a single dropped
        /// file with an image extension.
        /// </summary>
        static Bitmap ReadImage(IDataObject data)
        {
            foreach (string format in new[] { "PNG", "image/png" })
            {
                object value = ReadClipboardFormat(data, format);
                byte[] bytes = value as byte[];
                if (bytes == null && value is System.IO.Stream)
                    bytes = ReadClipboardBytes((System.IO.Stream)value, 64 * 1024 * 1024);
                // Payloads that are empty or larger than 64 MB are skipped. A PNG that fails to
                // decode moves on to the next format name instead of aborting.
                if (bytes != null && bytes.Length > 0 && bytes.Length <= 64 * 1024 * 1024)
                    using (var stream = new System.IO.MemoryStream(bytes, false))
                    {
                        Image source;
                        try { source = Image.FromStream(stream); }
                        catch (ArgumentException) { continue; }
                        catch (System.Runtime.InteropServices.ExternalException) { continue; }
                        catch (OutOfMemoryException) { continue; }
                        // The decoded image still depends on the memory stream, so a detached copy
                        // is returned and both the decoded image and the stream are released.
                        using (source)
                        return CopyImportImage(source);
                    }
            }
            using (var image = ReadClipboardFormat(data, DataFormats.Bitmap) as Image)
                if (image != null)
                    return CopyImportImage(image);
            Bitmap probed = ReadAdditionalRaster(data);
            if (probed != null)
                return probed;
            var paths = ReadClipboardFormat(data, DataFormats.FileDrop) as string[];
            // Only a drop of exactly one existing file is considered; several files give null.
            if (paths == null || paths.Length != 1 || !System.IO.File.Exists(paths[0]))
                return null;
            string extension = System.IO.Path.GetExtension(paths[0]).ToLowerInvariant();
            switch (extension)
            {
                case ".png":
                case ".jpg":
                case ".bmp":
                case ".gif":
                case ".tif":
                case ".ico":
                case ".jpeg":
                case ".tiff":
                    return LoadImage(paths[0]);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Loads the file and applies the orientation recorded in its property 0x0112, then returns
        /// a detached copy, so the file is no longer locked once the image is disposed.
        /// </summary>
        static Bitmap LoadImage(string path)
        {
            using (var file = Image.FromFile(path))
            {
                if (Array.IndexOf(file.PropertyIdList, 0x0112) >= 0)
                {
                    byte[] orientation = file.GetPropertyItem(0x0112).Value;
                    // The orientation value indexes the table below. Values 0 and 1 leave the
                    // image unchanged; for example, 6 picks Rotate90FlipNone. Values of 9 or more
                    // are ignored.
                    if (orientation.Length > 0 && orientation[0] < 9)
                    {
                        RotateFlipType[] transforms =
                        {
                            RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone,
                            RotateFlipType.RotateNoneFlipX, RotateFlipType.Rotate180FlipNone,
                            RotateFlipType.Rotate180FlipX, RotateFlipType.Rotate90FlipX,
                            RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX,
                            RotateFlipType.Rotate270FlipNone
                        };
                        file.RotateFlip(transforms[orientation[0]]);
                    }
                }
                return CopyImportImage(file);
            }
        }

        /// <summary>
        /// True only for an absolute http or https URI after trimming whitespace; other schemes,
        /// such as file or mailto, count as text.
        /// </summary>
        static bool IsWebAddress(string plain)
        {
            Uri uri;
            return Uri.TryCreate(plain.Trim(), UriKind.Absolute, out uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        static void Open(MenuButtonArgs args)
        {
            var worksheet = args.Worksheet;
            UiLanguage.SetWorksheet(worksheet);
            if (worksheet == null)
                return;
            TryImport(() =>
            {
                // The file filter lists the same extensions as ReadImage's file-drop branch,
                // except .ico.
                using (var dialog = new OpenFileDialog
                {
                    Title = UiLanguage.Select("Открыть изображение формулы", "Open Formula Image"), Filter = UiLanguage.Select(
                        "Изображения (*.png; *.jpg; *.jpeg; *.bmp; *.gif; *.tif; *.tiff)|" +
                        "*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff", "Images (*.png; *.jpg; *.jpeg; *.bmp; *.gif; *.tif; *.tiff)|" +
                        "*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff"),
                    CheckFileExists = true,
                    RestoreDirectory = true
                })
                    if (dialog.ShowDialog(Form.ActiveForm) == DialogResult.OK)
                        using (var image = LoadImage(dialog.FileName))
                            ImportImage(args, image);
            });
        }

        /// <summary>
        /// The bitmap stays owned by the caller; the review dialog only reads it and returns the
        /// formulas to insert.
        /// </summary>
        static void ImportImage(MenuButtonArgs args, Bitmap image)
        {
            using (var review = new ImageReview(image, DecimalComma(args)))
                if (review.ShowDialog(Form.ActiveForm) == DialogResult.OK)
                    Insert(args, review.Result);
        }

        /// <summary>
        /// The profile's decimal symbol decides whether formula text is parsed with a comma as the
        /// decimal separator.
        /// </summary>
        static bool DecimalComma(MenuButtonArgs args)
        {
            return args.SessionProfile.DecimalSymbol == ',';
        }

        /// <summary>
        /// Builds one region per formula at x = 0 and hands them all to the worksheet in a single
        /// commit. The worksheet corrects positions downward, and evaluation is queued when any
        /// formula requests it.
        /// </summary>
        static void Insert(MenuButtonArgs args, Formula[] formulas)
        {
            WorksheetInsertion.VerifyInsertionTarget(args);
            MathRegion[] regions = new MathRegion[formulas.Length];
            int y = 0;
            for (int i = 0; i < formulas.Length; i++)
            {
                Formula formula = formulas[i];
                Term[] terms = formula.Terms;
                WorksheetInsertion.PrepareInsertionTerms(ref terms);
                // For formulas marked Evaluate, two extra terms are appended after the prepared
                // terms; such regions also get Professional optimization and are passed to
                // QueueInsertionEvaluation.
                if (formula.Evaluate)
                    terms = terms.Concat(new[] { new Term("#", TermType.Operand, 0), new Term("=", TermType.Operator, 2) }).ToArray();
                var region = new MathRegion(args.SessionProfile) { Terms = terms, Location = new Point(0, y) };
                if (formula.Evaluate)
                    region.Optimization = OptimizationType.Professional;
                // With several formulas, each region is measured and the next is placed 12 units
                // below it. Example: heights 20 and 30 give y = 0, 32 and 74. A single formula is
                // not measured.
                if (formulas.Length > 1)
                {
                    region.PrePainter();
                    y += region.Size.Height + 12;
                }
                regions[i] = region;
            }
            WorksheetInsertion.CommitInsertionRegions(args.Worksheet, regions, true, LocationCorrectionMode.Down);
            var editable = args.Worksheet as EditableWorksheet;
            if (editable != null && formulas.Any(formula => formula.Evaluate))
                WorksheetInsertion.QueueInsertionEvaluation(editable, regions);
        }

        /// <summary>
        /// Every user command ends here, so no exception reaches the host. Clipboard and GDI+
        /// ExternalExceptions get a fixed retry message; other exceptions show their innermost
        /// message.
        /// </summary>
        static void TryImport(Action action)
        {
            try
            {
                action();
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                MessageBox.Show(Form.ActiveForm, UiLanguage.Select("Не удалось прочитать буфер обмена или изображение. Попробуйте ещё раз.", "Could not read the clipboard or image. Try again."), UiLanguage.Select(Title, "Insert Formulas"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Form.ActiveForm, ex.GetBaseException().Message, UiLanguage.Select(Title, "Insert Formulas"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        void RegisterInsertMenu(Form host, Func<Worksheet> active)
        {
            // The menu is built only once; later attach attempts return right away.
            if (insertMenuRegistration != null)
                return;
            var menuStrip = host.MainMenuStrip;
            if (menuStrip == null)
                return;
            var menu = new ToolStripMenuItem(UiLanguage.Select("Вставить формулу", "Insert Formula"));
            menu.Name = "FormulaPaste.InsertMenu";
            AddCommands(menu.DropDownItems, active);
            ((ToolStripMenuItem)menu.DropDownItems[0]).ShortcutKeys = Keys.Control | Keys.Shift | Keys.V;
            // Keyboard shortcut Ctrl+Shift+V opens the clipboard command. The registration object
            // receives the strip, the menu and the refresh callback.
            insertMenuRegistration = new InsertMenuRegistration(menuStrip, menu, UiLanguage.RefreshToolbar);
        }

        /// <summary>
        /// Reached only through ForActiveSheet, so the worksheet is already checked. Parse errors
        /// from the table reader surface through TryImport.
        /// </summary>
        static void PasteTable(MenuButtonArgs args)
        {
            Insert(args, Formula.ReadClipboardTable());
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke. Polling stops only after both the toolbar
        /// button and the Insert menu exist; otherwise the next timer tick tries again.
        /// </summary>
        void AttachWhenReady()
        {
            try
            {
                var form = startupHost;
                if (disposed || form == null || form.IsDisposed || !form.IsHandleCreated)
                    return;
                AddToolbarButton(form);
                if (toolbar != null && insertMenuRegistration != null)
                    StopStartup();
            }
            catch (InvalidOperationException)
            {
                return;
            }
            catch (TargetInvocationException)
            {
                return;
            }
            finally
            {
                // Always releases the host reference and the gate, so the timer can queue another
                // attempt.
                startupHost = null;
                Interlocked.Exchange(ref attachQueued, 0);
            }
        }

        /// <summary>
        /// Missing formats return null. Only NotSupportedException is turned into null; other
        /// errors propagate to TryImport.
        /// </summary>
        static object ReadClipboardFormat(IDataObject source, string format)
        {
            try { return source.GetData(format); }
            catch (NotSupportedException) { return null; }
        }

        /// <summary>
        /// Returns text for a clipboard format that may arrive as a string, a byte array or a
        /// stream. Trailing NUL characters are trimmed, and text longer than 1,000,000 characters
        /// is returned as null.
        /// </summary>
        internal static string ReadClipboardString(IDataObject source, string format)
        {
            var raw = ReadClipboardFormat(source, format);
            var value = raw as string;
            if (value != null)
                return LimitClipboardText(value.TrimEnd('\0'));
            byte[] bytes = raw as byte[];
            if (bytes == null && raw is System.IO.Stream)
                bytes = ReadClipboardBytes((System.IO.Stream)raw, 4 * 1024 * 1024);
            if (bytes == null || bytes.Length > 4 * 1024 * 1024)
                return LimitClipboardText(null);
            // UnicodeText bytes are read as UTF-16 and all other formats as UTF-8; a byte-order
            // mark in the data overrides either choice.
            Encoding encoding = format == DataFormats.UnicodeText ?
                Encoding.Unicode : Encoding.UTF8;
            using (var stream = new System.IO.MemoryStream(bytes, false))
            using (var reader = new System.IO.StreamReader(stream, encoding, true))
                return LimitClipboardText(reader.ReadToEnd().TrimEnd('\0'));
        }

        /// <summary>
        /// Copies a stream into an array in 8 KB chunks. It returns null when the data would exceed
        /// maximum or reading fails. A seekable stream is read from position 0 and then restored to
        /// where it was.
        /// </summary>
        static byte[] ReadClipboardBytes(System.IO.Stream source, int maximum)
        {
            try
            {
                if (source.CanSeek && source.Length > maximum)
                    return null;
                long start = source.CanSeek ? source.Position : 0;
                try
                {
                    if (source.CanSeek)
                        source.Position = 0;
                    using (var buffer = new System.IO.MemoryStream())
                    {
                        byte[] chunk = new byte[8192];
                        int read;
                        while ((read = source.Read(chunk, 0, chunk.Length)) != 0)
                        {
                            // Checked before each write, so a non-seekable stream is cut off as
                            // soon as it passes the limit; it is never buffered whole.
                            if (buffer.Length + read > maximum)
                                return null;
                            buffer.Write(chunk, 0, read);
                        }
                        return buffer.ToArray();
                    }
                }
                finally
                {
                    if (source.CanSeek)
                        source.Position = start;
                }
            }
            catch (System.IO.IOException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (ObjectDisposedException) { return null; }
        }

        /// <summary>
        /// Chooses the text placed in the input dialog. Plain text wins when it parses as a
        /// formula. Otherwise the markup is shown, with each 0x1E character replaced by a line
        /// break; plain text is used only when there is no markup.
        /// </summary>
        static string ChooseEditableSource(string markup, string plain, bool hasPlain, bool decimalComma)
        {
            if (markup == null)
                return hasPlain ? plain : null;
            if (hasPlain)
            {
                try
                {
                    Formula.Read(plain, decimalComma);
                    return plain;
                }
                catch (FormatException) { }
            }
            return markup.Replace("\x1E", "\r\n");
        }

        /// <summary>
        /// Rejects images larger than 36 million pixels or 12000 pixels on either side; for
        /// example, 6000×6000 passes and 6001×6000 fails. The returned Bitmap is a copy independent
        /// of the source image.
        /// </summary>
        static Bitmap CopyImportImage(Image image)
        {
            if ((long)image.Width * image.Height > 36000000L || image.Width > 12000 || image.Height > 12000)
                throw new FormatException(UiLanguage.Select("Изображение слишком большое. Скопируйте фрагмент с формулой.", "The image is too large. Copy the area containing the formula."));
            return new Bitmap(image);
        }

        /// <summary>
        /// Writes the 14-byte BMP file header in front of a packed DIB so GDI+ can decode it as a
        /// .bmp file. It first checks the DIB header, bit depth, compression and size against the
        /// byte count, and returns false without writing anything when a check fails.
        /// </summary>
        static bool WriteDibFileHeader(System.IO.Stream target, byte[] bytes)
        {
            if (bytes.Length < 40)
                return false;
            int headerSize = BitConverter.ToInt32(bytes, 0);
            // These are the 40-, 52-, 56-, 108- and 124-byte BMP info header sizes.
            if (!(headerSize == 40 || headerSize == 52 || headerSize == 56 ||
                  headerSize == 108 || headerSize == 124) || headerSize > bytes.Length)
                return false;
            int width = BitConverter.ToInt32(bytes, 4);
            // A negative height means rows are stored top-down, so only its magnitude is checked.
            long height = Math.Abs((long)BitConverter.ToInt32(bytes, 8));
            int planes = BitConverter.ToUInt16(bytes, 12);
            int bits = BitConverter.ToUInt16(bytes, 14);
            int compression = BitConverter.ToInt32(bytes, 16);
            if (width < 1 || width > 12000 || height < 1 || height > 12000 ||
                (long)width * height > 36000000L || planes != 1)
                return false;
            switch (bits)
            {
                case 1:
                case 4:
                case 8:
                case 16:
                case 24:
                case 32:
                    break;
                default:
                    return false;
            }
            // Only uncompressed data (0) or bit-field masks (3 and 6) are accepted, and masks only
            // at 16 or 32 bits per pixel.
            switch (compression)
            {
                case 0: break;
                case 3: if (bits != 16 && bits != 32) return false; break;
                case 6: if (bits != 16 && bits != 32) return false; break;
                default: return false;
            }
            long declaredColors = BitConverter.ToUInt32(bytes, 32);
            // A palette count of zero means the full palette for the bit depth; for example, 8
            // bits gives 256 entries, or 1024 bytes.
            if (bits <= 8)
            {
                if (declaredColors == 0)
                    declaredColors = 1L << bits;
                if (declaredColors > (1L << bits))
                    return false;
            }
            // With a 40-byte header, the masks follow the header as separate fields: 12 bytes for
            // three masks, 16 for four. Larger headers contain them.
            int maskSize = headerSize == 40 ?
                (compression == 3 ? 12 : compression == 6 ? 16 : 0) : 0;
            long paletteOffset = headerSize + maskSize;
            long colorTable = declaredColors * 4;
            long pixelOffset = paletteOffset + colorTable;
            // Rows are padded to 4-byte multiples. Example: width 100 at 24 bits gives (2400 + 31)
            // / 32 * 4 = 300 bytes per row.
            long stride = (width * (long)bits + 31) / 32 * 4;
            if (pixelOffset + stride * height > bytes.Length)
                return false;
            var writer = new System.IO.BinaryWriter(target);
            // The header holds the "BM" signature, the total file size (DIB plus 14), a reserved
            // zero and the pixel offset. Example: an 8-bit image with a 40-byte header stores
            // pixels at 40 + 1024 + 14 = 1078.
            writer.Write((ushort)0x4D42);
            writer.Write(bytes.Length + 14);
            writer.Write(0);
            writer.Write((int)pixelOffset + 14);
            return true;
        }

        /// <summary>
        /// Tries other raster clipboard formats in list order and returns the first one that
        /// decodes within the size limits, or null.
        /// </summary>
        static Bitmap ReadAdditionalRaster(IDataObject data)
        {
            string[] names =
            {
                "image/jpeg", "JPEG", "JFIF", "image/bmp",
                "image/tiff", "TIFF", "Format17", "CF_DIBV5", DataFormats.Dib
            };
            foreach (string name in names)
            {
                object value = ReadClipboardFormat(data, name);
                byte[] bytes = value as byte[];
                System.IO.Stream stream = value as System.IO.Stream;
                if (bytes == null && stream != null)
                    bytes = ReadClipboardBytes(stream, 64 * 1024 * 1024);
                if (bytes == null || bytes.Length == 0 || bytes.Length > 64 * 1024 * 1024)
                    continue;
                using (var file = new System.IO.MemoryStream())
                {
                    // The DIB formats hold no file header, so one is written before the data is
                    // copied; a DIB that fails the header checks is skipped.
                    bool dib = name == DataFormats.Dib || name == "Format17" || name == "CF_DIBV5";
                    if (dib && !WriteDibFileHeader(file, bytes))
                        continue;
                    file.Write(bytes, 0, bytes.Length);
                    file.Position = 0;
                    try
                    {
                        using (var image = Image.FromStream(file))
                            return CopyImportImage(image);
                    }
                    catch (ArgumentException) { }
                    catch (System.Runtime.InteropServices.ExternalException) { }
                    catch (OutOfMemoryException) { }
                }
            }
            return null;
        }

        static string LimitClipboardText(string text)
        {
            return text != null && text.Length > 1000000 ? null : text;
        }

        static string ClipboardImageCommandText()
        {
            return UiLanguage.Select("Из изображения в буфере…", "From Clipboard Image…");
        }

        /// <summary>
        /// The worksheet getter is stored in the item's Tag, so the shared static click handler can
        /// find the sheet for the menu that raised the click.
        /// </summary>
        static void AddClipboardImageCommand(ToolStripItemCollection commands, Func<Worksheet> active)
        {
            ToolStripItem item = commands.Add(ClipboardImageCommandText(),
                null, PasteClipboardImageClick);
            item.Name = "FormulaPaste.ClipboardImage";
            item.Tag = active;
        }

        /// <summary>
        /// Resets the clipboard-image caption after a language change. The item is looked up by
        /// name in the given drop-down, and nothing happens when it is not there.
        /// </summary>
        internal static void RefreshClipboardImageCommand(ToolStripItem menu)
        {
            ToolStripItem item = ((ToolStripDropDownItem)menu).DropDownItems[
                "FormulaPaste.ClipboardImage"];
            if (item != null) item.Text = ClipboardImageCommandText();
        }

        static void PasteClipboardImageClick(object sender, EventArgs args)
        {
            var item = (ToolStripItem)sender;
            ForActiveSheet((Func<Worksheet>)item.Tag, PasteClipboardImage);
        }

        /// <summary>
        /// Unlike Paste, this command accepts only image data. With no image, it throws a
        /// FormatException, which TryImport shows as a message.
        /// </summary>
        static void PasteClipboardImage(MenuButtonArgs args)
        {
            IDataObject data = Clipboard.GetDataObject();
            using (Bitmap image = data == null ? null : ReadImage(data))
            {
                if (image == null)
                    throw new FormatException(UiLanguage.Select("В буфере обмена нет изображения. Скопируйте снимок и повторите.", "There is no image in the clipboard. Copy a screenshot and try again."));
                ImportImage(args, image);
            }
        }
    }
}

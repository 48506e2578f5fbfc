/*
 * Drives a review dialog that reads formulas from a bitmap through an external recognition process
 * and lets the user correct the text before it becomes Formula objects. The constructor builds the
 * controls, and ApplyReviewPresentation then rearranges them. Showing the form starts
 * RecognizeAsync, which renders the chosen crop to a padded temporary PNG and calls
 * RunWorkerWithTable on a pool thread. That path first looks for a ruled grid and reads its cells
 * in composite batches; otherwise RunWorker starts the x64 or x86 executable and parses its JSON.
 * The ranked alternatives fill the editor and combo box, and ReadReviewedFormula validates edits
 * and builds Result. The pending token source is the shared busy flag that blocks selection,
 * recognition and Insert.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SMath.Controls;
using SMath.Manager;
namespace FormulaPaste {
    // Interactive step before insertion: original screenshot on top, recognized LaTeX below,
    // both of which can be corrected before the equation is created.
    internal sealed class ImageReview : Form {
        /// <summary>
        /// Declared on a raw IntPtr so CheckOcrWindows can pass a hand-built buffer; that buffer is
        /// read only when the call returns 0.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "RtlGetVersion", ExactSpelling = true)]
        private static extern int RtlGetVersion(IntPtr version);
        /// <summary>
        /// Bitmap shown in the preview and cut for recognition. selectedImageArea, lastCrop and
        /// every crop passed to the OCR helpers are rectangles in this bitmap's pixel space, not in
        /// preview client space.
        /// </summary>
        private readonly Bitmap image;
        /// <summary>
        /// Passed unchanged to every Formula parse, rank and key call, so validation and ranking
        /// read decimal separators the same way.
        /// </summary>
        private readonly bool decimalComma;
        private readonly PictureBox preview;
        private readonly TextBox text;
        private readonly Label status;
        private readonly Button recognize, insert;
        private readonly ComboBox variants;
        private readonly CheckBox separate;
        /// <summary>
        /// Alternatives indexed like the combo box items. The second TextChanged handler writes
        /// edits into the selected slot, which is how HasManualDraft later spots them against
        /// recognizedCandidates. Set to null when a fresh recognition clears an unedited result.
        /// </summary>
        private string[] candidates;
        /// <summary>
        /// Alternatives labelled Cropped. It starts as an empty array, not null, so the Contains
        /// calls in ShowCandidates and ShowCandidate work before any single-block result exists.
        /// </summary>
        private string[] clippedCandidates = new string[0];
        /// <summary>
        /// First ranked candidate that occurs in none of the raw strings of a single-block result;
        /// null for multi-block results or when every candidate came straight from the worker.
        /// </summary>
        private string numericCandidate;
        /// <summary>
        /// Press point in preview client coordinates. It is non-null exactly while a left-button
        /// drag is in progress, which MoveSelection, CommitReviewCrop and DrawReviewSelection test.
        /// </summary>
        private Point? first;
        /// <summary>
        /// Live drag rectangle in client coordinates, already clipped to ImageBounds. It is emptied
        /// on release and on resize, so it only describes the current drag.
        /// </summary>
        private Rectangle selection;
        /// <summary>
        /// Non-null while RecognizeAsync runs. It acts as the dialog's busy flag: it blocks new
        /// drags and recognitions, disables the buttons and Insert, and is cancelled when the form
        /// closes.
        /// </summary>
        private CancellationTokenSource pending;
        /// <summary>
        /// Crop and split setting of the last started recognition, and whether one has started.
        /// CanRefine compares them with the current state.
        /// </summary>
        private Rectangle lastCrop;
        private bool lastSeparate;
        private bool tried;
        /// <summary>
        /// Number of areas in the last result. ReadReviewedFormula expects exactly this many
        /// blank-line separated paragraphs, so it must change together with candidates.
        /// </summary>
        private int blockCount;
        /// <summary>
        /// Editor text captured just before the worker starts, and again after an intermediate
        /// result is shown. Different text afterwards means the user typed while waiting.
        /// </summary>
        private string textBeforeRecognition;
        private Rectangle selectedImageArea;
        /// <summary>
        /// Unedited copy of the ranked alternatives, made by RememberAlternatives.
        /// </summary>
        private string[] recognizedCandidates;
        /// <summary>
        /// Cache for UpdateInsertEnabled: the text and area count last parsed, and the resulting
        /// error message, which is null when that parse succeeded.
        /// </summary>
        private string validatedText;
        private int validatedCount;
        private string validationError;
        /// <summary>
        /// The validation error last written to the status label. A later successful parse replaces
        /// exactly this message and leaves other messages alone.
        /// </summary>
        private string shownValidationError;

        /// <summary>
        /// Parsed formulas for the caller. Only Confirm assigns them, right before DialogResult
        /// becomes OK.
        /// </summary>
        internal Formula[] Result { get; private set; }

        /// <summary>
        /// Builds six rows in order: hint label, preview, caption, editor, status and button strip.
        /// ApplyReviewPresentation later finds controls by these row positions, so reordering the
        /// Controls.Add calls below breaks it.
        /// </summary>
        internal ImageReview(Bitmap image, bool decimalComma) {
            this.image = image;
            this.decimalComma = decimalComma;
            Text = UiLanguage.Select(
                "\u0424\u043e\u0440\u043c\u0443\u043b\u0430 \u0441 \u0438\u0437\u043e\u0431\u0440\u0430\u0436\u0435\u043d\u0438\u044f",
                "Formula from Image");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(720, 510);
            MinimumSize = new Size(560, 415);
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimizeBox = false; ShowInTaskbar = false;

            TableLayoutPanel layout = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(14)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Fixed editor row; ApplyReviewPresentation raises it to 104.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);
            layout.Controls.Add(new Label {
                Text = UiLanguage.Select(
                    "\u0424\u043e\u0440\u043c\u0443\u043b\u044b \u0441 \u0437\u0430\u043c\u0435\u0442\u043d\u044b\u043c\u0438 \u043f\u0440\u043e\u043c\u0435\u0436\u0443\u0442\u043a\u0430\u043c\u0438 \u0440\u0430\u0437\u0434\u0435\u043b\u044f\u044e\u0442\u0441\u044f. \u041c\u044b\u0448\u044c\u044e \u043c\u043e\u0436\u043d\u043e \u0432\u044b\u0434\u0435\u043b\u0438\u0442\u044c \u043e\u0431\u043b\u0430\u0441\u0442\u044c.",
                    "Formulas separated by large gaps are split. Drag to select an area."),
                AutoSize = true, Margin = new Padding(3, 3, 3, 8)
            });
            preview = new PictureBox {
                Image = image, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Cross,
                AccessibleName = UiLanguage.Select(
                    "\u0418\u0441\u0445\u043e\u0434\u043d\u043e\u0435 \u0438\u0437\u043e\u0431\u0440\u0430\u0436\u0435\u043d\u0438\u0435 \u0444\u043e\u0440\u043c\u0443\u043b\u044b",
                    "Original formula image")
            };
            layout.Controls.Add(preview);
            // Four handlers drive the selection and share first, selection and selectedImageArea.
            preview.MouseDown += StartSelection; preview.MouseMove += MoveSelection;
            preview.MouseUp += EndSelection; preview.Paint += PaintSelection;
            layout.Controls.Add(new Label {
                Text = UiLanguage.Select(
                    "\u0420\u0430\u0441\u043f\u043e\u0437\u043d\u0430\u043d\u043d\u0430\u044f \u0444\u043e\u0440\u043c\u0443\u043b\u0430. \u0421\u0432\u0435\u0440\u044c\u0442\u0435 \u0438 \u0438\u0441\u043f\u0440\u0430\u0432\u044c\u0442\u0435 \u0441\u0438\u043c\u0432\u043e\u043b\u044b \u043f\u0435\u0440\u0435\u0434 \u0432\u0441\u0442\u0430\u0432\u043a\u043e\u0439.",
                    "Check the recognized formula and correct any symbols before inserting."),
                AutoSize = true, Margin = new Padding(3, 10, 3, 3)
            });
            text = new TextBox {
                Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical,
                AccessibleName = UiLanguage.Select(
                    "\u0420\u0430\u0441\u043f\u043e\u0437\u043d\u0430\u043d\u043d\u0430\u044f \u0444\u043e\u0440\u043c\u0443\u043b\u0430",
                    "Recognized formula")
            };
            layout.Controls.Add(text);
            // Every edit refreshes the buttons. A second TextChanged handler registered below also
            // stores the edit in candidates and revalidates.
            text.TextChanged += (sender, e) => { UpdateButtons(); };
            status = new Label {
                AutoSize = true, MaximumSize = new Size(500, 0),
                Margin = new Padding(3, 4, 3, 4)
            };
            layout.Controls.Add(status);

            FlowLayoutPanel buttons = new FlowLayoutPanel {
                Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            Button cancel = new Button {
                Text = UiLanguage.Select("\u041e\u0442\u043c\u0435\u043d\u0430", "Cancel"),
                AutoSize = true, DialogResult = DialogResult.Cancel
            };
            // Insert has no DialogResult of its own. The dialog closes only when Confirm sets one
            // after a successful parse, so pressing Return on invalid text leaves it open.
            insert = new Button {
                Text = UiLanguage.Select("\u0412\u0441\u0442\u0430\u0432\u0438\u0442\u044c", "Insert"), AutoSize = true
            };
            recognize = new Button {
                Text = UiLanguage.Select("\u0420\u0430\u0441\u043f\u043e\u0437\u043d\u0430\u0442\u044c", "Recognize"),
                AutoSize = true
            };
            variants = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = 108,
                AccessibleName = UiLanguage.Select(
                    "\u0412\u0430\u0440\u0438\u0430\u043d\u0442\u044b \u0440\u0430\u0441\u043f\u043e\u0437\u043d\u0430\u0432\u0430\u043d\u0438\u044f",
                    "Recognition alternatives"),
                Visible = false
            };
            separate = new CheckBox {
                Text = UiLanguage.Select(
                    "\u0420\u0430\u0437\u0434\u0435\u043b\u044f\u0442\u044c \u0444\u043e\u0440\u043c\u0443\u043b\u044b",
                    "Split formulas"),
                AutoSize = true, Checked = true, Margin = new Padding(4, 7, 8, 3)
            };

            // With right-to-left flow the first added control sits rightmost.
            // ApplyReviewPresentation later moves all five into new panels.
            buttons.Controls.Add(cancel); buttons.Controls.Add(insert); buttons.Controls.Add(recognize);
            buttons.Controls.Add(variants); buttons.Controls.Add(separate);
            layout.Controls.Add(buttons); CancelButton = cancel; AcceptButton = insert;
            insert.Click += (sender, e) => { Confirm(); };
            variants.SelectedIndexChanged += (sender, e) => {
                // Items.Clear resets the index to -1 and raises this event; that case is ignored.
                int selected = variants.SelectedIndex; if (selected < 0) return;
                ShowCandidate(selected);
            };
            text.TextChanged += (sender, e) => {
                // Writes the edit into the selected alternative's slot, so switching away and back
                // keeps it. With a single candidate the combo box stays empty, SelectedIndex is -1
                // and nothing is stored; HasManualDraft covers that case by comparing the editor
                // itself.
                if (variants.SelectedIndex >= 0) candidates[variants.SelectedIndex] = text.Text;
                UpdateInsertEnabled();
            };
            separate.CheckedChanged += (sender, e) => { UpdateButtons(); };
            // A click runs the thorough pass exactly when CanRefine holds, which is also when the
            // button reads Refine.
            recognize.Click += async (sender, e) => { await RecognizeAsync(CanRefine()); };
            // The first pass starts only once the dialog is visible, and runs in the fast mode.
            Shown += async (sender, e) => { await RecognizeAsync(false); };
            UpdateButtons();
            // Runs after every control exists and the six-row layout is complete, because it looks
            // controls up by row.
            ApplyReviewPresentation(this, text, status, variants, separate, recognize, insert);
            ReserveCropStatus(status);
        }
        protected override void OnFormClosing(FormClosingEventArgs e) {
            base.OnFormClosing(e);
            // Cancelling only when the close goes ahead lets RecognizeAsync see
            // IsCancellationRequested after its await and drop the result instead of touching
            // disposed controls.
            if (!e.Cancel && pending != null) pending.Cancel();
        }
        private void StartSelection(object sender, MouseEventArgs e) {
            // No new drag can start while a recognition is pending. Capturing the mouse keeps
            // MouseMove and MouseUp coming when the pointer leaves the preview.
            if (e.Button != MouseButtons.Left || pending != null) return;
            first = e.Location; selection = Rectangle.Empty; preview.Capture = true; preview.Invalidate();
        }
        private void MoveSelection(object sender, MouseEventArgs e) {
            if (first == null) return;
            Point start = first.Value;
            // Keep the retained selection within the displayed image at every step of a drag.
            selection = Rectangle.Intersect(ImageBounds(), Rectangle.FromLTRB(
                Math.Min(start.X, e.X), Math.Min(start.Y, e.Y),
                Math.Max(start.X, e.X), Math.Max(start.Y, e.Y)));
            preview.Invalidate();
        }
        private void EndSelection(object sender, MouseEventArgs e) {
            // CommitReviewCrop returns true whenever a left-button drag ended. The crop may now
            // differ from lastCrop, so the button text and Insert state are recomputed.
            if (CommitReviewCrop(preview, image, status, ref first, ref selection,
                    ref selectedImageArea, ImageBounds(), e))
                UpdateButtons();
        }
        private void PaintSelection(object sender, PaintEventArgs e) {
            DrawReviewSelection(selection, selectedImageArea, ImageBounds(), image, first, e);
        }
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            // ImageBounds is computed live, so a resize mid-drag would shift every coordinate
            // after the initial hit test; a committed crop stays as a bitmap-space rectangle.
            CancelResizeDrag(ref first, preview);
            selection = Rectangle.Empty;
            // Resize is raised while the constructor sets ClientSize and MinimumSize, before
            // preview and recognize exist; these null checks cover that.
            if (preview != null) {
                preview.Invalidate();
                if (recognize != null) UpdateButtons();
            }
        }
        /// <summary>
        /// Reproduces the Zoom layout of the PictureBox: the bitmap is scaled by the smaller axis
        /// ratio and centred. Example: a 400×300 client and an 800×400 bitmap give scale 0.5, a
        /// 400×200 image and bounds (0, 50, 400, 200).
        /// </summary>
        private Rectangle ImageBounds() {
            Rectangle client = preview.ClientRectangle;
            float scale = Math.Min((float)client.Width / image.Width,
                (float)client.Height / image.Height);
            int width = (int)(image.Width * scale), height = (int)(image.Height * scale);
            return new Rectangle((client.Width - width) / 2, (client.Height - height) / 2, width, height);
        }
        /// <summary>
        /// Selected area in bitmap pixels, or the whole bitmap when nothing is selected.
        /// </summary>
        private Rectangle Crop() {
            return ReadReviewCrop(selectedImageArea, image);
        }
        /// <summary>
        /// True only when a recognition has started and neither the crop nor the split option has
        /// changed since. A click then reruns the same input in thorough mode.
        /// </summary>
        private bool CanRefine() {
            return tried && lastCrop == Crop() && lastSeparate == separate.Checked;
        }
        /// <summary>
        /// Renders the crop to a temporary PNG, runs recognition on a pool thread and applies the
        /// result on the UI thread. The thorough flag selects the slower worker mode.
        /// </summary>
        private async Task RecognizeAsync(bool thorough) {
            // Only one recognition runs at a time; a second call while one is pending returns at
            // once.
            if (pending != null) return;
            // The local source, not the field, is checked after each await and disposed in
            // finally, so this run keeps its own cancellation state after pending is cleared.
            CancellationTokenSource generation = new CancellationTokenSource();
            pending = generation;
            string file = null;
            try {
                UpdateButtons();
                status.Text = thorough
                    ? UiLanguage.Select(
                        "\u0423\u0442\u043e\u0447\u043d\u044f\u0435\u043c \u0440\u0430\u0441\u043f\u043e\u0437\u043d\u0430\u0432\u0430\u043d\u0438\u0435\u2026",
                        "Refining recognition…")
                    : UiLanguage.Select(
                        "\u0420\u0430\u0441\u043f\u043e\u0437\u043d\u0430\u0432\u0430\u043d\u0438\u0435 \u043d\u0430 \u043a\u043e\u043c\u043f\u044c\u044e\u0442\u0435\u0440\u0435\u2026",
                        "Recognizing formula…");
                // GetTempFileName creates an empty file that Save below overwrites. The finally
                // block deletes it whether or not recognition succeeds.
                file = Path.GetTempFileName();
                Rectangle crop = Crop();
                bool split = separate.Checked;
                // A fresh recognition without manual edits clears the earlier result first.
                if (!thorough && !HasManualDraft()) {
                    variants.Items.Clear(); variants.Visible = false;
                    candidates = null; ClearUneditedResult(text);
                }
                // Recorded before the work runs, so even a failed run counts as tried and the next
                // click with the same crop becomes Refine. lastCrop keeps the untrimmed crop,
                // which Crop() returns again.
                lastCrop = crop; lastSeparate = split; tried = true;
                // Dark screenshot bands are trimmed only when the crop is the whole bitmap.
                crop = PrepareOcrCrop(image, crop);
                // Downscale so the longer side is at most 1376 pixels; never enlarge.
                float resizeScale = Math.Min(1f, 1376f / Math.Max(crop.Width, crop.Height));
                // Example: a 2752×900 crop gets scale 0.5 and becomes 1376×450, while a 300×100
                // crop keeps scale 1. Math.Max keeps each side at least one pixel.
                Size prepared = new Size(Math.Max(1, (int)(crop.Width * resizeScale)),
                    Math.Max(1, (int)(crop.Height * resizeScale)));
                // The canvas is 24 pixels larger in each dimension, and DrawExactOcrCrop shifts
                // the drawing by 12 so a white border surrounds it.
                using (Bitmap output = CreateOcrCanvas(prepared.Width, prepared.Height)) {
                using (Graphics graphics = Graphics.FromImage(output)) {
                    graphics.Clear(Color.White);
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    DrawExactOcrCrop(graphics, image,
                        new Rectangle(Point.Empty, prepared), crop, GraphicsUnit.Pixel);
                }
                output.Save(file, ImageFormat.Png);
                }
                // split and thorough were read on the UI thread. The worker thread gets only these
                // values, the file path and the token. The snapshot is taken after any clearing
                // above, so text typed while the worker runs counts as a user edit.
                RememberReviewText();
                string[][][] blocks = await Task.Run(() => RunWorkerWithTable(file, split, thorough,
                    generation.Token));
                // The await resumes on the UI thread. A closed form or cancelled generation
                // discards the result, and finally still deletes the file and clears pending.
                if (IsDisposed || generation.IsCancellationRequested) return;
                bool parseable = Formula.CanReadImageBlocks(blocks, decimalComma);
                // Only the fast pass retries. An unparseable result that is not a table and has no
                // user edits is shown as is, then run again once in thorough mode on the same PNG.
                if (!thorough && !UseFirstRecognition(parseable, blocks)) {
                    status.Text = UiLanguage.Select(
                        "\u0423\u0442\u043e\u0447\u043d\u044f\u0435\u043c \u0440\u0430\u0441\u043f\u043e\u0437\u043d\u0430\u0432\u0430\u043d\u0438\u0435: \u043f\u0435\u0440\u0432\u044b\u0439 \u0440\u0435\u0437\u0443\u043b\u044c\u0442\u0430\u0442 \u043d\u0435 \u0443\u0434\u0430\u043b\u043e\u0441\u044c \u0440\u0430\u0437\u043e\u0431\u0440\u0430\u0442\u044c.",
                        "Refining recognition. The first result could not be parsed.");
                    blocks = await Task.Run(() => RunWorkerWithTable(file, split, true,
                        generation.Token));
                    if (IsDisposed || generation.IsCancellationRequested) return;
                }
                // User edits win over the new result; otherwise the ranked alternatives replace
                // the editor text.
                ApplyRecognitionResult(blocks);
            } catch (Exception e) {
                // Failures after cancellation or closing stay silent. GetBaseException reaches the
                // innermost exception behind any wrapping.
                if (!generation.IsCancellationRequested && !IsDisposed)
                    status.Text = UiLanguage.WorkerError(e.GetBaseException().Message);
            } finally {
                // A file that is still locked or denied is left behind rather than failing the
                // dialog.
                if (file != null) try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                // Clearing pending before UpdateButtons re-enables selection, the buttons and
                // Insert.
                pending = null; generation.Dispose();
                if (!IsDisposed) UpdateButtons();
            }
        }

        private void ShowCandidates(string[][][] blocks) {
            // blockCount is set before ranking, so the validation in ShowCandidate uses the new
            // area count. An empty ranking throws FormatException: RecognizeAsync shows it as an
            // error, and UseFirstRecognition ignores it.
            blockCount = blocks.Length;
            candidates = RememberAlternatives(Formula.RankImageBlocks(blocks, decimalComma));
            if (candidates.Length == 0)
                throw new FormatException(UiLanguage.Select(
                    "\u0424\u043e\u0440\u043c\u0443\u043b\u0430 \u043d\u0435 \u0440\u0430\u0441\u043f\u043e\u0437\u043d\u0430\u043d\u0430.",
                    "No formula was recognized."));

            numericCandidate = null; clippedCandidates = new string[0];
            // Labels are worked out only for single-block results, where blocks[0] holds the
            // worker's ranks, each an array of strings. Example: ranks [a], [b], [c, a] give
            // clipped [c], because a also appears in the first two ranks. numericCandidate is the
            // first ranked candidate found in none of the ranks.
            if (blockCount == 1) {
                string[][] ranked = blocks[0];
                numericCandidate = candidates.Except(
                    ranked.SelectMany(values => values),
                    StringComparer.Ordinal).FirstOrDefault();
                clippedCandidates = ranked.Skip(2).SelectMany(values => values).Except(
                    ranked.Take(2).SelectMany(values => values),
                    StringComparer.Ordinal).ToArray();
            }

            variants.Items.Clear();
            // The combo box appears only for two or more candidates. Setting SelectedIndex raises
            // SelectedIndexChanged, which calls ShowCandidate(0); with one candidate it is called
            // directly.
            variants.Visible = candidates.Length > 1;
            if (variants.Visible) {
                // Labels follow this order of priority: Similar symbols, then Cropped, then
                // Alternative with a 1-based number.
                for (int i = 0; i < candidates.Length; i++)
                    variants.Items.Add(candidates[i] == numericCandidate
                        ? UiLanguage.Select(
                            "\u041f\u043e\u0445\u043e\u0436\u0438\u0435 \u0437\u043d\u0430\u043a\u0438",
                            "Similar symbols")
                        : clippedCandidates.Contains(candidates[i])
                        ? UiLanguage.Select(
                            "\u0411\u0435\u0437 \u043a\u0440\u0430\u044f",
                            "Cropped")
                        : UiLanguage.Select(
                            "\u0412\u0430\u0440\u0438\u0430\u043d\u0442 ",
                            "Alternative ") + (i + 1));
                variants.SelectedIndex = 0;
            } else ShowCandidate(0);
        }

        private void ShowCandidate(int selected) {
            // Assigning Text raises both TextChanged handlers, which store the same text back into
            // candidates and refresh Insert.
            text.Text = candidates[selected];
            try {
                // Parsed first, so a FormatException skips all hint text and shows the parse error
                // instead.
                Formula[] parsed = (Formula[])ReadReviewedFormula(text.Text, decimalComma, blockCount);
                if (text.Text == numericCandidate)
                    status.Text = UiLanguage.Select(
                        "\u041f\u0440\u043e\u0432\u0435\u0440\u044c\u0442\u0435, \u0446\u0438\u0444\u0440\u044b \u044d\u0442\u043e \u0438\u043b\u0438 \u0431\u0443\u043a\u0432\u044b \u043d\u0430 \u043e\u0440\u0438\u0433\u0438\u043d\u0430\u043b\u0435.",
                        "Check whether the original image shows digits or letters.");
                else if (clippedCandidates.Contains(text.Text))
                    status.Text = UiLanguage.Select(
                        "\u0412\u0430\u0440\u0438\u0430\u043d\u0442 \u0431\u0435\u0437 \u043d\u0438\u0436\u043d\u0435\u0433\u043e \u043a\u0440\u0430\u044f \u0438\u0437\u043e\u0431\u0440\u0430\u0436\u0435\u043d\u0438\u044f. \u0421\u0432\u0435\u0440\u044c\u0442\u0435 \u043f\u0440\u0435\u0434\u0435\u043b\u044b \u0441 \u043e\u0440\u0438\u0433\u0438\u043d\u0430\u043b\u043e\u043c.",
                        "This result omits the bottom edge. Check the bounds against the original.");
                else if (blockCount > 1)
                    status.Text = UiLanguage.Select(
                        "\u041e\u0431\u043b\u0430\u0441\u0442\u0435\u0439 \u0440\u0430\u0441\u043f\u043e\u0437\u043d\u0430\u043d\u043e: ",
                        "Areas recognized: ") + blockCount + UiLanguage.Select(
                        ". \u0421\u0432\u0435\u0440\u044c\u0442\u0435 \u0444\u043e\u0440\u043c\u0443\u043b\u044b \u043f\u043e \u0441\u0442\u0440\u043e\u043a\u0430\u043c.",
                        ". Check each line against the image.");
                else
                    status.Text = candidates.Length > 1
                        ? UiLanguage.Select(
                            "\u0421\u0432\u0435\u0440\u044c\u0442\u0435 \u0432\u0430\u0440\u0438\u0430\u043d\u0442\u044b \u0441\u043e \u0441\u043d\u0438\u043c\u043a\u043e\u043c",
                            "Compare the alternatives with the image")
                        : UiLanguage.Select(
                            "\u0421\u0432\u0435\u0440\u044c\u0442\u0435 \u0437\u043d\u0430\u043a\u0438, \u0434\u0440\u043e\u0431\u0438 \u0438 \u043f\u0440\u0435\u0434\u0435\u043b\u044b \u0441\u043e \u0441\u043d\u0438\u043c\u043a\u043e\u043c",
                            "Check signs, decimals and bounds against the image");
                // May overwrite the status just set with the highlighted-symbol hint when another
                // alternative differs in meaning. Unit feedback follows only for a single parsed
                // formula.
                HighlightSemanticDifference(text, status, candidates, selected,
                    decimalComma, blockCount);
                if (parsed.Length == 1)
                    ReviewFeedback.ShowReviewUnits(text, status, parsed[0].Terms);
            } catch (FormatException error) {
                status.Text = error.Message; ReviewFeedback.SelectErrorToken(text, status);
            }
        }

        // Runs RecognizeFormula.exe on the PNG file and reads the candidates it prints as JSON.
        static string[][][] RunWorkerArchitecture(string path, bool split, bool thorough,
            CancellationToken cancellation, bool use64) {
            // The x64 build sits directly in the ocr folder beside the assembly that holds Plugin;
            // the x86 build sits in its x86 subfolder.
            string directory = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "ocr");
            string worker = Path.Combine(directory, use64
                ? "RecognizeFormula.exe"
                : Path.Combine("x86", "RecognizeFormula.exe"));
            // RuntimeDetails maps FileNotFoundException to a start failure, so a missing x64 build
            // still lets RunWorker try x86.
            if (!File.Exists(worker))
                throw new FileNotFoundException(
                    "В папке плагина отсутствует модуль распознавания. Установите плагин из полного ZIP-архива.");

            // Example: split off and thorough on give the quoted path followed by --whole
            // --thorough.
            string arguments = "\"" + path + "\"" + (split ? "" : " --whole") + (thorough ? " --thorough" : "");
            // Shell execution must be off for the streams to be redirected; both streams are
            // decoded as UTF-8.
            ProcessStartInfo start = new ProcessStartInfo(worker, arguments) {
                WorkingDirectory = Path.GetDirectoryName(worker), UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(start)) {
                if (process == null) throw new InvalidOperationException(
                    "Не удалось запустить распознавание.");
                // Drain both streams concurrently so a full pipe buffer cannot stall the worker.
                Task<string> readOutput = process.StandardOutput.ReadToEndAsync();
                Task<string> readError = process.StandardError.ReadToEndAsync();
                Stopwatch ocrTimer = Stopwatch.StartNew();
                try {
                    // Polls every 120 ms so cancellation and the 90-second limit are noticed. Both
                    // throw, and finally then kills the process.
                    while (!process.WaitForExit(120)) {
                        cancellation.ThrowIfCancellationRequested();
                        if (ocrTimer.Elapsed.TotalSeconds > 90)
                            throw new TimeoutException(
                                "Распознавание заняло больше 90 секунд. Попробуйте выделить формулу.");
                    }
                    // The exit can be observed before the read tasks finish collecting the last
                    // output, so WaitForOcrOutput gives them up to one second.
                    WaitForOcrOutput(readOutput, readError, cancellation);
                    if (process.ExitCode != 0) {
                        // Standard error is reported trimmed and capped at 300 characters. An
                        // empty one falls back to a message built from the exit code.
                        string message = readError.GetAwaiter().GetResult().Trim();
                        if (message.Length > 300) message = message.Substring(0, 300);
                        throw new InvalidOperationException(
                            message.Length == 0 ? WorkerExitMessage(process.ExitCode) : message);
                    }
                    // Example: an object whose Blocks holds [[x]] and [[y]] yields two blocks,
                    // while a bare [[x, x2], [y]] yields one block with two ranks.
                    string json = readOutput.GetAwaiter().GetResult().Trim();
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    // An object carries several blocks; a bare array is a single block.
                    string[][][] blocks = json.StartsWith("{", StringComparison.Ordinal)
                        ? serializer.Deserialize<WorkerBatch>(json).Blocks
                        : new string[][][] { serializer.Deserialize<string[][]>(json) };
                    // This FormatException is not a start failure, so RunWorker rethrows it
                    // instead of trying the other architecture.
                    if (blocks == null || blocks.Length == 0
                        || Array.Exists(blocks, block => block == null))
                        throw new FormatException("Формула не распознана.");
                    return blocks;
                } finally {
                    // Also reached on timeout, cancellation or a parsing error.
                    // InvalidOperationException means the process is already gone.
                    if (!process.HasExited)
                        try { process.Kill(); process.WaitForExit(2000); }
                        catch (InvalidOperationException) { }
                }
            }
        }

        /// <summary>
        /// Deserialization target for the object form of the output; only Blocks is used.
        /// </summary>
        private sealed class WorkerBatch { public string[][][] Blocks { get; set; } }

        private void Confirm() {
            try {
                // On success DialogResult OK closes the modal dialog. On failure the dialog stays
                // open with the error token selected.
                Result = (Formula[])ReadReviewedFormula(text.Text, decimalComma, blockCount);
                DialogResult = DialogResult.OK;
            } catch (FormatException error) {
                status.Text = error.Message; text.Focus(); ReviewFeedback.SelectErrorToken(text, status);
            }
        }
        private void UpdateButtons() {
            // Every interactive control is disabled while a recognition is pending. The label
            // switches to Refine only when the dialog is idle and CanRefine holds.
            recognize.Enabled = pending == null;
            recognize.Text = pending == null && CanRefine()
                ? UiLanguage.Select(
                    "\u0423\u0442\u043e\u0447\u043d\u0438\u0442\u044c",
                    "Refine")
                : UiLanguage.Select(
                    "\u0420\u0430\u0441\u043f\u043e\u0437\u043d\u0430\u0442\u044c",
                    "Recognize");
            separate.Enabled = pending == null;
            variants.Enabled = pending == null;
            UpdateInsertEnabled();
        }

        private void RememberReviewText() {
            // ReviewTextChanged compares against this snapshot after the worker returns.
            textBeforeRecognition = text.Text;
        }

        private bool UseFirstRecognition(bool parseable, string[][][] blocks) {
            // Returns true to accept the first result. Tables are accepted as is, as are parseable
            // results and any run in which the user already edited.
            if (IsTableResult(blocks)) return true;
            if (parseable || ReviewTextChanged()) return true;
            // The unparseable candidates are shown while the retry runs. The snapshot is retaken
            // because ShowCandidates changed the editor itself, which ReviewTextChanged would
            // otherwise count as a user edit.
            try { ShowCandidates(blocks); } catch (FormatException) { }
            RememberReviewText();
            return false;
        }

        private void ApplyRecognitionResult(string[][][] blocks) {
            // When the user edited during recognition, the new blocks are dropped and the editor
            // is left alone.
            if (ReviewTextChanged())
                status.Text = UiLanguage.Select(
                    "\u0421\u043e\u0445\u0440\u0430\u043d\u0451\u043d \u0432\u0432\u0435\u0434\u0451\u043d\u043d\u044b\u0439 \u0432\u0430\u043c\u0438 \u0442\u0435\u043a\u0441\u0442. \u041f\u0440\u043e\u0432\u0435\u0440\u044c\u0442\u0435 \u0444\u043e\u0440\u043c\u0443\u043b\u0443 \u043f\u0435\u0440\u0435\u0434 \u0432\u0441\u0442\u0430\u0432\u043a\u043e\u0439.",
                    "Your edits were kept. Check the formula before inserting it.");
            else ShowCandidates(blocks);
        }

        private bool ReviewTextChanged() {
            // Catches both edits stored in candidates and typing since the last snapshot.
            return HasManualDraft()
                || !string.Equals(text.Text, textBeforeRecognition, StringComparison.Ordinal);
        }

        // Insert is available once the text parses; the last check is cached per text and
        // area count. Insert stays disabled while a recognition is pending.
        private void UpdateInsertEnabled() {
            // Hints tied to the previous text are cleared first, before validation may set a new
            // status.
            ReviewFeedback.ClearEditedUnitSummary(text, status);
            ClearEditedHint(text, status);
            string content = text.Text;
            // Insert needs an idle dialog, non-blank text, and one of: user typing, a recognition
            // of the current crop and split, or an edited alternative. Example: selecting a new
            // area makes CanRefine false, so Insert stays disabled until recognition runs again or
            // the user types.
            bool ready = pending == null && !string.IsNullOrWhiteSpace(content)
                && (text.Modified || CanRefine() || HasManualDraft());
            if (ready) {
                // Parsing runs only when the text or area count changed since the last check.
                // Repeated calls with the same text reuse validationError.
                if (validatedCount != blockCount || !string.Equals(validatedText, content, StringComparison.Ordinal)) {
                    validatedText = content; validatedCount = blockCount; validationError = null;
                    try { ReadReviewedFormula(content, decimalComma, blockCount); }
                    catch (FormatException error) { validationError = error.Message; }
                }
                if (validationError != null) {
                    // Remembered so that a later successful parse replaces exactly this message.
                    status.Text = validationError; shownValidationError = validationError;
                } else if (shownValidationError != null && status.Text == shownValidationError) {
                    // The hint echoed for the failure is gone once the user fixed the text.
                    status.Text = UiLanguage.Select(
                        "\u041f\u0440\u043e\u0432\u0435\u0440\u044c\u0442\u0435 \u0444\u043e\u0440\u043c\u0443\u043b\u0443 \u043f\u043e\u0441\u043b\u0435 \u043f\u0440\u0430\u0432\u043a\u0438",
                        "Check the edited formula");
                    shownValidationError = null;
                }
            }
            insert.Enabled = ready && validationError == null;
        }

        // Tries the x64 worker first; when it cannot start or load its runtime, the x86 worker
        // gets one attempt before the user sees an error. Cancellation is never retried.
        static string[][][] RunWorker(string path, bool split, bool thorough,
            CancellationToken cancellation) {
            // The Windows check runs before either architecture is tried. When it rejects the
            // platform it throws PlatformNotSupportedException with FP-OS.
            CheckOcrWindows();
            cancellation.ThrowIfCancellationRequested();
            string x64Details = null;
            // The x64 build is attempted only on a 64-bit operating system.
            if (Environment.Is64BitOperatingSystem) {
                try {
                    return RunWorkerArchitecture(path, split, thorough, cancellation, true);
                } catch (Exception error) {
                    x64Details = RuntimeDetails(error);
                    // A null detail means the error is not a start or load failure, such as
                    // cancellation, timeout or unparseable output. It is rethrown unchanged,
                    // without trying x86.
                    if (x64Details == null) throw;
                }
            }
            cancellation.ThrowIfCancellationRequested();
            try {
                return RunWorkerArchitecture(path, split, thorough, cancellation, false);
            } catch (Exception error) {
                string x86Details = RuntimeDetails(error);
                if (x86Details == null) throw;
                // Example: with both builds missing the message is FP-CRT: x64
                // RecognizeFormula.exe (2); x86 RecognizeFormula.exe (2). An x86 message that
                // already carries FP-CRT arrives here without that prefix, so the prefix is not
                // doubled.
                string details = "x86 " + x86Details;
                if (x64Details != null) details = "x64 " + x64Details + "; " + details;
                throw new InvalidOperationException("FP-CRT: " + details);
            }
        }

        /// <summary>
        /// Returns a short detail for failures that count as the worker being unable to start or
        /// load, and null for all others. Only the listed native codes count; any other
        /// Win32Exception returns null.
        /// </summary>
        private static string RuntimeDetails(Exception error) {
            if (error is FileNotFoundException)
                return "RecognizeFormula.exe (2)";
            Win32Exception native = error as Win32Exception;
            if (native != null) {
                switch (native.NativeErrorCode) {
                case 2: case 3: case 126: case 127: case 193:
                case 216: case 1114: case 1157:
                    return "RecognizeFormula.exe (" + native.NativeErrorCode.ToString(
                        CultureInfo.InvariantCulture) + ")";
                }
                return null;
            }
            // Messages from WorkerExitMessage or from a nested RunWorker keep their detail without
            // the prefix.
            if (error.Message.StartsWith("FP-CRT: ", StringComparison.Ordinal))
                return error.Message.Substring("FP-CRT: ".Length);
            if (error.Message == "Не удалось загрузить библиотеки распознавания из папки плагина. Переустановите плагин из полного ZIP.")
                return "Microsoft.ML.OnnxRuntime.dll";
            return null;
        }

        private static string WorkerExitMessage(int code) {
            // X8 formats the 32-bit pattern, so a negative exit code prints as eight hex digits.
            // Exit code 1 gives FP-OCR: 0x00000001.
            string hexCode = "0x" + code.ToString("X8", CultureInfo.InvariantCulture);
            uint status = unchecked((uint)code);
            if (status == 0xC000001D || status == 0xC000007B || status == 0xC000012F
                || status == 0xC0000135 || status == 0xC0000139 || status == 0xC0000142)
                return "FP-CRT: RecognizeFormula.exe (" + hexCode + ")";
            return "FP-OCR: " + hexCode;
        }

        private static void ApplyReviewPresentation(Form dialog, TextBox editor,
            Label status, ComboBox variants, CheckBox split, Button recognize, Button insert) {
            // Controls[0] is the layout panel, the only control the constructor adds to the form.
            // The casts below depend on the constructor's row order.
            TableLayoutPanel layout = (TableLayoutPanel)dialog.Controls[0];
            // Mono's GetControlFromPosition sees only pinned cells, so the assigned positions are pinned first.
            foreach (Control control in layout.Controls) layout.SetCellPosition(control, layout.GetPositionFromControl(control));
            Label hint = (Label)layout.GetControlFromPosition(0, 0);
            PictureBox picture = (PictureBox)layout.GetControlFromPosition(0, 1);
            Label label = (Label)layout.GetControlFromPosition(0, 2);
            FlowLayoutPanel buttons = (FlowLayoutPanel)layout.GetControlFromPosition(0, 5);
            Button cancel = (Button)dialog.CancelButton;
            // Layout is suspended while margins, rows and panels change, then resumed with a
            // forced layout.
            dialog.SuspendLayout();
            layout.SuspendLayout();
            dialog.ShowIcon = false;
            layout.Padding = new Padding(16);
            layout.ColumnStyles.Clear();
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            hint.Text = UiLanguage.Select(
                "\u0412\u044b\u0434\u0435\u043b\u0438\u0442\u0435 \u043d\u0443\u0436\u043d\u0443\u044e \u043e\u0431\u043b\u0430\u0441\u0442\u044c \u043d\u0430 \u0441\u043d\u0438\u043c\u043a\u0435",
                "Drag to select an area of the image");
            hint.Margin = new Padding(0, 0, 0, 8);
            picture.Margin = new Padding(0, 0, 0, 16);
            label.Text = UiLanguage.Select(
                "\u0420\u0430\u0441\u043f\u043e\u0437\u043d\u0430\u043d\u043d\u0430\u044f \u0444\u043e\u0440\u043c\u0443\u043b\u0430",
                "Recognized formula");
            label.Margin = new Padding(0, 0, 0, 8);
            editor.Margin = Padding.Empty;
            // A monospaced face keeps brackets and separators readable.
            editor.Font = new Font("Consolas", 10f);
            // The font is kept in Tag so ReleaseEditorFont can dispose it when the editor is
            // disposed.
            editor.Tag = editor.Font;
            editor.Disposed += ReleaseEditorFont;
            layout.RowStyles[3].Height = 104f;
            status.Margin = new Padding(0, 8, 0, 12);
            status.MaximumSize = Size.Empty;
            status.Dock = DockStyle.Top;
            // Finds the widest possible item text across the three kinds of label. Alternative 99
            // covers two-digit numbers.
            int alternativeWidth = TextRenderer.MeasureText(
                UiLanguage.Select("\u0412\u0430\u0440\u0438\u0430\u043d\u0442 99", "Alternative 99"),
                variants.Font).Width;
            int altSignWidth = TextRenderer.MeasureText(
                UiLanguage.Select("\u041f\u043e\u0445\u043e\u0436\u0438\u0435 \u0437\u043d\u0430\u043a\u0438", "Similar symbols"),
                variants.Font).Width;
            int altCropWidth = TextRenderer.MeasureText(
                UiLanguage.Select("\u0411\u0435\u0437 \u043a\u0440\u0430\u044f", "Cropped"),
                variants.Font).Width;
            int measuredWidth = Math.Max(alternativeWidth, Math.Max(altSignWidth, altCropWidth));
            // Reserve the drop-down button width so the longest item is not cut off.
            variants.Width = Math.Max(120, measuredWidth
                + SystemInformation.VerticalScrollBarWidth + 12);
            // Centres the combo box on the 28-pixel button height; a preferred height of 22 gives
            // a top margin of 3.
            variants.Margin = new Padding(0, (28 - variants.PreferredHeight) / 2, 8, 0);
            split.Margin = new Padding(0, (28 - split.GetPreferredSize(Size.Empty).Height) / 2,
                8, 0);
            split.AccessibleDescription = UiLanguage.Select(
                "\u0420\u0430\u0437\u0434\u0435\u043b\u044f\u0435\u0442 \u0444\u043e\u0440\u043c\u0443\u043b\u044b, \u043c\u0435\u0436\u0434\u0443 \u043a\u043e\u0442\u043e\u0440\u044b\u043c\u0438 \u043d\u0430 \u0441\u043d\u0438\u043c\u043a\u0435 \u0435\u0441\u0442\u044c \u0437\u0430\u043c\u0435\u0442\u043d\u044b\u0439 \u043f\u0440\u043e\u043c\u0435\u0436\u0443\u0442\u043e\u043a",
                "Splits formulas separated by large gaps in the image");
            foreach (Button button in new[] { recognize, insert, cancel }) {
                button.MinimumSize = new Size(88, 28);
                button.Margin = new Padding(0, 0, 8, 0);
            }
            // The last button of each group carries no trailing margin.
            recognize.Margin = Padding.Empty; cancel.Margin = Padding.Empty;
            // The left group holds the split option, the alternatives and Recognize, and takes the
            // old strip's tab position. Insert and Cancel get the next position.
            FlowLayoutPanel leftButtons = new FlowLayoutPanel {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill,
                Margin = Padding.Empty, TabIndex = buttons.TabIndex, TabStop = false,
                WrapContents = false
            };
            leftButtons.Controls.Add(split); leftButtons.Controls.Add(variants);
            leftButtons.Controls.Add(recognize);
            split.TabIndex = 0; variants.TabIndex = 1; recognize.TabIndex = 2;

            FlowLayoutPanel okCancel = new FlowLayoutPanel {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Margin = Padding.Empty,
                TabIndex = buttons.TabIndex + 1, TabStop = false, WrapContents = false
            };
            okCancel.Controls.Add(insert); okCancel.Controls.Add(cancel);
            insert.TabIndex = 0; cancel.TabIndex = 1;
            // Adding a control to another panel removes it from its old parent, so disposing the
            // emptied strip leaves the moved controls alive.
            layout.Controls.Remove(buttons);
            buttons.Dispose();
            // A seventh row is added so Insert and Cancel sit below the left group at the bottom
            // right.
            layout.RowCount = 7;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            okCancel.Margin = new Padding(0, 8, 0, 0);
            layout.Controls.Add(leftButtons, 0, 5);
            layout.Controls.Add(okCancel, 0, 6);
            // Reassigned to the same buttons after their move, which keeps Return and Escape
            // bound.
            dialog.AcceptButton = insert;
            dialog.CancelButton = cancel;
            layout.ResumeLayout(true);
            dialog.ResumeLayout(true);
        }

        // The dialog owns this GDI font for its entire lifetime.
        private static void ReleaseEditorFont(object sender, EventArgs args) {
            ((Font)((TextBox)sender).Tag).Dispose();
        }

        /// <summary>
        /// Crop() reads through this helper, and an empty area stands for the whole bitmap.
        /// </summary>
        private static Rectangle ReadReviewCrop(Rectangle selectedArea, Bitmap source) {
            // A non-empty rectangle is a defensive copy made when the user finished the drag.
            if (!selectedArea.IsEmpty) return selectedArea;
            return new Rectangle(Point.Empty, source.Size);
        }

        /// <summary>
        /// Converts a client-space drag to bitmap pixels. Left and top round down and right and
        /// bottom round up, so every partly covered source pixel is included. The long arithmetic
        /// keeps large products from overflowing int.
        /// </summary>
        private static Rectangle StoreReviewSelection(Rectangle selection, Rectangle imageBounds,
            Bitmap source) {
            Rectangle visible = Rectangle.Intersect(selection, imageBounds);
            // A non-empty intersection also means the bounds are non-zero, so the divisions below
            // never divide by zero.
            if (visible.Width <= 0 || visible.Height <= 0) return Rectangle.Empty;
            // Example: bounds (0, 50, 400, 200) over an 800×400 bitmap and a visible area from
            // (10, 60) to (101, 111) give left 20, top 20, right (80800 + 399) / 400 = 202 and
            // bottom (24400 + 199) / 200 = 122.
            int left = (int)((long)(visible.Left - imageBounds.Left) * source.Width / imageBounds.Width);
            int top = (int)((long)(visible.Top - imageBounds.Top) * source.Height / imageBounds.Height);
            int right = (int)(((long)(visible.Right - imageBounds.Left) * source.Width
                + imageBounds.Width - 1L) / imageBounds.Width);
            int bottom = (int)(((long)(visible.Bottom - imageBounds.Top) * source.Height
                + imageBounds.Height - 1L) / imageBounds.Height);
            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        /// <summary>
        /// During a drag the live rectangle is drawn. Otherwise the stored bitmap crop is mapped
        /// back through the current ImageBounds, so it follows resizes.
        /// </summary>
        private static void DrawReviewSelection(Rectangle dragArea, Rectangle selectedArea,
            Rectangle imageBounds, Bitmap source, Point? start, PaintEventArgs args) {
            Rectangle display = dragArea;
            if (start == null) {
                if (selectedArea.IsEmpty) return;
                // Draw the retained crop on every repaint, mapped from bitmap space back
                // to the displayed image.
                double scaleX = (double)imageBounds.Width / source.Width;
                double scaleY = (double)imageBounds.Height / source.Height;
                int left = imageBounds.Left + (int)Math.Round(selectedArea.Left * scaleX);
                int top = imageBounds.Top + (int)Math.Round(selectedArea.Top * scaleY);
                int right = imageBounds.Left + (int)Math.Round(selectedArea.Right * scaleX);
                int bottom = imageBounds.Top + (int)Math.Round(selectedArea.Bottom * scaleY);
                // Kept at least one pixel wide and tall, so a very small crop stays visible.
                display = Rectangle.FromLTRB(left, top,
                    Math.Max(left + 1, right), Math.Max(top + 1, bottom));
            }
            Rectangle visible = Rectangle.Intersect(display, imageBounds);
            if (visible.Width <= 0 || visible.Height <= 0) return;
            // Pen width follows the DPI: 1 pixel at 96 dpi and 1.5 at 144. Width - 1 and Height -
            // 1 keep the outline inside the rectangle, because DrawRectangle covers one extra
            // pixel.
            using (Pen pen = new Pen(SystemColors.Highlight, args.Graphics.DpiX / 96f))
                args.Graphics.DrawRectangle(pen, visible.X, visible.Y,
                    visible.Width - 1, visible.Height - 1);
        }

        private static void ClearUneditedResult(TextBoxBase editor) {
            // Modified is set by user typing, so an edited draft survives a fresh recognition.
            if (!editor.Modified) editor.Clear();
        }

        private static void ReserveCropStatus(Label status) {
            // Reserve two text lines so status changes do not resize the layout.
            status.MinimumSize = new Size(0, 2 * TextRenderer.MeasureText("Ag", status.Font).Height);
        }

        /// <summary>
        /// A click without movement inside the image resets the selection to the whole bitmap;
        /// outside the image it changes nothing. A drag whose mapped crop is empty keeps the
        /// previous area. Returns false only when no left-button drag was in progress.
        /// </summary>
        static bool CommitReviewCrop(PictureBox preview, Bitmap source, Label status,
            ref Point? start, ref Rectangle dragArea, ref Rectangle selectedArea,
            Rectangle imageBounds, MouseEventArgs mouse) {
            if (start == null || mouse.Button != MouseButtons.Left) return false;
            Point pressed = start.Value, released = mouse.Location;
            if (pressed == released) { if (imageBounds.Contains(released)) selectedArea = Rectangle.Empty; }
            else {
                Rectangle drag = Rectangle.FromLTRB(Math.Min(pressed.X, released.X),
                    Math.Min(pressed.Y, released.Y), Math.Max(pressed.X, released.X),
                    Math.Max(pressed.Y, released.Y));
                Rectangle bitmapCrop = StoreReviewSelection(drag, imageBounds, source);
                // A committed selection must survive resize; a degenerate release keeps the
                // previously retained area instead of clearing it as a side effect.
                if (!bitmapCrop.IsEmpty) selectedArea = bitmapCrop;
            }
            // Ends the drag whatever the outcome and reports the resulting selection in the
            // status.
            start = null; dragArea = Rectangle.Empty; preview.Capture = false; preview.Invalidate();
            status.Text = selectedArea.IsEmpty
                ? UiLanguage.Select("\u0412\u044b\u0431\u0440\u0430\u043d \u0432\u0435\u0441\u044c \u043a\u0430\u0434\u0440",
                    "The entire image is selected")
                : UiLanguage.Select(
                    "\u0424\u0440\u0430\u0433\u043c\u0435\u043d\u0442 \u0432\u044b\u0434\u0435\u043b\u0435\u043d. \u041d\u0430\u0436\u043c\u0438\u0442\u0435 \u00ab\u0420\u0430\u0441\u043f\u043e\u0437\u043d\u0430\u0442\u044c\u00bb.",
                    "Area selected. Click Recognize.");
            return true;
        }

        // A resize abandons a drag in progress: the press point and the live ImageBounds would
        // otherwise be mixed into one selection.
        static void CancelResizeDrag(ref Point? start, PictureBox preview) {
            if (start == null) return;
            start = null;
            if (preview != null) preview.Capture = false;
        }

        private static Bitmap CreateOcrCanvas(int width, int height) {
            // Leave a 12-pixel border around the crop so text at its edge is not clipped.
            return new Bitmap(width + 24, height + 24);
        }

        static void DrawExactOcrCrop(Graphics graphics, Image source, Rectangle destination,
            Rectangle crop, GraphicsUnit unit) {
            // Matches the 12-pixel border of CreateOcrCanvas.
            destination.Offset(12, 12);
            Rectangle whole = new Rectangle(Point.Empty, source.Size);
            // The whole bitmap is drawn directly, and any other crop is cloned first. The crop
            // lies inside the bitmap because StoreReviewSelection rounds right and bottom up to at
            // most the bitmap size.
            if (whole == crop) {
                DrawOcrPixels(graphics, source, destination, unit);
                return;
            }
            // Clone snapshots only the selected pixels.
            using (Bitmap selected = ((Bitmap)source).Clone(crop,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                DrawOcrPixels(graphics, selected, destination, unit);
        }

        private static void DrawOcrPixels(Graphics graphics, Image image, Rectangle destination,
            GraphicsUnit unit) {
            using (ImageAttributes attributes = new ImageAttributes()) {
                // Mirrored tiling gives the scaling filter real edge pixels to sample beyond the
                // border, instead of blending the edge with the surrounding background.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                graphics.DrawImage(image, destination, 0, 0, image.Width, image.Height,
                    unit, attributes);
            }
        }

        /// <summary>
        /// Measures a uniform band at one edge, stepping inward from row outside by direction for
        /// at most a quarter of the height. Each row gets 32 samples, classed dark when every
        /// channel is below 68 and light when every channel is above 215. The scan stops at the
        /// first run of four mostly light rows; the rows before that run form the band, which is
        /// returned only if it qualifies, else 0.
        /// </summary>
        static int EdgeBandHeight(Bitmap bitmap, int outside, int direction) {
            int lightRun = 0, whiteRun = 0, darkRows = 0, blackRows = 0;
            // Minimum height for a band that is mostly but not fully dark: 6 rows, or height / 80
            // for tall images, for example 15 for 1200 rows.
            int thickness = Math.Max(6, bitmap.Height / 80);
            for (int distance = 0; distance < bitmap.Height / 4; distance++) {
                int row = outside + direction * distance;
                int black = 0, light = 0;
                // Sample 32 points across the row rather than reading every pixel.
                for (int sample = 0; sample < 32; sample++) {
                    Color pixel = bitmap.GetPixel((2 * sample + 1) * bitmap.Width / 64, row);
                    if (pixel.A > 245 && pixel.R < 68 && pixel.G < 68 && pixel.B < 68) black++;
                    else if (pixel.A > 245 && pixel.R > 215 && pixel.G > 215 && pixel.B > 215) light++;
                }
                // An edge row that is not mostly dark has no band.
                if (distance == 0 && black < 25) return 0;
                if (black >= 25) darkRows++;
                // blackRows counts rows whose samples are all dark, lightRun counts consecutive
                // mostly light rows, and whiteRun counts consecutive rows whose samples are all
                // light.
                if (black == 32) blackRows++;
                lightRun = light >= 25 ? lightRun + 1 : 0;
                whiteRun = light == 32 ? whiteRun + 1 : 0;
                if (lightRun == 4) {
                    int height = distance - lightRun + 1;
                    // Either a fully dark band or a real border-to-background transition
                    // can be trimmed. A formula gradually reaching the edge is not one.
                    bool exact = height > 0 && blackRows == height && whiteRun == lightRun;
                    // Example: on a 1200-row image with thickness 15, a 16-row band with 12 mostly
                    // dark rows passes, because 12 >= 16 * 3 / 4.
                    bool multiple = height >= thickness
                        && darkRows >= height * 3 / 4;
                    return exact || multiple ? height : 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// Only a whole-bitmap crop of at least 96×96 pixels is trimmed, so a selected area is used
        /// as is. destination shrinks in proportion: a 1000-row crop drawn 500 rows high with a
        /// 20-row top band moves down by 10.
        /// </summary>
        static void TrimScreenshotBands(Image source, ref Rectangle crop, ref Rectangle destination) {
            Bitmap bitmap = source as Bitmap;
            if (bitmap == null || crop.Location != Point.Empty || crop.Size != bitmap.Size
                || bitmap.Width < 96 || bitmap.Height < 96) return;
            int top = EdgeBandHeight(bitmap, 0, 1);
            int bottom = EdgeBandHeight(bitmap, bitmap.Height - 1, -1);
            if (top == 0 && bottom == 0) return;
            int topPixels = destination.Height * top / crop.Height;
            int bottomPixels = destination.Height * bottom / crop.Height;
            crop.Y += top; crop.Height -= top + bottom;
            destination.Y += topPixels; destination.Height -= topPixels + bottomPixels;
        }

        /// <summary>
        /// Returns the crop with dark top and bottom screenshot bands removed, or unchanged when
        /// TrimScreenshotBands declines.
        /// </summary>
        static Rectangle PrepareOcrCrop(Image source, Rectangle crop) {
            Rectangle original = crop;
            TrimScreenshotBands(source, ref crop, ref original);
            return crop;
        }

        private static void HighlightUncertainty(TextBox editor, Label status,
            string[] alternatives, int selected) {
            if (alternatives.Length < 2 || editor.Text.Length > 16384) return;
            MatchCollection current = Regex.Matches(editor.Text, @"\\[a-zA-Z]+|\\[^\r\n]|[^\s]");
            for (int index = 0; index < alternatives.Length; index++) {
                if (index == selected || string.IsNullOrWhiteSpace(alternatives[index])) continue;
                MatchCollection comparison = Regex.Matches(alternatives[index],
                    @"\\[a-zA-Z]+|\\[^\r\n]|[^\s]");
                if (current.Count != comparison.Count) continue;
                int difference = FindSingleDifference(current, comparison);
                if (difference < 0) continue;
                Match match = current[difference];
                editor.HideSelection = false;
                editor.Select(match.Index, match.Length);
                editor.ScrollToCaret();
                status.Text = UncertaintyHint();
                return;
            }
        }

        private static int FindSingleDifference(MatchCollection current, MatchCollection comparison) {
            int result = -1;
            for (int index = 0; index < current.Count; index++)
                if (!string.Equals(current[index].Value, comparison[index].Value,
                        StringComparison.Ordinal)) {
                    if (result >= 0) return -1;
                    result = index;
                }
            return result;
        }

        /// <summary>
        /// Called on every validation pass. Once the user has typed, a highlighted-symbol hint no
        /// longer matches the text.
        /// </summary>
        private static void ClearEditedHint(TextBox editor, Label status) {
            if (editor != null && status != null && editor.Modified
                && status.Text == UncertaintyHint())
                // Only a label whose contents are exactly this control-authored hint
                // is a candidate. Guidance for the user's own edit remains displayed.
                status.Text = UiLanguage.Select(
                    "\u041f\u0440\u043e\u0432\u0435\u0440\u044c\u0442\u0435 \u0444\u043e\u0440\u043c\u0443\u043b\u0443 \u043f\u043e\u0441\u043b\u0435 \u043f\u0440\u0430\u0432\u043a\u0438",
                    "Check the edited formula");
        }

        /// <summary>
        /// The hint text has one source because ClearEditedHint detects the hint by exact string
        /// equality.
        /// </summary>
        private static string UncertaintyHint() {
            return UiLanguage.Select(
                "\u0421\u0432\u0435\u0440\u044c\u0442\u0435 \u0432\u044b\u0434\u0435\u043b\u0435\u043d\u043d\u044b\u0439 \u0437\u043d\u0430\u043a \u0441\u043e \u0441\u043d\u0438\u043c\u043a\u043e\u043c",
                "Check the highlighted symbol against the image");
        }

        private static void CheckOcrWindows() {
            // The buffer starts with its own size, as RtlGetVersion requires. The 32-bit value at
            // offset 4 is then compared with 10, and a smaller value rejects the platform with
            // FP-OS. If the call fails, the check is skipped.
            IntPtr info = Marshal.AllocHGlobal(276);
            try {
                Marshal.WriteInt32(info, 276);
                if (RtlGetVersion(info) == 0 && Marshal.ReadInt32(info, 4) < 10)
                    throw new PlatformNotSupportedException("FP-OS");
            } finally { Marshal.FreeHGlobal(info); }
        }

        private static void WaitForOcrOutput(Task output, Task error,
            CancellationToken cancellation) {
            // Waits up to one second for both reads. Cancellation throws
            // OperationCanceledException, and a read that has not finished becomes a
            // TimeoutException.
            Task[] drains = { output, error };
            if (!Task.WaitAll(drains, 1000, cancellation))
                throw new TimeoutException(UiLanguage.Select(
                    "\u041c\u043e\u0434\u0443\u043b\u044c \u0440\u0430\u0441\u043f\u043e\u0437\u043d\u0430\u0432\u0430\u043d\u0438\u044f \u043d\u0435 \u0432\u0435\u0440\u043d\u0443\u043b \u0440\u0435\u0437\u0443\u043b\u044c\u0442\u0430\u0442. \u041f\u043e\u043f\u0440\u043e\u0431\u0443\u0439\u0442\u0435 \u0435\u0449\u0451 \u0440\u0430\u0437.",
                    "The recognition process did not return a result. Try again."));
        }

        /// <summary>
        /// Runs on the pool thread. The PNG is the padded canvas from RecognizeAsync, so content
        /// strips the 12-pixel border. A ruled table is tried first on the ink bounds, then on the
        /// full content if the two differ; the general worker runs only when neither yields a
        /// table.
        /// </summary>
        static string[][][] RunWorkerWithTable(string path, bool split, bool thorough,
            CancellationToken token) {
            CheckOcrPack();
            token.ThrowIfCancellationRequested();
            Stopwatch timer = Stopwatch.StartNew();
            bool gridReached = false;
            try {
                // The bitmap is disposed before the worker runs, which releases the file that GDI+
                // holds open while the image is loaded.
                using (Bitmap bitmap = new Bitmap(path)) {
                    Rectangle content = new Rectangle(12, 12, bitmap.Width - 24, bitmap.Height - 24);
                    Rectangle whole = FindInkBounds(bitmap, content, token);
                    gridReached = true;
                    TraceOcr(timer, "ink-bounds", true);
                    string[][][] result = TryReadTable(bitmap, whole, thorough, token);
                    if (result != null) return result;
                    if (whole != content) {
                        result = TryReadTable(bitmap, content, thorough, token);
                        if (result != null) return result;
                    }
                }
            } finally {
                // The success trace was already written above, so only a failure while finding the
                // ink bounds is traced here.
                if (!gridReached) TraceOcr(timer, "ink-bounds", false);
            }
            return RunOcrWorkerWithTrace(path, split, thorough, token);
        }

        /// <summary>
        /// Finds thin dark lines across content: vertical lines when vertical is true, horizontal
        /// ones otherwise. Up to 96 evenly spaced samples along each possible line are tested, and
        /// a line counts when at least 80 percent of them are dark. Returns bands as points whose X
        /// is the first and Y the end-exclusive coordinate in bitmap space.
        /// </summary>
        static List<Point> FindGridBands(Bitmap bitmap, Rectangle content, bool vertical,
            CancellationToken token) {
            token.ThrowIfCancellationRequested();
            List<Point> result = new List<Point>();
            // Too small to hold a grid; the empty list makes TryReadTable give up.
            if (content.Width < 28 || content.Height < 28) return result;
            int count = vertical ? content.Width : content.Height;
            int lineLength = vertical ? content.Height : content.Width;
            int sampleCount = Math.Min(96, lineLength);
            int[] counts = new int[count];
            byte[] row = new byte[content.Width * 4];
            // The whole bitmap is locked, because libgdiplus writes a locked sub-rectangle back at
            // the origin; origin is content's top-left pixel, so the row offsets below are
            // relative to content.
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            IntPtr origin = IntPtr.Add(data.Scan0, content.Top * data.Stride + content.Left * 4);
            try {
                if (vertical) {
                    // Count one vertical divider per row sample. A crude table has no lines at
                    // every pixel, but the line crosses nearly every sampled row in its column.
                    for (int sample = 0; sample < sampleCount; sample++) {
                        token.ThrowIfCancellationRequested();
                        // Samples the centres of sampleCount equal slices. For 300 rows and 96
                        // samples, sample 0 reads row 1 and sample 95 reads row 298.
                        int y = (2 * sample + 1) * lineLength / (2 * sampleCount);
                        Marshal.Copy(IntPtr.Add(origin, y * data.Stride), row, 0, row.Length);
                        for (int x = 0; x < count; x++)
                            if (DarkGridPixel(row, 4 * x)) counts[x]++;
                    }
                } else {
                    // Read each source row once and inspect every sampled column in that row.
                    int[] offsets = new int[sampleCount];
                    for (int sample = 0; sample < sampleCount; sample++)
                        offsets[sample] = 4 * ((2 * sample + 1) * lineLength / (2 * sampleCount));
                    for (int x = 0; x < count; x++) {
                        if ((x & 31) == 0) token.ThrowIfCancellationRequested();
                        Marshal.Copy(IntPtr.Add(origin, x * data.Stride), row, 0, row.Length);
                        int hits = 0;
                        for (int sample = 0; sample < sampleCount; sample++)
                            if (DarkGridPixel(row, offsets[sample])) hits++;
                        counts[x] = hits;
                    }
                }
            } finally { bitmap.UnlockBits(data); }

            int start = vertical ? content.Left : content.Top;
            // Runs wider than gap, which is max(8, count / 24), are treated as ink or fills rather
            // than lines and are dropped.
            int gap = Math.Max(8, count / 24);
            int runStart = -1;
            // i runs one past the end so that a run touching the last index is closed too.
            for (int i = 0; i <= count; i++) {
                // With 96 samples the threshold is 77 dark hits, because 77 * 5 = 385 >= 384 while
                // 76 * 5 = 380 is not.
                if (i < count && counts[i] * 5 >= sampleCount * 4) {
                    if (runStart < 0) runStart = i;
                } else if (runStart >= 0) {
                    if (i - runStart <= gap) result.Add(new Point(start + runStart, start + i));
                    runStart = -1;
                }
            }
            return result;
        }

        /// <summary>
        /// Turns line bands into cell spans, each running from the end of one line to the start of
        /// the next. An edge span before the first line or after the last is added only if it is at
        /// least max(12, 2/5 of the widest span) long, so a margin is not taken for a cell.
        /// </summary>
        static List<Point> GridSpans(List<Point> bands, int from, int until) {
            List<Point> result = new List<Point>();
            int pitch = 0;
            for (int i = 1; i < bands.Count; i++) {
                int a = bands[i - 1].Y, b = bands[i].X;
                // Any span narrower than 12 rejects the whole grid with an empty list.
                if (b - a < 12) return new List<Point>(); // horizontal glyph or noise
                result.Add(new Point(a, b)); pitch = Math.Max(pitch, b - a);
            }
            // Example: bands (10,12), (60,62) and (110,112) between 0 and 150 give spans (12,60)
            // and (62,110), a pitch of 48 and missing 19. The leading 10 pixels are skipped, and
            // (112,150) is appended.
            int missing = Math.Max(12, pitch * 2 / 5);
            if (bands[0].X - from >= missing) result.Insert(0, new Point(from, bands[0].X));
            int lastEnd = bands[bands.Count - 1].Y;
            if (until - lastEnd >= missing) result.Add(new Point(lastEnd, until));
            return result;
        }
        /// <summary>
        /// Cells are visited row by row and filled into text at row * columns + column. Cells
        /// without ink stay null and become ? in the matrix. A 60-second deadline is linked to the
        /// caller's token.
        /// </summary>
        static string[][][] RecognizeTable(Bitmap bitmap, List<Point> columns,
            List<Point> rows, bool thorough, CancellationToken token) {
            // Cells that contain ink are read in batches of up to 24, each in its own slot.
            string[] text = new string[checked(columns.Count * rows.Count)];
            List<int> positions = new List<int>(24);
            List<Rectangle> cells = new List<Rectangle>(24);
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                deadline.CancelAfter(TimeSpan.FromSeconds(60));
                try {
                    for (int row = 0; row < rows.Count; row++)
                        for (int column = 0; column < columns.Count; column++) {
                            deadline.Token.ThrowIfCancellationRequested();
                            Point y = rows[row], x = columns[column];
                            Rectangle cell = Rectangle.FromLTRB(
                                x.X + 1, y.X + 1, x.Y - 1, y.Y - 1);
                            if (!ContainsText(bitmap, cell)) continue;
                            positions.Add(row * columns.Count + column);
                            cells.Add(cell);
                            if (cells.Count == 24) ReadBatch(bitmap, cells, positions, text,
                                thorough, deadline.Token);
                        }
                    if (cells.Count > 0) ReadBatch(bitmap, cells, positions, text, thorough,
                        deadline.Token);
                    deadline.Token.ThrowIfCancellationRequested();
                } catch (OperationCanceledException) {
                    // The caller's own cancellation propagates as cancellation; only the deadline
                    // becomes a TimeoutException.
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException(UiLanguage.Select(
                        "\u0420\u0430\u0441\u043f\u043e\u0437\u043d\u0430\u0432\u0430\u043d\u0438\u0435 \u0442\u0430\u0431\u043b\u0438\u0446\u044b \u0437\u0430\u043d\u044f\u043b\u043e \u0441\u043b\u0438\u0448\u043a\u043e\u043c \u043c\u043d\u043e\u0433\u043e \u0432\u0440\u0435\u043c\u0435\u043d\u0438. \u0412\u044b\u0434\u0435\u043b\u0438\u0442\u0435 \u043c\u0435\u043d\u044c\u0448\u0435 \u0441\u0442\u0440\u043e\u043a.",
                        "Table recognition timed out. Select fewer rows."));
                }
            }
            // Example: a 2×2 table with one empty cell yields \begin{matrix}, then 1 & 2 \\, then
            // 3 & ?, then \end{matrix}, each on its own line.
            StringBuilder source = new StringBuilder("\\begin{matrix}\n");
            for (int row = 0; row < rows.Count; row++) {
                if (row != 0) source.Append(" \\\\").Append('\n');
                for (int column = 0; column < columns.Count; column++) {
                    if (column != 0) source.Append(" & ");
                    source.Append(text[row * columns.Count + column] ?? "?");
                }
            }
            source.Append("\n\\end{matrix}");
            // Returned as one block with one rank holding one string, which is the exact shape
            // IsTableResult checks.
            return new[] { new[] { new[] { source.ToString() } } };
        }

        /// <summary>
        /// Samples every second pixel in both directions and stops at the fourth opaque pixel whose
        /// channel sum is below 480.
        /// </summary>
        private static bool ContainsText(Bitmap image, Rectangle cell) {
            int ink = 0;
            for (int y = cell.Top; y < cell.Bottom; y += 2)
                for (int x = cell.Left; x < cell.Right; x += 2) {
                    Color pixel = image.GetPixel(x, y);
                    if (pixel.A > 200 && pixel.R + pixel.G + pixel.B < 480 && ++ink >= 4) return true;
                }
            return false;
        }

        static void ReadBatch(Bitmap source, List<Rectangle> cells,
            List<int> positions, string[] result, bool thorough, CancellationToken token) {
            string[][][] blocks = RunCells(source, cells, thorough, token);
            for (int i = 0; i < cells.Count; i++) {
                // Batch results are used by position only when the worker returns exactly one
                // block per cell; otherwise every cell goes to the fallback.
                string value = blocks != null && blocks.Length == cells.Count
                    ? ReadCell(blocks[i]) : null;
                if (value == null && cells.Count > 1) {
                    // One bad glyph must not reject the table. Fall back only for the
                    // affected cell.
                    string[][][] one = RunCells(source, new List<Rectangle> { cells[i] },
                        thorough, token);
                    if (one != null && one.Length == 1) value = ReadCell(one[0]);
                }
                // A cell that is still null after the fallback renders as ? in the matrix.
                result[positions[i]] = value;
            }
            // The lists are cleared so the caller can keep filling them.
            cells.Clear(); positions.Clear();
        }

        /// <summary>
        /// Packs cells into one composite PNG, at most four per row. Each cell sits in a slot sized
        /// for the largest scaled cell plus a 24-pixel border and is drawn 12 pixels in. Returns
        /// null on unreadable output so ReadBatch can fall back to single cells.
        /// </summary>
        static string[][][] RunCells(Bitmap source, List<Rectangle> cells, bool thorough,
            CancellationToken token) {
            token.ThrowIfCancellationRequested();
            int width = 0, height = 0;
            foreach (Rectangle cell in cells) {
                Size scaled = CellSize(cell, 512, 200);
                width = Math.Max(width, scaled.Width);
                height = Math.Max(height, scaled.Height);
            }
            int batchColumns = Math.Min(4, cells.Count);
            // Example: six cells whose largest scaled size is 300×80 give 4 columns, 2 rows and
            // 324×104 slots, making a 1296×208 image. Cell 5 lands at (336, 116).
            int batchRows = (cells.Count + batchColumns - 1) / batchColumns;
            int slotWidth = width + 24, slotHeight = height + 24;
            // A GUID gives each batch its own file name.
            string file = Path.Combine(Path.GetTempPath(), "FormulaPaste-table-" +
                Guid.NewGuid().ToString("N") + ".png");
            string manifest = file + ".cells";
            try {
                string[] geometry = new string[cells.Count];
                using (Bitmap image = new Bitmap(slotWidth * batchColumns,
                    slotHeight * batchRows))
                using (Graphics graphics = Graphics.FromImage(image)) {
                    graphics.Clear(Color.White);
                    for (int i = 0; i < cells.Count; i++) {
                        Rectangle crop = cells[i];
                        Size scaled = CellSize(crop, 512, 200);
                        Rectangle destination = new Rectangle(
                            (i % batchColumns) * slotWidth + 12,
                            (i / batchColumns) * slotHeight + 12,
                            scaled.Width, scaled.Height);
                        graphics.DrawImage(source, destination, crop, GraphicsUnit.Pixel);
                        // Slot geometry is written in the invariant culture, one x,y,width,height
                        // line per cell.
                        geometry[i] = string.Format(CultureInfo.InvariantCulture,
                            "{0},{1},{2},{3}", destination.X, destination.Y,
                            destination.Width, destination.Height);
                    }
                    image.Save(file, ImageFormat.Png);
                }
                // The geometry file is written beside the PNG only for multi-cell batches, and
                // split mode is used for the same case.
                if (cells.Count > 1) File.WriteAllLines(manifest, geometry);
                try {
                    return RunOcrWorkerWithTrace(file, cells.Count > 1, thorough, token);
                } catch (FormatException) { return null; }
                catch (InvalidOperationException error) {
                    // Cancellation and diagnostic codes still propagate. Other issues
                    // with one composite cell are isolated by the caller's fallback.
                    if (error.Message.StartsWith("FP-", StringComparison.Ordinal)) throw;
                    return null;
                }
            } finally {
                // Both files are deleted even when the worker fails. The manifest may not exist,
                // which File.Delete tolerates.
                DeleteCapture(manifest);
                DeleteCapture(file);
            }
        }

        /// <summary>
        /// Walks the ranks in order and keeps the first value TableValues.NumericCell accepts. The
        /// first accepted value that contains an apostrophe wins at once. Returns null when nothing
        /// is accepted or the block is missing.
        /// </summary>
        static string ReadCell(string[][] candidates) {
            string fallback = null;
            if (candidates == null) return null;
            foreach (string[] block in candidates) {
                if (block == null) continue;
                foreach (string value in block) {
                    string numeric = TableValues.NumericCell(value, true);
                    if (numeric == null) continue;
                    if (numeric.IndexOf('\'') >= 0) return numeric;
                    if (fallback == null) fallback = numeric;
                }
            }
            return fallback;
        }

        internal static bool IsTableResult(string[][][] candidates) {
            // Matches only the single-string shape built by RecognizeTable, including the newline
            // after \begin{matrix}.
            return candidates != null && candidates.Length == 1 && candidates[0] != null
                && candidates[0].Length == 1 && candidates[0][0] != null
                && candidates[0][0].Length == 1 && candidates[0][0][0] != null
                && candidates[0][0][0].StartsWith(@"\begin{matrix}" + "\n", StringComparison.Ordinal);
        }

        internal static void RequireCompleteTable(string source) {
            // Non-matrix sources and complete tables pass. Otherwise the first ? is reported by
            // 1-based row and column; for example, a body whose second row is 3 & ? names cell 2,
            // 2.
            if (!source.StartsWith(@"\begin{matrix}", StringComparison.Ordinal)
                || source.IndexOf('?') < 0) return;
            string body = source.Substring(@"\begin{matrix}".Length);
            string[] rows = body.Split(new[] { @"\\" }, StringSplitOptions.None);
            for (int row = 0; row < rows.Length; row++) {
                string[] cells = rows[row].Split('&');
                for (int column = 0; column < cells.Length; column++)
                    if (cells[column].IndexOf('?') >= 0)
                        throw new FormatException(string.Format(UiLanguage.Select(
                            "\u041f\u0440\u043e\u0432\u0435\u0440\u044c\u0442\u0435 \u044f\u0447\u0435\u0439\u043a\u0443 {0}, {1} \u0438 \u0437\u0430\u043c\u0435\u043d\u0438\u0442\u0435 \u0437\u043d\u0430\u043a \u00ab?\u00bb.",
                            "Check cell {0}, {1} and replace \u00ab?\u00bb."), row + 1, column + 1));
            }
        }

        private static string[][][] TryReadTable(Bitmap bitmap, Rectangle bounds, bool thorough,
            CancellationToken token) {
            Stopwatch timer = Stopwatch.StartNew();
            bool gridReached = false;
            List<Point> columns, rowBands;
            try {
                // Horizontal lines are searched only when at least two vertical ones were found,
                // which saves the second scan on images that are not tables.
                columns = FindGridBands(bitmap, bounds, true, token);
                rowBands = columns.Count < 2 ? null
                    : FindGridBands(bitmap, bounds, false, token);
                gridReached = true;
            } finally { TraceOcr(timer, "grid", gridReached); }
            if (rowBands == null || rowBands.Count < 2) return null;
            columns = GridSpans(columns, bounds.Left, bounds.Right);
            List<Point> rows = GridSpans(rowBands, bounds.Top, bounds.Bottom);
            // At least a 2×2 grid of cells is required.
            if (columns.Count < 2 || rows.Count < 2) return null;
            return RecognizeTable(bitmap, columns, rows, thorough, token);
        }

        /// <summary>
        /// Tightens content to its ink, meaning opaque pixels with a channel sum below 600. Rows
        /// with enough dark pixels set top and bottom, and the per-column totals trim left and
        /// right. A box smaller than 28 pixels in either dimension, including no ink at all,
        /// returns content unchanged.
        /// </summary>
        static Rectangle FindInkBounds(Bitmap bitmap, Rectangle content,
            CancellationToken token) {
            if (content.Width < 28 || content.Height < 28) return content;
            int[] columns = new int[content.Width];
            byte[] row = new byte[content.Width * 4];
            // Example: content 400 pixels wide gives a threshold of 2.
            int minimumColumnInk = Math.Max(2, content.Width / 160);
            int minimumRowInk = Math.Max(2, content.Height / 160);
            // top and bottom start inverted, so a bitmap without ink ends with bottom - top
            // negative.
            int left = 0, right = content.Width - 1, top = content.Height, bottom = -1;
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            IntPtr origin = IntPtr.Add(data.Scan0, content.Top * data.Stride + content.Left * 4);
            try {
                for (int y = 0; y < content.Height; y++) {
                    if ((y & 31) == 0) token.ThrowIfCancellationRequested();
                    Marshal.Copy(IntPtr.Add(origin, y * data.Stride), row, 0, row.Length);
                    int count = 0;
                    for (int x = 0, offset = 0; x < content.Width; x++, offset += 4)
                        if (row[offset + 3] > 220 && row[offset] + row[offset + 1]
                            + row[offset + 2] < 600) { columns[x]++; count++; }
                    if (count >= minimumColumnInk) {
                        top = Math.Min(top, y); bottom = y;
                    }
                }
            } finally { bitmap.UnlockBits(data); }
            while (left < content.Width && columns[left] < minimumRowInk) left++;
            while (right > left && columns[right] < minimumRowInk) right--;
            // 28 pixels is the smallest accepted ink box. In the rectangle below, right and bottom
            // are inclusive indexes, so + 2 covers the exclusive edge plus the one-pixel margin.
            if (right - left < 27 || bottom - top < 27) return content;
            // Keep a one-pixel margin around the ink, clipped to the content area.
            return Rectangle.Intersect(content, Rectangle.FromLTRB(
                content.X + left - 1, content.Y + top - 1,
                content.X + right + 2, content.Y + bottom + 2));
        }

        private static void CheckOcrPack() {
            // Checked before any image work; a failure is reported as a code rather than a
            // sentence.
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!Directory.Exists(Path.Combine(directory, "ocr")))
                throw new InvalidOperationException("FP-OCR-PACK-MISSING");
        }

        static Size CellSize(Rectangle cell, int maxWidth, int maxHeight) {
            // Enlargement of a small cell does not add evidence; only shrink to the slot size.
            double scale = Math.Min(1, Math.Min((double)maxWidth / cell.Width,
                (double)maxHeight / cell.Height));
            return new Size(Math.Max(1, (int)Math.Round(cell.Width * scale)),
                Math.Max(1, (int)Math.Round(cell.Height * scale)));
        }

        private static void DeleteCapture(string path) {
            // Cleanup failures are ignored so that they cannot mask the recognition result.
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // Keeps an untouched copy of the recognized alternatives so later edits can be detected.
        private string[] RememberAlternatives(string[] ranked) {
            // Array.Clone copies the slots, so later writes into candidates leave this copy as
            // recognized.
            recognizedCandidates = (string[])ranked.Clone();
            return ranked;
        }

        private bool HasManualDraft() {
            // When there is no comparable recognized set, only the editor's Modified flag can
            // tell.
            if (recognizedCandidates == null || candidates == null
                || recognizedCandidates.Length != candidates.Length) return text.Modified;
            // With one candidate the combo box is hidden and edits never reach candidates, so the
            // editor is compared with that single string.
            if (variants.SelectedIndex < 0 && recognizedCandidates.Length == 1
                && !string.Equals(text.Text, recognizedCandidates[0], StringComparison.Ordinal))
                return true;
            for (int i = 0; i < candidates.Length; i++)
                if (!string.Equals(candidates[i], recognizedCandidates[i], StringComparison.Ordinal))
                    return true;
            return false;
        }

        // Formula paragraphs of one OCR line do not always separate by a strict blank
        // line. Any run of line breaks that contains an empty line is one separator.
        private static string[] ReviewParagraphs(string input) {
            // Example: a=1, then a line of spaces, then an empty line, then b=2 gives two
            // paragraphs, while a=1 followed directly by b=2 on the next line gives one. Trim
            // keeps leading or trailing blank lines from making empty paragraphs.
            return Regex.Split(input.Trim(), @"(?>\r\n|\n|\r)(?:[ \t]*(?>\r\n|\n|\r))+");
        }

        // A single area is read as a whole; several areas are read paragraph by paragraph
        // and concatenated.
        private static Array ReadReviewedFormula(string input, bool comma, int areas) {
            // A single area bypasses the paragraph split, so blank lines inside it are left to
            // Formula.ReadImage.
            if (areas <= 1) return Formula.ReadImage(input, comma);
            // Cheap length gate first: ReviewParagraphs must not split an unbounded body.
            if (input.Length > 16384) throw InvalidRegionCount();
            string[] paragraphs = ReviewParagraphs(input);
            // Check the count before reading any paragraph: a body with too many paragraphs
            // must never trigger region construction for the ones ahead of the limit.
            if (paragraphs.Length != areas) throw InvalidRegionCount();
            Array[] areasParsed = new Array[paragraphs.Length];
            int total = 0;
            for (int i = 0; i < paragraphs.Length; i++) {
                areasParsed[i] = Formula.ReadImage(paragraphs[i], comma);
                total += areasParsed[i].Length;
                // Example: three areas of 15 formulas each fail at the third area, when the total
                // reaches 45 and exceeds 40.
                if (total > 40) throw InvalidRegionCount();
            }
            // The element type comes from the first area's array, so the result has the same array
            // type that callers cast to Formula[].
            Array concatenated = Array.CreateInstance(
                areasParsed[0].GetType().GetElementType(), total);
            int offset = 0;
            foreach (Array region in areasParsed) {
                Array.Copy(region, 0, concatenated, offset, region.Length);
                offset += region.Length;
            }
            return concatenated;
        }

        private static FormatException InvalidRegionCount() {
            return new FormatException(UiLanguage.Select(
                "\u041f\u0440\u043e\u0432\u0435\u0440\u044c\u0442\u0435 \u0432\u0441\u0435 \u043e\u0431\u043b\u0430\u0441\u0442\u0438 \u0441\u043d\u0438\u043c\u043a\u0430. \u0420\u0430\u0437\u0434\u0435\u043b\u0438\u0442\u0435 \u0444\u043e\u0440\u043c\u0443\u043b\u044b \u043f\u0443\u0441\u0442\u043e\u0439 \u0441\u0442\u0440\u043e\u043a\u043e\u0439 \u0438\u043b\u0438 \u0432\u044b\u0434\u0435\u043b\u0438\u0442\u0435 \u043e\u0434\u043d\u0443 \u043e\u0431\u043b\u0430\u0441\u0442\u044c.",
                "Check every image area. Separate formulas with a blank line or select one area."));
        }

        // Semantic identity key of a reviewed body: paragraphs are length-prefixed, so no
        // separator text can make two different bodies collide.
        private static string ReviewedKey(string input, bool comma, int areas) {
            // Returns null when any paragraph has no key or the paragraph count differs, which
            // makes HighlightSemanticDifference skip that text.
            if (areas <= 1) return Formula.ImageCandidateKey(input, comma);
            string[] paragraphs = ReviewParagraphs(input);
            if (paragraphs.Length != areas) return null;
            StringBuilder key = new StringBuilder();
            foreach (string paragraph in paragraphs) {
                string paragraphKey = Formula.ImageCandidateKey(paragraph, comma);
                if (paragraphKey == null) return null;
                // Example: paragraph keys ab and c give 2:ab1:c, while a and bc give 1:a2:bc, so
                // moving text between paragraphs changes the key.
                key.Append(paragraphKey.Length).Append(':').Append(paragraphKey);
            }
            return key.ToString();
        }

        // Compare semantic keys rather than raw text, so only an alternative that differs
        // in meaning is highlighted.
        private static void HighlightSemanticDifference(TextBox editor, Label label,
            string[] alternatives, int selected, bool comma, int areas) {
            // Only the first alternative whose key differs is used. Alternatives that differ only
            // in spelling are skipped.
            if (alternatives.Length < 2 || editor.TextLength > 16384) return;
            string current = ReviewedKey(editor.Text, comma, areas);
            if (current == null) return;
            for (int i = 0; i < alternatives.Length; i++) {
                if (i == selected || string.IsNullOrWhiteSpace(alternatives[i])) continue;
                string alternative = ReviewedKey(alternatives[i], comma, areas);
                if (alternative == null || string.Equals(current, alternative, StringComparison.Ordinal))
                    continue;
                SelectChangedSpan(editor, alternatives[i]);
                label.Text = UncertaintyHint();
                return;
            }
        }

        // Select both any changed symbols and any symbol inserted between equal anchors.
        private static void SelectChangedSpan(TextBox editor, string alternative) {
            // Tokens are backslash commands, escaped single characters and single non-space
            // characters, so whitespace never counts as a difference.
            MatchCollection current = Regex.Matches(editor.Text,
                @"\\[a-zA-Z]+|\\[^\r\n]|[^\s]");
            MatchCollection other = Regex.Matches(alternative,
                @"\\[a-zA-Z]+|\\[^\r\n]|[^\s]");
            // Common leading and trailing tokens are skipped, and the selection spans what remains
            // of the editor text.
            int start = 0;
            while (start < current.Count && start < other.Count
                && current[start].Value == other[start].Value) start++;
            int end = current.Count, otherEnd = other.Count;
            while (end > start && otherEnd > start
                && current[end - 1].Value == other[otherEnd - 1].Value) { end--; otherEnd--; }
            // An editor without tokens has nothing to select. The clamp below keeps start valid
            // when the editor text is a prefix of the alternative.
            if (current.Count == 0) return;
            start = Math.Min(start, current.Count - 1);
            // Example: x + 1 = 2 against x + l = 2 selects 1. With a, b, c against a, c, the b is
            // selected. With a, c against a, b, c, the c after the missing token is selected
            // instead, because end falls below start.
            Match first = current[start], last = current[Math.Max(start, end - 1)];
            editor.HideSelection = false;
            editor.Select(first.Index, last.Index + last.Length - first.Index);
            editor.ScrollToCaret();
        }

        private static string[][][] RunOcrWorkerWithTrace(string path, bool split, bool thorough,
            CancellationToken token) {
            // Traces worker or worker-refine with the elapsed time, whether the run returned or
            // threw.
            Stopwatch timer = Stopwatch.StartNew();
            bool stageCompleted = false;
            try {
                string[][][] blocks = RunWorker(path, split, thorough, token);
                stageCompleted = true;
                return blocks;
            } finally { TraceOcr(timer, thorough ? "worker-refine" : "worker", stageCompleted); }
        }

        private static void TraceOcr(Stopwatch timer, string stage, bool completed) {
            // A failing trace listener is ignored, so tracing cannot change a recognition outcome.
            try {
                Trace.TraceInformation("FormulaPaste OCR stage={0} completed={1} elapsed_ms={2:F3}",
                    stage, completed, timer.Elapsed.TotalMilliseconds);
            } catch (Exception) { }
        }

        private static bool DarkGridPixel(byte[] pixels, int offset) {
            // In 32bpp ARGB data the bytes run blue, green, red, alpha. Alpha above 220 and an
            // average channel below 200 count as dark.
            return pixels[offset + 3] > 220
                && pixels[offset] + pixels[offset + 1] + pixels[offset + 2] < 600;
        }

        protected override bool ProcessCmdKey(ref Message message, Keys keyData) {
            // Ctrl+Tab and Ctrl+Shift+Tab are consumed here, before the focused control or dialog
            // navigation sees them.
            if (keyData == (Keys.Control | Keys.Tab)
                || keyData == (Keys.Control | Keys.Shift | Keys.Tab)) return true;
            return base.ProcessCmdKey(ref message, keyData);
        }
    }
}

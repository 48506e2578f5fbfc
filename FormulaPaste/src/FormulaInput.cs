/*
 * The Enter Formula dialog: an editor pre-filled with the source text, a status line with the
 * last error, OK and Cancel. OK reads the text with Formula.Read; a FormatException keeps the
 * dialog open with its message shown and the quoted token selected.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FormulaPaste {
    internal sealed class FormulaInput : Form {
        private readonly TextBox text;
        private readonly Label status;
        private readonly bool decimalComma;

        /// <summary>
        /// Parsed formulas for the caller, set only right before DialogResult becomes OK.
        /// </summary>
        internal Formula[] Result { get; private set; }

        internal FormulaInput(string source, string error, bool decimalComma) {
            this.decimalComma = decimalComma;
            Text = UiLanguage.Select("Ввести формулу", "Enter Formula");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 240);
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;

            TableLayoutPanel layout = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(14)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);
            text = new TextBox {
                Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Text = source ?? "",
                AccessibleName = UiLanguage.Select("Формула", "Formula")
            };
            layout.Controls.Add(text);
            status = new Label {
                AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(3, 4, 3, 4), Text = error ?? ""
            };
            layout.Controls.Add(status);

            FlowLayoutPanel buttons = new FlowLayoutPanel {
                Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft
            };
            Button cancel = new Button { Text = UiLanguage.Select("Отмена", "Cancel"), DialogResult = DialogResult.Cancel, AutoSize = true };
            Button ok = new Button { Text = UiLanguage.Select("Вставить", "Insert"), AutoSize = true };
            ok.Click += (sender, e) => Confirm();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            layout.Controls.Add(buttons);
            CancelButton = cancel;
            // The quoted token of the given error is selected once the editor is shown.
            Shown += (sender, e) => { text.Focus(); ReviewFeedback.SelectErrorToken(text, status); };
        }

        internal void Confirm() {
            try {
                Result = Formula.Read(text.Text, decimalComma);
                DialogResult = DialogResult.OK;
            } catch (FormatException error) {
                status.Text = error.Message; text.Focus(); ReviewFeedback.SelectErrorToken(text, status);
            }
        }
    }
}

/*
 * Localizes interface text and worker errors, keeps a submenu inside the host's Insert menu, and
 * turns pasted table text into a flat term list that builds a matrix. Localization reads the
 * session profile stored for the current thread by SetProfile or SetWorksheet; until one of them
 * runs on that thread, Select returns English. For tables, ReadClipboard passes the clipboard's
 * Unicode text and a spreadsheet flag to Read, which picks a separator, walks cells with ReadCell,
 * converts each through AppendNumber, and ends with the row count, the column count and a "mat"
 * function term.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SMath.Manager;

namespace FormulaPaste {
    internal static class UiLanguage {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, so a profile set on the UI thread is not
        /// seen on a worker thread unless SetProfile runs there too.
        /// </summary>
        [ThreadStatic] static SessionProfile sessionProfile;
        internal static void SetProfile(SessionProfile current) { sessionProfile = current; }
        internal static void SetWorksheet(SMath.Controls.Worksheet current) {
            if (current != null) SetProfile(current.SessionProfile);
        }
        internal static bool IsRussian() {
            var language = sessionProfile?.CurrentLanguage;
            // Only the abbreviation "rus", in any letter case, selects Russian; a missing profile,
            // language or abbreviation gives false.
            return string.Equals(language?.Abbr, "rus", StringComparison.OrdinalIgnoreCase);
        }
        internal static string Select(string russian, string english) { return IsRussian() ? russian : english; }
        /// <summary>
        /// Coded errors are resolved first, in either language. Two install messages then get an
        /// English form through Select. After that a Russian interface returns the text unchanged,
        /// while an English one maps each known Russian message to a fixed sentence and passes
        /// unknown text through. The error must not be null, since LocalizeRuntimeError calls
        /// StartsWith on it.
        /// </summary>
        internal static string WorkerError(string error) {
            string local = LocalizeRuntimeError(error);
            if (local != null) return local;
            if (error == "Отсутствует onnxruntime.dll. Установите плагин из полного ZIP-архива.")
                return Select(error, "The onnxruntime.dll file is missing. Reinstall the plug-in from the full ZIP.");
            if (string.Equals(error,
                "Не удалось загрузить библиотеки распознавания из папки плагина. " +
                "Переустановите плагин из полного ZIP.", StringComparison.Ordinal))
                return Select(error,
                    "The bundled recognition libraries could not be loaded. Reinstall the plug-in from the full ZIP.");
            if (IsRussian()) return error;
            if (string.Equals(error,
                "В выбранной области нет видимых символов. Выделите формулу на изображении.",
                StringComparison.Ordinal)) return "There are no visible symbols in the selected area. Select the formula in the image.";
            if (string.Equals(error,
                "В папке плагина отсутствует модуль распознавания. Установите плагин из полного ZIP-архива.",
                StringComparison.Ordinal)) return "The recognition module is missing from the plug-in folder. Install the plug-in from the full ZIP file.";
            if (string.Equals(error, "Модель вернула неизвестный символ.", StringComparison.Ordinal))
                return "The recognition model returned an unknown symbol.";
            if (string.Equals(error,
                "Найдено больше шести областей. Выделите часть снимка или отключите разделение.",
                StringComparison.Ordinal)) return "More than six areas were found. Select part of the image or turn off Split formulas.";
            if (string.Equals(error, "Не удалось запустить распознавание.", StringComparison.Ordinal))
                return "Could not start recognition.";
            if (string.Equals(error, "Отсутствует onnxruntime.dll. Установите плагин из полного ZIP-архива.",
                StringComparison.Ordinal)) return "onnxruntime.dll is missing. Install the plug-in from the full ZIP file.";
            if (string.Equals(error, "Ошибка запуска модуля распознавания.", StringComparison.Ordinal))
                return "The recognition module could not be started.";
            if (string.Equals(error,
                "Распознавание заняло больше 90 секунд. Попробуйте выделить формулу.",
                StringComparison.Ordinal)) return "Recognition took more than 90 seconds. Try selecting just the formula.";
            if (string.Equals(error, "Укажите путь к изображению.", StringComparison.Ordinal))
                return "Specify a path to the image.";
            if (string.Equals(error,
                "Формула не распознана целиком. Попробуйте более плотный и чёткий кадр.",
                StringComparison.Ordinal)) return "The full formula could not be recognized. Try cropping the image more closely or using a sharper image.";
            if (string.Equals(error, "Формула не распознана.", StringComparison.Ordinal))
                return "No formula was recognized.";
            return error;
        }
        /// <summary>
        /// Returns null for text in none of the coded forms, so WorkerError falls through to
        /// whole-message matching. For prefixed codes the rest of the text is kept as the code: in
        /// English "FP-OCR: 3" becomes "The recognition process exited with code 3".
        /// </summary>
        static string LocalizeRuntimeError(string error) {
            string pack = MissingOcrPackMessage(error);
            if (pack != null) return pack;
            string platform = OcrPlatformMessage(error);
            if (platform != null) return platform;
            if (error.StartsWith("FP-CRT: ", StringComparison.Ordinal))
                return Select(
                    "Не удалось запустить библиотеки OCR из папки плагина. " +
                    "Повторно запустите установщик Formula Paste. Код: ",
                    "The bundled OCR libraries could not load. Run the Formula Paste installer again. Code: ")
                    + error.Substring("FP-CRT: ".Length);
            if (error.StartsWith("FP-OCR: ", StringComparison.Ordinal))
                return Select("Модуль распознавания завершился с кодом ", "The recognition process exited with code ")
                    + error.Substring("FP-OCR: ".Length);
            return null;
        }
        static string OcrPlatformMessage(string error) {
            if (error != "FP-OS") return null;
            return Select(
                "Для распознавания изображений нужна Windows 10 или 11. " +
                "Можно вставить формулу из текста.",
                "Image recognition requires Windows 10 or 11. You can import the formula as text.");
        }
        static string MissingOcrPackMessage(string error) {
            if (error != "FP-OCR-PACK-MISSING") return null;
            return Select(
                "Распознавание изображений доступно после установки полного пакета Formula Paste (EXE). " +
                "Текст формулы можно вставить вручную.",
                "Install the full Formula Paste package (EXE) to recognize images. " +
                "You can still enter the formula as text.");
        }
        /// <summary>
        /// Relabels a toolbar item and its drop-down entries by position: clipboard, image file,
        /// typed formula, then table. It returns without change when the item is missing, disposed,
        /// has no owner, or is called off the owner's thread. With fewer than three entries only
        /// the item's own text and tooltip change; the table label and the call to
        /// Plugin.RefreshClipboardImageCommand need a fourth entry.
        /// </summary>
        internal static void RefreshToolbar(ToolStripItem item) {
            if (item == null || item.IsDisposed || item.Owner == null || item.Owner.InvokeRequired) return;
            item.Text = Select("Вставить формулу", "Insert Formula");
            if (item is ToolStripSplitButton)
                item.ToolTipText = Select("Вставить формулу из буфера обмена", "Insert a formula from the clipboard");
            var menu = item as ToolStripDropDownItem;
            if (menu == null) return;
            var items = menu.DropDownItems;
            if (items.Count < 3) return;
            items[0].Text = Select("Из буфера обмена", "From Clipboard");
            items[1].Text = Select("Из файла изображения…", "From Image File…");
            items[2].Text = Select("Ввести формулу…", "Enter Formula…");
            if (items.Count >= 4) {
                items[3].Text = Select("Таблица из буфера", "Table from Clipboard");
                Plugin.RefreshClipboardImageCommand(item);
            }
        }
    }
    /// <summary>
    /// Keeps a submenu inside the host item named insertToolStripMenuItem: ItemAdded catches that
    /// item if it appears later, and its DropDownOpening puts the submenu back when absent and
    /// refreshes its labels on every opening.
    /// </summary>
    internal sealed class InsertMenuRegistration : IDisposable {
        private const string InsertName = "insertToolStripMenuItem";
        private readonly MenuStrip mainMenu;
        private readonly ToolStripMenuItem submenu;
        private readonly Action<ToolStripItem> refresh;
        private ToolStripDropDownItem parent;
        private bool disposed;

        internal InsertMenuRegistration(MenuStrip mainMenu, ToolStripMenuItem submenu, Action<ToolStripItem> refresh) {
            this.mainMenu = mainMenu;
            this.submenu = submenu;
            this.refresh = refresh;
            // Subscribing before the lookup covers an Insert item added later; if none exists yet
            // the lookup yields null and Track does nothing.
            mainMenu.ItemAdded += OnItemAdded;
            Track(mainMenu.Items[InsertName] as ToolStripDropDownItem);
        }

        internal ToolStripMenuItem Menu { get { return submenu; } }

        private void OnItemAdded(object sender, ToolStripItemEventArgs e) {
            if (e.Item.Name == InsertName) Track(e.Item as ToolStripDropDownItem);
        }

        /// <summary>
        /// Moves the DropDownOpening handler from the old parent to the new one. Passing the
        /// current parent again returns early, so the handler is never attached twice; passing null
        /// only unsubscribes, which Dispose uses.
        /// </summary>
        private void Track(ToolStripDropDownItem insert) {
            if (parent == insert) return;
            if (parent != null) parent.DropDownOpening -= OnInsertOpening;
            parent = insert;
            if (parent != null) {
                parent.DropDownOpening += OnInsertOpening;
                Attach();
            }
        }

        private void OnInsertOpening(object sender, EventArgs e) { Attach(); }

        /// <summary>
        /// Reached only with a non-null parent. The Contains check keeps a single copy of the
        /// submenu, and the disposed flag stops a late opening event from re-adding a disposed
        /// submenu.
        /// </summary>
        private void Attach() {
            if (disposed) return;
            if (!parent.DropDownItems.Contains(submenu)) parent.DropDownItems.Add(submenu);
            refresh(submenu);
        }

        /// <summary>
        /// Off the menu's thread, the call is posted to that thread with BeginInvoke and this call
        /// returns; without a handle, or once the menu is disposed, nothing is posted and nothing
        /// is released. On the menu's thread the flag is set first, so Attach and later Dispose
        /// calls become no-ops.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            if (mainMenu.InvokeRequired) {
                if (mainMenu.IsHandleCreated && !mainMenu.IsDisposed) {
                    try { mainMenu.BeginInvoke(new Action(Dispose)); }
                    catch (InvalidOperationException) { }
                }
                return;
            }
            disposed = true;
            mainMenu.ItemAdded -= OnItemAdded;
            Track(null);
            submenu.Dispose();
        }

        /// <summary>
        /// Only image text containing a line break is reshaped; all else comes back unchanged.
        /// Blank rows are dropped and the rest are joined with U+001E. For example "a =\nb + c"
        /// becomes "a = b + c", "x = 1\n+ 2" becomes "x = 1 + 2", "a = 1\nb = 2" keeps its break
        /// within one row, and "a\n\nb" becomes two rows.
        /// </summary>
        internal static string NormalizeReviewTex(string text, bool image) {
            if (!image || (text.IndexOf('\n') < 0 && text.IndexOf('\r') < 0)) return text;
            // Blank lines and the ASCII RS separator divide the text into display rows.
            string[] lines = Regex.Split(text, "\u001E|(?:\\r\\n|\\r(?!\\n)|(?<!\\r)\\n)(?:[ \\t]*(?:\\r\\n|\\r(?!\\n)|(?<!\\r)\\n))+");
            var accepted = new List<string>(lines.Length);
            foreach (string raw in lines) {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Join a line broken right after a relation operator when the rest has no relation.
                string line = Regex.Replace(raw,
                    @"((?:[=<>≠≤≥≡]|\\(?:leq?|geq?|neq?|equiv)(?![A-Za-z])))[ \t]*(?:\r\n|\r(?!\n)|(?<!\r)\n)[ \t]*(?![^\r\n\x1e]*(?:[=<>≠≤≥≡]|\\(?:leq?|geq?|neq?|equiv)(?![A-Za-z])))",
                    "$1 ");
                // Join a line that continues with an arithmetic operator and has no relation.
                line = Regex.Replace(line,
                    @"[ \t]*(?:\r\n|\r(?!\n)|(?<!\r)\n)[ \t]*(?=(?:[+\-−±∓*/×÷]|\\(?:pm|mp|cdot|times|div)(?![A-Za-z])))(?![^\r\n\x1e]*(?:[=<>≠≤≥≡]|\\(?:leq?|geq?|neq?|equiv)(?![A-Za-z])))",
                    " ");
                accepted.Add(line);
            }
            return string.Join("\u001E", accepted);
        }
    }

    internal static class TableImport {
        private const int MaximumTextLength = 16 * 1024;
        private const int MaximumRows = 40;
        private const int MaximumCells = 240;
        /// <summary>
        /// Matched after AppendNumber turns commas into dots and E into e, so only a lowercase
        /// exponent is needed; \A and \z reject any trailing text, including a line break.
        /// </summary>
        private const string Number = @"\A[+-]?(?:[0-9]+(?:\.[0-9]+)?|\.[0-9]+)(?:e[+-]?[0-9]+)?\z";

        /// <summary>
        /// A missing clipboard object gives null text, which Read rejects with the copy prompt. The
        /// translate delegate takes Russian first, English second.
        /// </summary>
        internal static Term[] ReadClipboard(Func<string, string, string> translate) {
            IDataObject clipboard = Clipboard.GetDataObject();
            string text = clipboard == null ? null : Plugin.ReadClipboardString(clipboard, "UnicodeText");
            bool spreadsheet = clipboard != null && IsSpreadsheet(clipboard);
            return Read(text, spreadsheet, translate);
        }

        /// <summary>
        /// Appends each cell's terms in row-major order, then the row count, the column count and
        /// "mat" with cells plus two arguments. For "1;2\n3;4" the result is 1, 2, 3, 4, 2, 2 and
        /// mat with six arguments. A negative cell yields two terms, so the count follows cells,
        /// not terms.
        /// </summary>
        internal static Term[] Read(string text, bool spreadsheet, Func<string, string, string> translate) {
            if (string.IsNullOrWhiteSpace(text))
                throw new FormatException(translate("Скопируйте числовые ячейки из Excel или текст CSV.",
                    "Copy numeric cells from Excel or CSV text."));
            if (text.Length > MaximumTextLength) throw SizeError(translate);
            char separator = FindSeparator(text, spreadsheet);
            var terms = new List<Term>();
            int offset = text[0] == '\uFEFF' ? 1 : 0;
            int rows = 0, columns = 0, cells = 0;
            while (offset < text.Length) {
                rows++;
                if (rows > MaximumRows) throw SizeError(translate);
                int column = 0;
                while (true) {
                    column++;
                    // The counter spans all rows, capping the whole table at 1024 cells; the row
                    // check above rejects a 41st row.
                    if (++cells > 1024) throw SizeError(translate);
                    string cell = ReadCell(text, separator, ref offset, rows, column, translate);
                    AppendNumber(terms, cell, rows, column, translate);
                    if (offset == text.Length || IsLineBreak(text[offset])) break;
                    offset++; // Consume only the separator produced by ReadCell.
                }
                // The first row fixes the width; for "1;2\n3" the error reads "Row 2 contains 1
                // cells. Expected 2."
                if (rows == 1) columns = column;
                else if (columns != column)
                    throw new FormatException(string.Format(CultureInfo.InvariantCulture,
                        translate("В строке {0} найдено {1} ячеек. Ожидалось {2}.",
                            "Row {0} contains {1} cells. Expected {2}."),
                        rows, column, columns));
                // CRLF is consumed as one break, as is a lone CR or LF. A single trailing break
                // therefore adds no row, while "1\n\n2" reads the empty middle row as one "#"
                // cell.
                if (offset < text.Length) {
                    if (text[offset++] == '\r' && offset < text.Length && text[offset] == '\n') offset++;
                }
            }
            // Reached only when nothing follows a byte-order mark, since empty text is rejected at
            // the start.
            if (rows == 0) throw new FormatException(translate("В буфере нет таблицы.", "The clipboard does not contain a table."));
            terms.Add(new Term(rows.ToString(CultureInfo.InvariantCulture), TermType.Operand, 0));
            terms.Add(new Term(columns.ToString(CultureInfo.InvariantCulture), TermType.Operand, 0));
            terms.Add(new Term("mat", TermType.Function, cells + 2));
            return terms.ToArray();
        }

        /// <summary>
        /// The lookahead needs whitespace or "&gt;" after "&lt;table", so longer tag names starting
        /// with it do not count.
        /// </summary>
        private static bool IsSpreadsheet(IDataObject clipboard) {
            if (clipboard.GetDataPresent("Biff12") || clipboard.GetDataPresent("Biff8")
                || clipboard.GetDataPresent("XML Spreadsheet")) return true;
            string html = clipboard.GetData("HTML Format") as string;
            return html != null && Regex.IsMatch(html, @"<table(?=[\s>])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Scans only the first line, ignoring characters inside double quotes. A tab wins at once;
        /// otherwise any semicolon selects ';', then spreadsheet sources fall back to tab and plain
        /// text to comma. In "1,5;2,5" the semicolon is chosen and the commas later become decimal
        /// points.
        /// </summary>
        private static char FindSeparator(string text, bool spreadsheet) {
            bool quoted = false, semicolon = false;
            foreach (char character in text) {
                if (character == '"') quoted = !quoted;
                else if (!quoted) {
                    if (character == '\t') return '\t';
                    if (IsLineBreak(character)) break;
                    if (character == ';') semicolon = true;
                }
            }
            return semicolon ? ';' : spreadsheet ? '\t' : ',';
        }

        /// <summary>
        /// Leaves offset on the separator, line break or end after the cell, never past it. In a
        /// quoted cell a doubled quote becomes one quote, and after the closing quote only blanks
        /// may precede a separator, break or end; other text there, or a missing closing quote,
        /// raises the row and column error.
        /// </summary>
        private static string ReadCell(string text, char separator, ref int offset, int row, int column,
            Func<string, string, string> translate) {
            SkipPadding(text, separator, ref offset);
            if (offset != text.Length && text[offset] == '"') {
                var value = new StringBuilder();
                offset++;
                while (offset < text.Length) {
                    char character = text[offset++];
                    if (character != '"') value.Append(character);
                    else if (offset < text.Length && text[offset] == '"') { value.Append('"'); offset++; }
                    else {
                        SkipPadding(text, separator, ref offset);
                        if (offset == text.Length || text[offset] == separator || IsLineBreak(text[offset]))
                            return value.ToString();
                        break;
                    }
                }
                throw new FormatException(string.Format(CultureInfo.InvariantCulture,
                    translate("Проверьте кавычки в строке {0}, столбце {1}.",
                        "Check the quotes in row {0}, column {1}."), row, column));
            }
            int start = offset;
            while (offset < text.Length && text[offset] != separator && !IsLineBreak(text[offset])) offset++;
            return text.Substring(start, offset - start);
        }

        /// <summary>
        /// Stops at the separator so a tab separator is not eaten as padding.
        /// </summary>
        private static void SkipPadding(string text, char separator, ref int offset) {
            while (offset < text.Length && text[offset] != separator
                && (text[offset] == ' ' || text[offset] == '\t')) offset++;
        }

        /// <summary>
        /// Cells with a unit go to TableValues.AppendQuantity. Otherwise an empty cell becomes the
        /// "#" operand, and the rest must match Number and parse to a finite double, so "1e400"
        /// fails. "+" is dropped, "-" becomes a unary operator after the operand, and a leading dot
        /// gets a zero: "−,5" becomes "-.5", then the operands "0.5" and "-".
        /// </summary>
        private static void AppendNumber(List<Term> terms, string cell, int row, int column,
            Func<string, string, string> translate) {
            if (TableValues.AppendQuantity(terms, cell)) return;
            string value = cell.Trim().Replace('−', '-').Replace(',', '.').Replace('E', 'e');
            if (value.Length == 0) { terms.Add(new Term("#", TermType.Operand, 0)); return; }
            double number;
            if (!Regex.IsMatch(value, Number)
                || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                || double.IsInfinity(number))
                throw new FormatException(string.Format(CultureInfo.InvariantCulture,
                    translate("Ожидалось число в строке {0}, столбце {1}.", "Expected a number in row {0}, column {1}."),
                    row, column));
            bool negative = value[0] == '-';
            if (negative || value[0] == '+') value = value.Substring(1);
            if (value[0] == '.') value = "0" + value;
            terms.Add(new Term(value, TermType.Operand, 0));
            if (negative) terms.Add(new Term("-", TermType.Operator, 1));
        }

        private static bool IsLineBreak(char character) { return character == '\r' || character == '\n'; }
        private static FormatException SizeError(Func<string, string, string> translate) {
            return new FormatException(translate("За одну вставку можно перенести до 40 строк и 1 024 ячеек.",
                "You can paste up to 40 rows and 1,024 cells at a time."));
        }
    }
}

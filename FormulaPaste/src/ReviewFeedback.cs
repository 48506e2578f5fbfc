/*
 * Gives the review editor feedback and converts values with units. ReviewFeedback selects the
 * single token matching a «quoted» value in the status label, appends the power and pressure units
 * found in parsed terms, and swaps that list for a prompt after an edit. TableValues rewrites
 * numbers followed by known units into parenthesized products with marked unit names, and turns
 * one table cell into a value-times-unit text that Formula.Read parses into terms for TableImport.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using SMath.Manager;

namespace FormulaPaste {
    internal static class ReviewFeedback {
        /// <summary>
        /// Splits the editor text into backslash commands, escaped characters, runs of letters,
        /// digits and underscores, and single other characters, then selects only when exactly one
        /// token equals the first «...» value; for «x» and "x+x" nothing is selected.
        /// </summary>
        internal static void SelectErrorToken(TextBox editor, Label status) {
            Match quoted = Regex.Match(status.Text, "«(?<value>[^»\\r\\n]+)»");
            if (!quoted.Success || editor.Text.Length > 16 * 1024) return;
            string value = quoted.Groups["value"].Value;
            const string units = @"\\[A-Za-z]+|\\[^\r\n]|[\p{L}\p{Nd}_]+|[^\s]";
            Match token = null;
            foreach (Match match in Regex.Matches(editor.Text, units)) {
                if (string.Equals(match.Value, value, StringComparison.Ordinal)) {
                    if (token != null) return; // Do not guess when the repeated value is ambiguous.
                    token = match;
                }
            }
            if (token == null) return;
            editor.HideSelection = false;
            editor.Select(token.Index, token.Length);
            editor.ScrollToCaret();
        }

        private static string UnitSummaryPrefix() {
            return UiLanguage.Select(" · Единицы SMath — ", " · SMath units — ");
        }

        /// <summary>
        /// Adds nothing while text is selected, so a token marked by SelectErrorToken keeps its
        /// status. Each of 'W, 'kW, 'Pa and 'kPa is listed once, localized, in first-seen order:
        /// 'kW, 'W, 'kW give " · SMath units — kW, W".
        /// </summary>
        internal static void ShowReviewUnits(TextBox editor, Label status, Term[] terms) {
            if (editor.SelectionLength != 0) return;
            var names = new List<string>();
            foreach (Term term in terms) {
                string display;
                switch (term.Text) {
                    case "'W": display = UiLanguage.Select("Вт", "W"); break;
                    case "'kW": display = UiLanguage.Select("кВт", "kW"); break;
                    case "'Pa": display = UiLanguage.Select("Па", "Pa"); break;
                    case "'kPa": display = UiLanguage.Select("кПа", "kPa"); break;
                    default: continue;
                }
                if (!names.Contains(display)) names.Add(display);
            }
            if (names.Count > 0)
                status.Text += UnitSummaryPrefix() + string.Join(", ", names);
        }

        /// <summary>
        /// Fires only after a user edit while the summary prefix, in the current language, is still
        /// in the status.
        /// </summary>
        internal static void ClearEditedUnitSummary(TextBox editor, Label status) {
            if (editor != null && status != null && editor.Modified
                && status.Text.IndexOf(UnitSummaryPrefix(), StringComparison.Ordinal) >= 0)
                status.Text = UiLanguage.Select("Проверьте формулу после правки", "Check the edited formula");
        }
    }

    internal static class TableValues {
        /// <summary>
        /// Image text first has speeds such as \frac{km}{s} or "k m/с" after a number rewritten.
        /// Then a number, or number over number, with a known unit and optional "/unit" becomes
        /// "(value*unit/per)" with units marked by UnitToken. Blanks before the unit are required
        /// except for km, kJ, kg and their Cyrillic forms, so "5 кг/м" is rewritten but "5m" is
        /// not; numbers in exponents, subscripts, after a numeric "/" or before "^" are skipped.
        /// </summary>
        internal static string NormalizeExtraUnits(string text, bool image) {
            if (image) {
                text = Regex.Replace(text,
                    @"(?<value>(?:[0-9]+(?:[.,][0-9]+)?|[.,][0-9]+)(?:[eE][+-]?[0-9]+)?)\s*\\frac\s*\{\s*(?:\\(?:mathrm|text|textrm)\s*\{\s*)?(?<unit>k\s*m|к\s*м)\s*\}?\s*\}\s*\{\s*(?:\\(?:mathrm|text|textrm)\s*\{\s*)?(?<per>s|с|c|h|ч)\s*\}?\s*\}",
                    FormatQuantity);
                text = Regex.Replace(text,
                    @"(?<value>(?:[0-9]+(?:[.,][0-9]+)?|[.,][0-9]+)(?:[eE][+-]?[0-9]+)?)\s*(?<unit>k[ \t]+m|к[ \t]+м|km|км)\s*/\s*(?<per>s|с|c|h|ч)(?![\p{L}\p{Nd}_])",
                    FormatQuantity);
            }

            text = Regex.Replace(text,
                @"(?<![\p{L}\p{Nd}_.])(?<![\^_][ \t]*[+-]?[ \t]*)(?<![0-9][ \t]*/[ \t]*)(?<value>(?:[0-9]+(?:[.,][0-9]+)?|[.,][0-9]+)(?:[eE][+-]?[0-9]+)?(?:[ \t]*/[ \t]*(?:[0-9]+(?:[.,][0-9]+)?|[.,][0-9]+)(?:[eE][+-]?[0-9]+)?)?)(?:(?:[ \t\u00a0\u202f]|\\[,;! ]|~)+(?<nativeUnit>')?(?<unit>km|км|kJ|кДж|kg|кг|Дж|hr|gram|gm|min|мин|сек|м|с|ч|г|m|s|h|J|g)|(?<unit>km|км|kJ|кДж|kg|кг)|(?:[ \t\u00a0\u202f]|\\[,;! ]|~)*\\(?:mathrm|text|textrm)\s*\{\s*(?<unit>km|км|kJ|кДж|kg|кг|Дж|hr|gram|gm|min|мин|сек|м|с|ч|г|m|s|h|J|g)\s*\})(?![\p{L}\p{Nd}_])(?:[ \t]*/[ \t]*(?:(?<nativePer>')?(?<per>km|км|kJ|кДж|kg|кг|kW|кВт|kPa|кПа|Pa|Па|Вт|Дж|hr|gram|gm|min|мин|сек|м|с|ч|г|m|s|h|J|W|g)(?![\p{L}\p{Nd}_])|\\(?:mathrm|text|textrm)\s*\{\s*(?<per>km|км|kJ|кДж|kg|кг|kW|кВт|kPa|кПа|Pa|Па|Вт|Дж|hr|gram|gm|min|мин|сек|м|с|ч|г|m|s|h|J|W|g)\s*\}))?(?!\s*\^)",
                FormatQuantity);
            return Regex.Replace(text,
                @"(?<![\p{L}\p{Nd}_'])'(?<name>[\p{L}][\p{L}\p{Nd}]*)(?![\p{L}\p{Nd}_])",
                EncodeExplicitUnit);
        }

        /// <summary>
        /// Blanks inside the unit are removed so "k m" reads as km, and a Latin "c" denominator
        /// counts as seconds. With an apostrophe ASCII names stay as written; otherwise UnitName
        /// maps "g" to "gram" and "h" to "hr".
        /// </summary>
        static string FormatQuantity(Match match) {
            string unit = match.Groups["unit"].Value.Replace(" ", "").Replace("\t", "");
            string per = match.Groups["per"].Value;
            if (per == "c") per = "s";
            string first = match.Groups["nativeUnit"].Success ? NativeUnitName(unit) : UnitName(unit);
            string second = match.Groups["nativePer"].Success ? NativeUnitName(per) : UnitName(per);
            return "(" + match.Groups["value"].Value.Replace(',', '.')
                + "*" + UnitToken(first)
                + (per.Length == 0 ? "" : "/" + UnitToken(second)) + ")";
        }

        static string EncodeExplicitUnit(Match match) {
            string unit = match.Groups["name"].Value;
            return UnitToken(NativeUnitName(unit));
        }

        static string UnitToken(string name) { return "\uE014" + name + "\uE015"; }

        static string UnitName(string name) {
            if (name == "км" || name == "km") return "km";
            if (name == "м" || name == "m") return "m";
            if (name == "с" || name == "сек" || name == "s") return "s";
            if (name == "ч" || name == "h" || name == "hr") return "hr";
            if (name == "мин" || name == "min") return "min";
            if (name == "кДж" || name == "kJ") return "kJ";
            if (name == "Дж" || name == "J") return "J";
            if (name == "кг" || name == "kg") return "kg";
            if (name == "г" || name == "g" || name == "gm" || name == "gram") return "gram";
            if (name == "кВт" || name == "kW") return "kW";
            if (name == "Вт" || name == "W") return "W";
            if (name == "кПа" || name == "kPa") return "kPa";
            if (name == "Па" || name == "Pa") return "Pa";
            return null;
        }

        static string NativeUnitName(string name) {
            if (name.Length == 0 || name[0] < 128) return name;
            string ascii = UnitName(name);
            return ascii == null ? name : ascii;
        }

        /// <summary>
        /// Returns the bare number, "value*'unit", "value*'unit/'per", or null when the cell does
        /// not fit. "12,5 кВт" gives "12.5*'kW", "3 'kN" gives "3*'kN", and "3 kN" gives null
        /// because UnitName lacks kN.
        /// </summary>
        internal static string NumericCell(string source, bool image) {
            if (string.IsNullOrWhiteSpace(source) || source.Length > 256) return null;
            if (image) {
                source = Regex.Replace(source, @"\\(?:math[a-z]+|textrm|text)(?![A-Za-z])|\\[ ,;!]|[{}\s~$]", "");
                source = Regex.Replace(source, @"(?:\\kappa|κ|к|k|K)(?:B|В|8)(?:\\tau|τ|т|T|t)$", "kW");
                source = Regex.Replace(source, @"(?:В|B)(?:\\tau|τ|т|T|t)$", "W");
            }
            Match match = Regex.Match(source.Trim(),
                @"\A(?<value>[+\-−]?(?:[0-9]+(?:[.,][0-9]+)?|[.,][0-9]+)(?:[eE][+-]?[0-9]+)?)(?:[ \t\u00a0\u202f]*(?<unit>'?[\p{L}][\p{L}\p{Nd}]*)(?:[ \t]*/[ \t]*(?<per>'?[\p{L}][\p{L}\p{Nd}]*))?)?\z");
            if (!match.Success) return null;
            string value = match.Groups["value"].Value.Replace(',', '.').Replace('−', '-');
            double number;
            if (!double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out number) || double.IsInfinity(number))
                return null;
            string unit = match.Groups["unit"].Value;
            if (unit.Length == 0) return value;
            string first = ParseUnit(unit, image), per = match.Groups["per"].Value,
                second = per.Length == 0 ? "" : ParseUnit(per, image);
            return first == null || second == null ? null
                : value + "*'" + first + (second.Length == 0 ? "" : "/'" + second);
        }

        /// <summary>
        /// The apostrophe form counts only outside image mode; there "'kW" reaches UnitName, which
        /// returns null and rejects the cell.
        /// </summary>
        static string ParseUnit(string value, bool image) {
            return !image && value[0] == '\''
                ? NativeUnitName(value.Substring(1)) : UnitName(value);
        }

        /// <summary>
        /// Only results containing an apostrophe, that is cells with a unit, are taken; plain
        /// numbers return false so AppendNumber applies its own stricter check. The terms of the
        /// first result of Formula.Read are appended.
        /// </summary>
        internal static bool AppendQuantity(List<Term> terms, string value) {
            string quantity = NumericCell(value, false);
            if (quantity == null || quantity.IndexOf('\'') < 0) return false;
            terms.AddRange(Formula.Read(quantity, false)[0].Terms);
            return true;
        }
    }
}

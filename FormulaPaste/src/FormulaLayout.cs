/*
 * Rewrites pasted LaTeX or plain-text math into the editor's linear text. In that text, tables
 * become mat(...;rows;cols), systems become sys(...;n;1) and separate lines are joined with the
 * RowBreak character. FromTex runs a fixed chain of regex rewrites, then unwraps font groups
 * through ExpandStyledMath, then passes \begin...\end blocks to RewriteEnvironments, which
 * rewrites nested blocks first and then splits rows on \\ and cells on &. FromPlain handles
 * bracket-list matrices, brace-led systems and multi-line text. IsEquationRow, using the Relation
 * regex, decides whether rows read as equations or as matrix entries; malformed or oversized input
 * throws FormatException with a message picked by UiLanguage.Select.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace FormulaPaste;

/// <summary>
/// Holds no mutable state; the only shared data are the compiled regexes and the RowBreak constant,
/// so its methods can be called in any order.
/// </summary>
internal static class FormulaLayout
{
    /// <summary>
    /// Separates output rows and is emitted by FromTex, SeparateLines and SeparateRows. TexRow only
    /// matches backslashes, so nested blocks that were already rewritten keep their breaks when an
    /// enclosing environment is split into rows.
    /// </summary>
    internal const char RowBreak = '\u001E';

    /// <summary>
    /// The order matters. Font switches are normalized first so ExpandStyledMath only sees \mathxx{
    /// forms. The ⦃ and ⦄ markers must exist before RewriteEnvironments reads them, and bare font
    /// commands are stripped only after braced groups have been handled.
    /// </summary>
    internal static string FromTex(string input, bool image)
    {
        // \textbf{...} becomes \mathbf{...}, and \textnormal maps to \mathrm.
        input = Regex.Replace(input,
            @"\\text(?<font>bf|it|sf|tt|rm|normal)(?=\s*\{)",
            match => match.Groups["font"].Value == "normal" ? @"\mathrm" :
                @"\math" + match.Groups["font"].Value);
        // Only the command is dropped; its brace group stays and later counts as plain grouping.
        input = Regex.Replace(input, @"\\(?:ensuremath|boxed)(?=\s*\{)", "");
        // Old-style groups such as {\rm sin} become \operatorname{sin} when
        // Formula.IsUnaryFunction accepts the letters with spaces removed. Any other group is left
        // alone, and the next rewrite then strips only the switch.
        input = Regex.Replace(input,
            @"\{\s*\\(?:bf|bfseries|rm|rmfamily|it|itshape|sf|sffamily)\s+(?<letters>[A-Za-z\s]+)\}",
            match =>
            {
                string text = Regex.Replace(match.Groups["letters"].Value, @"\s+", "");
                return Formula.IsUnaryFunction(text) ? @"\operatorname{" + text + "}" :
                    match.Value;
            });
        // Declarative font and size switches are replaced by a space. The lookahead stops a prefix
        // of a longer command from matching, so \iota is not cut at \it.
        input = Regex.Replace(input,
            @"\\(?:bf|bfseries|rm|rmfamily|it|itshape|sf|sffamily|tt|ttfamily|displaystyle|textstyle|tiny|scriptsize|footnotesize|small|normalsize|large|Large|LARGE|huge|Huge)(?![A-Za-z])",
            " ");
        // \left\{ directly before \begin becomes the marker ⦃, which RewriteEnvironments reads as
        // a system brace. Every \right\} becomes ⦄, which is either consumed after such an
        // environment or turned back into } after rewriting.
        input = Regex.Replace(input, @"\\left\s*\\\{\s*(?=\\begin\b)", "⦃");
        input = Regex.Replace(input, @"\\right\s*\\\}", "⦄");
        input = Regex.Replace(input, @"\\(?:left|right)\s*\.", "");
        input = ExpandStyledMath(input, 0);
        // In image mode, brace layers that wrap the whole input are peeled off so an environment
        // is not hidden inside a group.
        if (image && EnvironmentTag.IsMatch(input))
            input = UnwrapImageGroup(input);
        input = RewriteEnvironments(input, 0, image).Replace('⦄', '}');
        // \mathop{\operatorname{name}} collapses to the inner \operatorname.
        input = Regex.Replace(input,
            @"\\mathop\s*\{\s*(?<operator>\\operatorname\s*\{[A-Za-z]+\})\s*\}",
            "${operator}");
        // Font commands still lacking a following brace, as in \mathbf x, become a space; the
        // braced ones remaining here are those ExpandStyledMath chose to keep.
        input = Regex.Replace(input,
            @"\\(?:mathrm|mathbf|mathit|mathsf|mathtt|boldsymbol|bm)(?![A-Za-z]|\s*\{)",
            " ");
        // Row breaks outside environments, including any spacing argument such as \\[2pt], become
        // RowBreak, and breaks at either end are trimmed.
        return TexRow.Replace(input.Trim(), RowBreak.ToString()).Trim(RowBreak);
    }

    /// <summary>
    /// Walks each \mathrm{, \mathbf{ and similar group from left to right and finds its matching
    /// brace, then either rewrites the group or keeps it. Bodies are expanded by recursion, capped
    /// at depth 16.
    /// </summary>
    private static string ExpandStyledMath(string input, int depth)
    {
        if (depth > 16)
            throw new FormatException(UiLanguage.Select("Слишком глубоко вложенная разметка LaTeX.", "The LaTeX markup is nested too deeply."));
        var result = new StringBuilder();
        int consumed = 0;
        Match match = FontCommand.Match(input);
        while (match.Success)
        {
            int start = match.Index + match.Length;
            int position = start;
            // Starts at 1 because FontCommand already consumed the opening brace; escaped \{ and
            // \} are skipped so they do not change the count.
            int braceDepth = 1;
            for (; position < input.Length && braceDepth > 0; )
            {
                char item = input[position++];
                if (item == '\\' && position < input.Length && (input[position] == '{' || input[position] == '}'))
                { position++; continue; }
                if (item == '{') braceDepth++;
                else if (item == '}') braceDepth--;
            }
            // An unclosed group ends the loop, and everything from the last consumed position is
            // appended unchanged.
            if (braceDepth > 0) break;
            string body = input.Substring(start, position - start - 1);
            result.Append(input, consumed, match.Index - consumed);
            string text = Regex.Replace(body, @"\s+", "");
            // Function names become \operatorname. A lone identifier, a differential such as d x,
            // or \delta Q and \delta W keep their command and braces. Anything else loses the
            // command, and its body, expanded recursively, goes in between spaces, so \mathbf{x +
            // y} becomes " x + y ".
            if (Formula.IsUnaryFunction(text))
                result.Append(@"\operatorname{").Append(text).Append('}');
            else if (Regex.IsMatch(body, @"^\s*(?:\p{L}[\p{L}\p{Nd}]*|d\s+(?:\p{L}|\\[A-Za-z]+)|\\delta\s+[QW])\s*$"))
                result.Append(input, match.Index, position - match.Index);
            else result.Append(' ').Append(ExpandStyledMath(body, depth + 1)).Append(' ');
            consumed = position;
            // Searching resumes from consumed, so the handled body is not searched again.
            match = FontCommand.Match(input, consumed);
        }
        return result.Append(input, consumed, input.Length - consumed).ToString();
    }

    /// <summary>
    /// Removes up to 16 brace layers that each enclose the whole string, so "{{x}}" gives "x".
    /// Input such as "{a}{b}", whose first group closes early, is returned as is.
    /// </summary>
    private static string UnwrapImageGroup(string input)
    {
        string result = input.Trim();
        for (int wrap = 0; wrap < 16 && result.StartsWith("{", StringComparison.Ordinal); wrap++, result = result.Substring(1, result.Length - 2).Trim())
        {
            int depth = 0, index = 0;
            do
            {
                char character = result[index++];
                if (character == '\\' && index < result.Length && "{}".IndexOf(result[index]) >= 0) index++;
                else if (character == '{') depth++;
                else if (character == '}') depth--;
            } while (depth > 0 && index < result.Length);
            // A nonzero depth means the braces are unbalanced; an index short of the length means
            // the first group ended before the end of the string.
            if (depth != 0 || index != result.Length) return result;
        }
        return result;
    }

    /// <summary>
    /// Captures whether a tag is begin or end, together with the environment name, starred names
    /// included.
    /// </summary>
    private static readonly Regex EnvironmentTag = new Regex(
        @"\\(?<edge>begin|end)\s*\{\s*(?<name>[a-zA-Z]+\*?)\s*\}", RegexOptions.Compiled);

    /// <summary>
    /// Replaces each top-level environment with its editor form and copies the text between
    /// environments unchanged. Matching is done with a name stack, bodies are rewritten by
    /// recursion, and the depth is capped at 16.
    /// </summary>
    private static string RewriteEnvironments(string input, int depth, bool image)
    {
        if (depth > 16)
            throw new FormatException(UiLanguage.Select(
                "Слишком глубоко вложенная разметка LaTeX.",
                "The LaTeX markup is nested too deeply."));
        var result = new StringBuilder();
        int consumed = 0;
        Match opening = EnvironmentTag.Match(input);
        while (opening.Success)
        {
            // If the first tag found is an \end, it has no opener.
            if (opening.Groups["edge"].Value != "begin")
                throw new FormatException(UiLanguage.Select("Лишняя команда \\end.", "Unexpected \\end command."));
            string name = opening.Groups["name"].Value;
            int start = opening.Index + opening.Length;
            // Steps back over whitespace to the character just before \begin, bounded by consumed
            // so it never reads text that has already been emitted.
            int paired = opening.Index;
            while (paired > consumed && char.IsWhiteSpace(input[paired - 1])) paired--;
            // The ⦃ marker means \left\{ opened this environment. This makes the block a system
            // and widens the replaced range to take in the marker.
            bool pairedByBrace = paired > consumed && input[paired - 1] == '⦃';
            var nesting = new Stack<string>();
            nesting.Push(name);
            // The loop stops on the \end that empties the stack, leaving component at the matching
            // \end.
            Match component = EnvironmentTag.Match(input, start);
            while (component.Success)
            {
                string componentName = component.Groups["name"].Value;
                if (component.Groups["edge"].Value == "begin") nesting.Push(componentName);
                else
                {
                    // Nesting is checked strictly: \begin{a}\begin{b}\end{a} throws here.
                    if (nesting.Pop() != componentName)
                        throw new FormatException(UiLanguage.Select("Команды \\begin и \\end должны совпадать.", "The \\begin and \\end commands must match."));
                    if (nesting.Count == 0) break;
                }
                component = component.NextMatch();
            }
            if (!component.Success)
                throw new FormatException(UiLanguage.Select("Для \\begin{", "A \\begin{") + name + UiLanguage.Select("} нужна закрывающая команда \\end.", "} command requires a matching \\end."));

            string baseName = name.TrimEnd('*');
            int replacementEnd = component.Index + component.Length;
            int consumedStart = pairedByBrace ? paired - 1 : opening.Index;
            bool splitMatrix = false;
            // Bare bars around array, matrix or smallmatrix mark a determinant. A bar must be
            // found both at the end of the preceding text and at the start of the following text
            // before the range is widened over them.
            if (!pairedByBrace && (baseName == "array" || baseName == "matrix" || baseName == "smallmatrix"))
            {
                var left = LeftDeterminantBar.Match(input.Substring(consumed, consumedStart - consumed));
                var right = RightDeterminantBar.Match(input.Substring(replacementEnd));
                splitMatrix = left.Success && right.Success;
                if (splitMatrix)
                {
                    consumedStart = consumed + left.Index;
                    replacementEnd += right.Length;
                }
            }
            result.Append(input, consumed, consumedStart - consumed);
            string body = input.Substring(start, component.Index - start);
            // equation, displaymath and math only wrap content, so their body is rewritten in
            // place with no row splitting.
            if (baseName == "equation" || baseName == "displaymath" || baseName == "math")
            {
                result.Append(' ').Append(RewriteEnvironments(body, depth + 1, image)).Append(' ');
                consumed = replacementEnd;
                opening = EnvironmentTag.Match(input, consumed);
                continue;
            }
            // Drops a leading column spec such as {cc} before rows are split.
            if (name == "array" || name == "alignedat" || name.TrimEnd('*') == "alignat")
                body = Regex.Replace(body, @"^\s*\{[^{}]*\}", "");
            // Nested environments are rewritten first, so their \\ and & are gone and the split
            // below sees only this level.
            body = RewriteEnvironments(body, depth + 1, image);
            // Blank rows, such as the one after a trailing \\, are dropped, and cells are trimmed.
            var rows = TexRow.Split(body).Where(row => !string.IsNullOrWhiteSpace(row))
                .Select(row => row.Split('&').Select(cell => cell.Trim()).ToArray())
                .ToArray();
            // A ( or [ just before \begin, or determinant bars, mark a fenced matrix, which keeps
            // its rows from being read as separate equations.
            bool bracketed = splitMatrix || (paired > consumed && "([".IndexOf(input[paired - 1]) >= 0);
            string replacement;
            // For example, \begin{array}{l} x=1 \\ y=2 \end{array} with nothing before it has rows
            // that are all equations, so it gives "x=1", RowBreak, "y=2". The same block placed
            // after ( gives a 2×1 mat table.
            if (pairedByBrace || baseName == "cases" || baseName == "dcases")
                replacement = Table(rows, system: true);
            else if (IsAlignment(baseName) ||
                (!bracketed && (baseName == "array" || baseName == "matrix") && rows.All(IsEquationRow)) ||
                (!bracketed && baseName == "array" && (rows.Length == 1 || image) && rows.All(row => row.Length == 1)))
                replacement = SeparateRows(rows);
            else replacement = Table(rows, false);
            // The environment name is checked after the form is chosen. Listed names pass, vmatrix
            // gains det(...), and Vmatrix or any other name throws.
            switch (name.TrimEnd('*'))
            {
                case "matrix": case "pmatrix": case "bmatrix": case "Bmatrix":
                case "smallmatrix": case "array":
                case "cases": case "dcases":
                case "aligned": case "align": case "alignedat": case "alignat":
                case "gathered": case "gather": case "split": break;
                case "Vmatrix": throw new FormatException(UiLanguage.Select(
                    "Двойные вертикальные черты вокруг матрицы неоднозначны.",
                    "Double vertical bars around a matrix are ambiguous."));
                case "vmatrix": replacement = "det(" + replacement + ")"; break;
                default: throw new FormatException(UiLanguage.Select(
                    "Окружение LaTeX «", "The LaTeX environment «") + name +
                    UiLanguage.Select("» не поддерживается.", "» is not supported."));
            }
            // The surrounding spaces keep the replacement from fusing with neighbouring tokens.
            result.Append(' ').Append(splitMatrix ? "det(" + replacement + ")" : replacement).Append(' ');
            consumed = replacementEnd;
            // After a brace system, a ⦄ that follows after whitespace is the matching \right\}, so
            // it is consumed rather than left as a stray }.
            if (pairedByBrace)
            {
                int marker = consumed;
                while (marker < input.Length && char.IsWhiteSpace(input[marker])) marker++;
                if (marker < input.Length && input[marker] == '⦄') consumed = marker + 1;
            }
            opening = EnvironmentTag.Match(input, consumed);
        }
        return result.Append(input, consumed, input.Length - consumed).ToString();
    }

    /// <summary>
    /// Lists the multi-row alignment environments, whose rows become separate lines instead of a
    /// table.
    /// </summary>
    private static bool IsAlignment(string name) => name == "aligned" || name == "align" ||
        name == "alignedat" || name == "alignat" || name == "gathered" || name == "gather" ||
        name == "split";

    /// <summary>
    /// Returns input unchanged when Formula.IsSingleLineExpression accepts it or when it has at
    /// most one non-blank line.
    /// </summary>
    internal static string FromPlain(string input)
    {
        if (Formula.IsSingleLineExpression(input))
            return input;
        // Matches a nested-list matrix such as [[1,2],[3,4]], optionally followed by "=", which is
        // appended again after the table.
        var matrix = Regex.Match(input, @"^\[\s*\[(?<body>[\s\S]+)\]\s*\](?<evaluate>\s*=)?$");
        if (matrix.Success)
        {
            // Rows split on "],[" or "];[". Each row is first split on top-level ';', and on ','
            // only if that gave a single cell, so [[1;2,5]] gives the cells 1 and 2,5.
            var rows = Regex.Split(matrix.Groups["body"].Value, @"\]\s*[,;]\s*\[")
                .Select(row =>
                {
                    string[] cells = SplitRow(row, ';');
                    return cells.Length > 1 ? cells : SplitRow(row, ',');
                })
                .ToArray();
            return Table(rows, false) + matrix.Groups["evaluate"].Value;
        }
        var lines = Regex.Split(input, @"\r\n?|\n").Select(line => line.Trim())
            .Where(line => line.Length > 0).ToArray();
        if (lines.Length <= 1)
            return input;
        // A first line starting with { or with the ⎧ piece suggests a system. The first non-blank
        // character and any trailing } are removed, and the ⎪ ⎨ ⎩ pieces are trimmed from each
        // line.
        if (lines[0].StartsWith("{", StringComparison.Ordinal) || lines[0][0] == '⎧')
        {
            var rows = Regex.Split(
                    input.TrimStart().Substring(1).Trim().TrimEnd('}'), @"\r\n?|\n")
                .Select(line => line.Trim().TrimStart('⎪', '⎨', '⎩').Trim())
                .Where(line => line.Length > 0)
                .Select(line => new[] { line })
                .ToArray();
            // The text becomes sys only if there are at least two lines and each is an equation;
            // otherwise it is joined as plain lines.
            if (rows.Length > 1 && rows.All(IsEquationRow))
                return Table(rows, true);
        }
        return SeparateLines(lines);
    }

    internal static string SeparateLines(string input)
    {
        return SeparateLines(
            Regex.Split(input, @"\r\n?|\n").Select(line => line.Trim())
                .Where(line => line.Length > 0));
    }

    /// <summary>
    /// Joins lines with RowBreak, but uses a space when the text so far ends in an operator, comma,
    /// colon or semicolon, or when a bracket is still open. For example, "a +" and "b" give "a +
    /// b", while "x = 1" and "y = 2" give "x = 1", RowBreak, "y = 2".
    /// </summary>
    private static string SeparateLines(IEnumerable<string> lines)
    {
        var result = new StringBuilder();
        int grouping = 0;
        foreach (string line in lines)
        {
            if (result.Length > 0)
                result.Append(grouping > 0 ||
                              "+-−–±∓*/×÷^,:;".IndexOf(result[result.Length - 1]) >= 0
                    ? ' '
                    : RowBreak);
            result.Append(line);
            // The bracket count runs across all lines without being reset, so unmatched closers
            // can drive it negative.
            foreach (char character in line)
            {
                if (character == '(' || character == '[' || character == '{') grouping++;
                else if (character == ')' || character == ']' || character == '}') grouping--;
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// Splits only at bracket depth 0, so "f(a,b),c" split on ',' gives "f(a,b)" and "c".
    /// </summary>
    private static string[] SplitRow(string row, char separator)
    {
        var result = new List<string>();
        int depth = 0, start = 0;
        for (int index = 0; index < row.Length; index++)
        {
            char character = row[index];
            if (character == '(' || character == '[' || character == '{') depth++;
            else if (character == ')' || character == ']' || character == '}') depth--;
            else if (character == separator && depth == 0)
            {
                result.Add(row.Substring(start, index - start).Trim());
                start = index + 1;
            }
        }
        // The last piece is always added, so at least one cell is returned, possibly an empty one.
        result.Add(row.Substring(start).Trim());
        return result.ToArray();
    }

    internal static string SeparateRows(string[][] rows)
        => string.Join(RowBreak.ToString(),
            rows.Select(row => string.Join(" ", row.Select(AlignmentCell)).Trim()));

    /// <summary>
    /// Unwraps a cell that is a single brace group holding an alignment fragment such as {=x} or
    /// {x=}. It also drops an empty group placed before another group, so "{}{x}" gives "{x}".
    /// </summary>
    private static string AlignmentCell(string cell)
    {
        cell = cell.Trim();
        if (!cell.StartsWith("{", StringComparison.Ordinal))
            return cell;
        int depth = 0;
        for (int index = 0; index < cell.Length; index++)
        {
            if (cell[index] == '{') depth++;
            if (cell[index] != '}') continue;
            if (--depth != 0) continue;
            // The first group closes before the end, as in "{a}+b", so the cell is kept whole.
            if (index != cell.Length - 1) break;
            string content = cell.Substring(1, cell.Length - 2).Trim();
            // Braces are removed only when a relation starts or ends the content, so {a=b} keeps
            // its braces.
            var relation = Relation.Match(content);
            if (!(relation.Success &&
                  (relation.Index == 0 || relation.Index + relation.Length == content.Length)) &&
                !Regex.IsMatch(content, @"^\{\s*\}\s*(?=\{)"))
                break;
            cell = content;
            break;
        }
        return Regex.Replace(cell, @"^\{\s*\}\s*(?=\{)", "");
    }

    /// <summary>
    /// Unfenced, non-empty rows that are all equations become separate lines; everything else goes
    /// through Table.
    /// </summary>
    internal static string MathMlTable(string[][] rows, bool system, bool fenced)
        => !fenced && rows.Length > 0 && rows.All(IsEquationRow)
            ? SeparateRows(rows)
            : Table(rows, system);

    internal static string Table(string[][] rows, bool system)
    {
        // Zero rows, more than 40 rows or more than 1024 cells all throw.
        if (rows.Length == 0 || rows.Length > 40 || rows.Sum(row => row.Length) > 1024)
            throw new FormatException(UiLanguage.Select("Допустимо до 40 строк и 1 024 элементов.", "Up to 40 rows and 1,024 elements are supported."));
        if (system)
        {
            if (!rows.All(IsEquationRow))
                throw new FormatException(UiLanguage.Select("В каждой строке системы укажите одно равенство или неравенство.", "Enter one equation or inequality per row in the system."));
            // Cells are joined with spaces and any trailing commas or semicolons are dropped, so
            // "x+y=1," becomes "x+y=1".
            var parts = rows.Select(row => string.Join(" ", row).Trim().TrimEnd(',', ';')).ToArray();
            // One row gives "(x=1)", while the rows "x=1" and "y=2" give "sys(x=1;y=2;2;1)".
            return parts.Length == 1 ? "(" + parts[0] + ")" :
                "sys(" + string.Join(";", parts) + ";" + parts.Length.ToString(CultureInfo.InvariantCulture) + ";1)";
        }
        // The first row fixes the column count; every row must match it, and no cell may be blank.
        int columns = rows[0].Length;
        if (columns == 0 || rows.Any(row => row.Length != columns || row.Any(string.IsNullOrWhiteSpace)))
            throw new FormatException(UiLanguage.Select("Во всех строках матрицы должно быть одинаковое число заполненных элементов.", "Every matrix row must have the same number of filled entries."));
        // Cells go row by row through Formula.JoinMatrixCells, followed by the row and column
        // counts, so a 2×3 table ends in ";2;3)".
        return "mat(" + Formula.JoinMatrixCells(";", rows.SelectMany(row => row)) + ";" +
            rows.Length.ToString(CultureInfo.InvariantCulture) + ";" +
            columns.ToString(CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>
    /// Includes the opening brace, so a match ends at the first body character.
    /// </summary>
    private static readonly Regex FontCommand = new Regex(
        @"\\(?:mathrm|mathbf|mathit|mathsf|mathtt|boldsymbol|bm)\s*\{", RegexOptions.Compiled);
    /// <summary>
    /// Matches a TeX row break \\ together with an optional bracketed spacing argument.
    /// </summary>
    private static readonly Regex TexRow = new Regex(
        @"\\\\(?:\s*\[[^\[\]]*\])?", RegexOptions.Compiled);
    /// <summary>
    /// The lookbehind stops := from counting as a relation and keeps the second character of &lt;=,
    /// &gt;= or == from counting again.
    /// </summary>
    private static readonly Regex Relation = new Regex(
        @"(?<![:<>=])(?:==?|≡|≠|≤|≥|[<>]=?|\\(?:leq?|geq?|neq?|equiv)(?![A-Za-z]))",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches a bar at the end of the preceding text: \left|, \left\lvert, or a bare | that is not
    /// part of \| or ||.
    /// </summary>
    private static readonly Regex LeftDeterminantBar = new Regex(
        @"(?:\\left\s*(?:\||\\lvert)|(?<![\\|])\|)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches a bar at the start of the following text, provided no second bar follows it.
    /// </summary>
    private static readonly Regex RightDeterminantBar = new Regex(
        @"^\s*(?:\\right\s*(?:\||\\rvert)|\|)(?!\|)", RegexOptions.Compiled);

    /// <summary>
    /// Accepts one to three non-blank cells holding exactly one relation in total. With several
    /// cells, the relation must end the first cell or start the second, so ["x", "=1"] and ["x=",
    /// "1"] pass but ["x", "y=1"] fails.
    /// </summary>
    private static bool IsEquationRow(string[] row)
    {
        string[] filled = row.Where(cell => !string.IsNullOrWhiteSpace(cell)).ToArray();
        if (filled.Length == 0 || filled.Length > 3)
            return false;
        string text = string.Join(" ", filled);
        // No relation means a plain expression, and two or more, as in a<b<c, form a chain; both
        // are rejected.
        if (Relation.Matches(text).Count != 1)
            return false;
        if (filled.Length == 1)
            return true;
        var right = Relation.Match(filled[0]);
        if (right.Success)
            return right.Index + right.Length == filled[0].Length;
        var left = Relation.Match(filled[1]);
        return left.Success && left.Index == 0;
    }
}

/*
 * Reads pasted, typed and recognized math into the postfix term lists that regions hold. MathML
 * is first turned into linear text (tables through FormulaLayout.MathMlTable), TeX goes through
 * FormulaLayout.FromTex and plain text through FormulaLayout.FromPlain; the linear text is split
 * on RowBreak and each row is parsed by recursive descent into one Formula. A row that ends in a
 * bare "=" asks for evaluation. Image candidates are ranked and keyed by what they read as.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using SMath.Manager;

namespace FormulaPaste {
    /// <summary>
    /// One parsed row. Terms is in postfix order, with each operator or function after its
    /// operands. Evaluate is true when the row ended in a bare "=". Only the static readers below
    /// build instances.
    /// </summary>
    internal sealed class Formula {
        internal Term[] Terms { get; private set; }
        internal bool Evaluate { get; private set; }

        /// <summary>
        /// The combo box labels alternatives up to "Alternative 99".
        /// </summary>
        private const int MaximumCandidates = 99;

        /// <summary>
        /// Names that Operand reads as functions that may take an argument without parentheses. The
        /// tokenizer also uses this list to turn a TeX command such as \sin into a name token
        /// instead of a command token.
        /// </summary>
        private static readonly string[] UnaryFunctions = {
            "sin", "cos", "tan", "tg", "cot", "ctg", "sec", "csc", "arcsin", "arccos", "arctan", "arctg",
            "arccot", "arcctg", "sinh", "cosh", "tanh", "coth", "sh", "ch", "th", "cth", "ln", "lg", "log",
            "exp", "det", "arg", "sign", "sgn"
        };

        /// <summary>
        /// TeX commands that stand for one character or operator of the linear text.
        /// </summary>
        private static readonly Dictionary<string, string> Symbols = new Dictionary<string, string> {
            { "alpha", "α" }, { "beta", "β" }, { "gamma", "γ" }, { "delta", "δ" }, { "epsilon", "ε" },
            { "varepsilon", "ε" }, { "zeta", "ζ" }, { "eta", "η" }, { "theta", "θ" }, { "vartheta", "ϑ" },
            { "iota", "ι" }, { "kappa", "κ" }, { "lambda", "λ" }, { "mu", "μ" }, { "nu", "ν" }, { "xi", "ξ" },
            { "pi", "π" }, { "rho", "ρ" }, { "varrho", "ρ" }, { "sigma", "σ" }, { "varsigma", "ς" },
            { "tau", "τ" }, { "upsilon", "υ" }, { "phi", "φ" }, { "varphi", "φ" }, { "chi", "χ" },
            { "psi", "ψ" }, { "omega", "ω" }, { "Gamma", "Γ" }, { "Delta", "Δ" }, { "Theta", "Θ" },
            { "Lambda", "Λ" }, { "Xi", "Ξ" }, { "Pi", "Π" }, { "Sigma", "Σ" }, { "Phi", "Φ" },
            { "Psi", "Ψ" }, { "Omega", "Ω" }, { "infty", "∞" }, { "cdot", "*" }, { "times", "*" },
            { "ast", "*" }, { "div", "/" }, { "pm", "±" }, { "le", "≤" }, { "leq", "≤" }, { "ge", "≥" },
            { "geq", "≥" }, { "ne", "≠" }, { "neq", "≠" }, { "equiv", "≡" }, { "lt", "<" }, { "gt", ">" },
            { "{", "(" }, { "}", ")" }, { "|", "|" }, { "lvert", "|" }, { "rvert", "|" }
        };

        /// <summary>
        /// Picks the reader from the trimmed text. A leading "&lt;" means MathML. A backslash
        /// anywhere, or a leading "$", means TeX. Anything else is plain text. Null, empty or
        /// whitespace-only input throws FormatException.
        /// </summary>
        internal static Formula[] Read(string text, bool decimalComma) {
            if (string.IsNullOrWhiteSpace(text))
                throw new FormatException(UiLanguage.Select("Введите формулу.", "Enter a formula."));
            // Trimming comes before the checks below, so leading blanks do not hide a "<" or "$".
            text = text.Trim();
            string linear;
            // For TeX, the delimiters are stripped first: one leading and one trailing "$" or
            // "$$", and a leading "\[" or "\(" with a trailing "\]" or "\)". So "$$x^2$$" and
            // "\(x^2\)" both reach FromTex as "x^2".
            if (text.StartsWith("<", StringComparison.Ordinal)) linear = ReadMathMl(text);
            else if (text.IndexOf('\\') >= 0 || text.StartsWith("$", StringComparison.Ordinal))
                linear = FormulaLayout.FromTex(Regex.Replace(text, @"^\$\$?|\$\$?$|^\\[\[(]|\\[\])]$", ""), false);
            else linear = FormulaLayout.FromPlain(text);
            // Every path ends in linear text, which ReadLinear splits into rows and parses.
            return ReadLinear(linear, decimalComma);
        }

        /// <summary>
        /// Returns null, with rtfMath null, when the HTML holds no MathML; otherwise each math
        /// element is read as Read does and rtfMath holds them joined by RowBreak.
        /// </summary>
        internal static Formula[] ReadRichText(string html, out string rtfMath, bool decimalComma) {
            rtfMath = null;
            if (string.IsNullOrEmpty(html)) return null;
            // Finds each math element, with or without a namespace prefix such as "m:math". The
            // match is lazy, so adjacent elements stay separate. The second replace drops the
            // prefix from every start and end tag, turning "<m:mi>" into "<mi>".
            var blocks = Regex.Matches(html, @"<(?:\w+:)?math\b[\s\S]*?</(?:\w+:)?math\s*>", RegexOptions.IgnoreCase)
                .Cast<Match>().Select(match => Regex.Replace(match.Value, @"(</?)\w+:(?=\w)", "$1")).ToArray();
            if (blocks.Length == 0) return null;
            rtfMath = string.Join(FormulaLayout.RowBreak.ToString(), blocks);
            // Each block still starts with "<", so Read takes the MathML path. One block may give
            // several formulas, and all of them are flattened in document order.
            return blocks.SelectMany(block => Read(block, decimalComma)).ToArray();
        }

        internal static bool IsUnaryFunction(string name) {
            return UnaryFunctions.Contains(name);
        }

        /// <summary>
        /// A nested-list matrix or text over several lines needs FormulaLayout.FromPlain.
        /// </summary>
        internal static bool IsSingleLineExpression(string input) {
            // False for text that starts with "[" followed, after optional blanks, by another "["
            // (as in "[[1,2],[3,4]]"), or that holds a CR or LF anywhere. "[1,2]" alone still
            // counts as one line.
            return !Regex.IsMatch(input, @"^\[\s*\[|[\r\n]");
        }

        /// <summary>
        /// A cell holding the separator outside brackets is wrapped in parentheses, so it stays one
        /// cell.
        /// </summary>
        internal static string JoinMatrixCells(string separator, IEnumerable<string> cells) {
            // Only innermost bracket groups of each kind are removed, in one pass, before the
            // separator test. With ",", the cells "1", "a,b" and "f(x,y)" join as
            // "1,(a,b),f(x,y)". In "[1,[2,3]]" the outer comma survives the pass, so that cell is
            // wrapped too.
            return string.Join(separator, cells.Select(cell =>
                Regex.Replace(cell, @"\([^()]*\)|\[[^\[\]]*\]|\{[^{}]*\}", "").Contains(separator)
                    ? "(" + cell + ")" : cell));
        }

        internal static Formula[] ReadClipboardTable() {
            // The whole clipboard table becomes one formula with Evaluate left false.
            return new[] { new Formula { Terms = TableImport.ReadClipboard(UiLanguage.Select) } };
        }

        /// <summary>
        /// Recognized text is treated as TeX. It is checked for a complete table, normalized twice,
        /// and then read through FromTex with its second argument true, where a TeX paste passes
        /// false.
        /// </summary>
        internal static Formula[] ReadImage(string text, bool decimalComma) {
            ImageReview.RequireCompleteTable(text);
            text = InsertMenuRegistration.NormalizeReviewTex(text, true);
            text = TableValues.NormalizeExtraUnits(text, true);
            return ReadLinear(FormulaLayout.FromTex(text, true), decimalComma);
        }

        internal static bool CanReadImageBlocks(string[][][] blocks, bool decimalComma) {
            // True when every block has at least one candidate text that parses. An empty blocks
            // array gives true, and a null or empty block gives false because it has no
            // candidates.
            return blocks.All(block => Candidates(block).Any(text => ImageCandidateKey(text, decimalComma) != null));
        }

        /// <summary>
        /// The first candidate takes each area's best text; the others change one area at a time.
        /// Candidates that read come before those that don't, repeats are dropped, and areas are
        /// joined by a blank line.
        /// </summary>
        internal static string[] RankImageBlocks(string[][][] blocks, bool decimalComma) {
            // Each area's ranks are flattened into its distinct, non-blank texts in rank order, so
            // index 0 is the area's best text.
            string[][] areas = blocks.Select(block => Candidates(block).ToArray()).ToArray();
            // A single area with no text at all leaves nothing to combine.
            if (areas.Any(area => area.Length == 0)) return new string[0];
            var ranked = new List<string[]> { areas.Select(area => area[0]).ToArray() };
            // This builds one baseline plus one variant per extra text, not the full product.
            // Areas with 3 and 2 texts give the baseline A0 B0, then A1 B0, A2 B0 and A0 B1: four
            // candidates instead of six.
            for (int area = 0; area < areas.Length; area++)
                foreach (string alternative in areas[area].Skip(1)) {
                    string[] texts = areas.Select(candidates => candidates[0]).ToArray();
                    texts[area] = alternative;
                    ranked.Add(texts);
                }
            // OrderBy is stable, so both the readable group and the unreadable group keep their
            // build order, with the baseline first among its group. Distinct keeps the first copy
            // of a joined text. Take runs after Distinct, so up to 99 different texts remain.
            return ranked
                .OrderBy(texts => texts.Any(text => ImageCandidateKey(text, decimalComma) == null) ? 1 : 0)
                .Select(texts => string.Join("\r\n\r\n", texts))
                .Distinct(StringComparer.Ordinal).Take(MaximumCandidates).ToArray();
        }

        /// <summary>
        /// The key lists each formula as its terms' Text and ArgsCount pairs, joined by spaces,
        /// with " =" appended for evaluation rows. Formulas are separated by newlines. Texts that
        /// read to the same terms therefore share a key. A FormatException gives null, meaning
        /// unreadable; other exceptions still propagate.
        /// </summary>
        internal static string ImageCandidateKey(string text, bool decimalComma) {
            try {
                return string.Join("\n", ReadImage(text, decimalComma).Select(formula =>
                    string.Join(" ", formula.Terms.Select(term => term.Text + "/" + term.ArgsCount)) +
                    (formula.Evaluate ? " =" : "")));
            } catch (FormatException) { return null; }
        }

        /// <summary>
        /// A null block or null rank contributes nothing, and blank texts are dropped. Duplicates
        /// are compared ordinally, and the first copy keeps its place, so a text found in several
        /// ranks counts at its best rank.
        /// </summary>
        private static IEnumerable<string> Candidates(string[][] block) {
            return (block ?? new string[0][]).Where(rank => rank != null).SelectMany(rank => rank)
                .Where(text => !string.IsNullOrWhiteSpace(text)).Distinct(StringComparer.Ordinal);
        }

        private static Formula[] ReadLinear(string linear, bool decimalComma) {
            var formulas = new List<Formula>();
            // Each RowBreak-separated piece of the linear text becomes its own Formula, and blank
            // pieces are skipped.
            foreach (string row in linear.Split(FormulaLayout.RowBreak)) {
                if (string.IsNullOrWhiteSpace(row)) continue;
                // The body must end in a character other than ":", "<", ">", "=" or "!" before the
                // final "=". So "x=" and "x = 2 =" ask for evaluation of "x" and "x = 2". "a:=",
                // "x<=" and "x==" do not match, and are parsed whole. A lone "=" has no body and
                // fails in the parser.
                var evaluate = Regex.Match(row, @"^(?<body>[\s\S]*?[^:<>=!])\s*=\s*$");
                var parser = new Parser(evaluate.Success ? evaluate.Groups["body"].Value : row, decimalComma);
                formulas.Add(new Formula { Terms = parser.Read().ToArray(), Evaluate = evaluate.Success });
            }
            // Text made only of blank rows ends up here, with the same message as empty input.
            if (formulas.Count == 0)
                throw new FormatException(UiLanguage.Select("Введите формулу.", "Enter a formula."));
            return formulas.ToArray();
        }

        /// <summary>
        /// Turns MathML presentation markup into linear text with TeX fractions and roots, which
        /// the parser reads like pasted TeX.
        /// </summary>
        private static string ReadMathMl(string markup) {
            // With no resolver, LoadXml fetches no external DTD or entity.
            var document = new XmlDocument { XmlResolver = null };
            try {
                // XML knows only its five predefined entities, so the named ones MathML uses are
                // replaced before loading. The two invisible operators become numeric references,
                // so MathMlText sees U+2062 and U+2061.
                document.LoadXml(Regex.Replace(Regex.Replace(markup, @"\sxmlns(?::\w+)?=""[^""]*""", ""),
                    @"&(nbsp|InvisibleTimes|ApplyFunction|minus|times|sdot|le|ge|ne);", match => Entity(match.Groups[1].Value)));
            } catch (XmlException) {
                throw new FormatException(UiLanguage.Select("Разметка MathML повреждена.", "The MathML markup is damaged."));
            }
            return MathMlText(document.DocumentElement);
        }

        private static string Entity(string name) {
            switch (name) {
                case "InvisibleTimes": return "&#x2062;";
                case "ApplyFunction": return "&#x2061;";
                case "minus": return "−";
                case "times": return "×";
                case "sdot": return "⋅";
                case "le": return "≤";
                case "ge": return "≥";
                case "ne": return "≠";
                // Given the entity list at the call, only "nbsp" reaches this branch, and it
                // becomes a plain space.
                default: return " ";
            }
        }

        /// <summary>
        /// Turns one element into TeX-like linear text, recursively. Child wraps a child in braces
        /// for TeX grouping and gives "{}" when that child is missing.
        /// </summary>
        private static string MathMlText(XmlNode node) {
            var children = node.ChildNodes.OfType<XmlElement>().ToArray();
            string Child(int index) => index < children.Length ? "{" + MathMlText(children[index]) + "}" : "{}";
            switch (node.LocalName) {
                case "mi": case "mn": case "mtext": case "ms":
                    // A multi-letter mi is padded with spaces, so <mi>sin</mi><mi>x</mi> gives "
                    // sin x", which tokenizes as a function and its argument.
                    return node.InnerText.Trim().Length > 1 && node.LocalName == "mi" ? " " + node.InnerText.Trim() + " " : node.InnerText.Trim();
                case "mo":
                    string text = node.InnerText.Trim();
                    // Invisible times becomes an explicit "*", and function application becomes a
                    // space. Other operators pass through as written.
                    return text == "\u2062" ? "*" : text == "\u2061" ? " " : text;
                case "mfrac": return @"\frac" + Child(0) + Child(1);
                case "msqrt": return @"\sqrt{" + string.Concat(children.Select(MathMlText)) + "}";
                // In mroot the base comes first and the index second, so
                // <mroot><mi>x</mi><mn>3</mn></mroot> gives \sqrt[3]{x}.
                case "mroot": return @"\sqrt[" + MathMlText(children[1]) + "]" + Child(0);
                case "msup": return Child(0) + "^" + Child(1);
                // The base is not braced, so <msub><mi>x</mi><mn>1</mn></msub> gives "x_{1}". The
                // parser then reads this as the single name "x.1".
                case "msub": return MathMlText(children[0]) + "_" + Child(1);
                case "msubsup": return MathMlText(children[0]) + "_" + Child(1) + "^" + Child(2);
                // Over and under scripts are dropped and only the base is kept, so accents and the
                // limits of sums are lost.
                case "mover": case "munder": case "munderover": return MathMlText(children[0]);
                case "mfenced":
                    // Missing open or close attributes default to parentheses. So a lone table
                    // counts as a system only with open="{" and an explicit empty close.
                    string open = node.Attributes["open"]?.Value ?? "(", close = node.Attributes["close"]?.Value ?? ")";
                    if (children.Length == 1 && children[0].LocalName == "mtable")
                        return Table(children[0], open == "{" && close.Length == 0, true);
                    // The separators attribute is used whole as the joining text, with "," by
                    // default.
                    return open + string.Join(node.Attributes["separators"]?.Value ?? ",", children.Select(MathMlText)) + close;
                case "mtable": return Table(node, false, false);
                // Only the first child, the presentation form, is read. Annotations give a blank.
                case "semantics": return children.Length == 0 ? "" : MathMlText(children[0]);
                case "annotation": case "annotation-xml": case "mspace": case "mphantom": case "none": return " ";
                case "mrow": case "math": case "mtd": case "mstyle": case "mpadded": case "merror":
                    // A table right after an opening bracket is fenced; after a lone "{" it is a
                    // system, and the brace is consumed.
                    var result = new StringBuilder();
                    for (int index = 0; index < children.Length; index++) {
                        if (children[index].LocalName == "mtable" && index > 0 && children[index - 1].LocalName == "mo") {
                            string bracket = children[index - 1].InnerText.Trim();
                            if (bracket == "{" && (index + 1 == children.Length || children[index + 1].InnerText.Trim() != "}")) {
                                // The "{" that the preceding mo appended as its one character is
                                // removed, because the system layout supplies its own brace. A "{"
                                // matched by a following "}" is handled as a fenced table instead.
                                result.Length -= 1;
                                result.Append(' ').Append(Table(children[index], true, true)).Append(' ');
                                continue;
                            }
                            // The table counts as fenced only when the bracket before it is "(",
                            // "[" or "|".
                            result.Append(' ').Append(Table(children[index], false, "([|".Contains(bracket))).Append(' ');
                            continue;
                        }
                        result.Append(MathMlText(children[index]));
                    }
                    return result.ToString();
                default:
                    // Any other element stops the read and names the element in the message.
                    throw new FormatException(UiLanguage.Select("Элемент MathML «", "The MathML element «") + node.LocalName +
                        UiLanguage.Select("» не поддерживается.", "» is not supported."));
            }
        }

        /// <summary>
        /// Rows are the mtr and mlabeledtr children, and cells are their mtd children. Other
        /// children are ignored. Each cell is rendered recursively and trimmed.
        /// </summary>
        private static string Table(XmlNode table, bool system, bool fenced) {
            string[][] rows = table.ChildNodes.OfType<XmlElement>()
                .Where(row => row.LocalName == "mtr" || row.LocalName == "mlabeledtr")
                .Select(row => row.ChildNodes.OfType<XmlElement>().Where(cell => cell.LocalName == "mtd")
                    .Select(cell => MathMlText(cell).Trim()).ToArray())
                .ToArray();
            return FormulaLayout.MathMlTable(rows, system, fenced);
        }

        private sealed class Token {
            internal string Text;
            internal char Kind; // n number, a name, u unit, c command, o operator or bracket
        }

        /// <summary>
        /// Recursive descent over one row, lowest binding first: definition, relation, sum,
        /// product, power, then single operands. Each level returns the postfix terms of its part.
        /// </summary>
        private sealed class Parser {
            /// <summary>
            /// The token list is built fully by the constructor, and position indexes into it.
            /// Command may insert a token at position.
            /// </summary>
            private readonly List<Token> tokens = new List<Token>();
            private int position;

            internal Parser(string text, bool decimalComma) {
                // With a decimal comma, "1,5" is one number. The comma form needs a digit right
                // after the comma, so "f(1,2)" gets one argument, 1.2, while "f(1, 2)" gets two.
                Regex pattern = decimalComma ? CommaToken : PointToken;
                for (Match match = pattern.Match(text); match.Success; match = match.NextMatch()) {
                    string value = match.Value;
                    if (match.Groups["number"].Success)
                        Add(value[0] == '.' || value[0] == ',' ? "0" + value.Replace(',', '.') : value.Replace(',', '.'), 'n');
                    else if (match.Groups["unit"].Success) Add("'" + match.Groups["name"].Value, 'u');
                    else if (match.Groups["word"].Success) Add(value, 'a');
                    else if (match.Groups["command"].Success) {
                        string name = value.Substring(1), symbol;
                        // Spacing, sizing and limit commands give no token, so "\left( x \right)"
                        // reads as "( x )".
                        if (Regex.IsMatch(name, @"^(?:left|right|[bB]igg?[lr]?|[,;:!> ]|quad|qquad|mathop|limits|nolimits)$")) { }
                        else if (Symbols.TryGetValue(name, out symbol))
                            Add(symbol, char.IsLetter(symbol[0]) ? 'a' : 'o');
                        else Add(value, IsUnaryFunction(name) ? 'a' : 'c');
                    } else if (match.Groups["other"].Success)
                        Add(value == "<=" ? "≤" : value == ">=" ? "≥" : value == "!=" ? "≠" : value == "==" ? "=" : value, 'o');
                }
            }

            /// <summary>
            /// \G ties each match to the end of the previous one. The final alternative matches any
            /// single character, including a newline under Singleline, so the scan covers the whole
            /// text without gaps. Whitespace and U+2061 match no named group and are skipped.
            /// Because a word is a letter followed by letters or digits, "x2" is one name, while
            /// "2x" is a number and then a name.
            /// </summary>
            private const string TokenPattern = @"\G(?:[\s\u2061]+|(?<number>NUMBER)|(?<unit>(?:'|\uE014)(?<name>\p{L}[\p{L}\p{Nd}]*)\uE015?)|(?<word>\p{L}[\p{L}\p{Nd}]*)|(?<command>\\(?:[A-Za-z]+|.))|(?<other>:=|<=|>=|!=|==|.))";
            private static readonly Regex PointToken = new Regex(
                TokenPattern.Replace("NUMBER", @"[0-9]+(?:\.[0-9]+)?|\.[0-9]+"), RegexOptions.Singleline);
            private static readonly Regex CommaToken = new Regex(
                TokenPattern.Replace("NUMBER", @"[0-9]+(?:[.,][0-9]+)?|[.,][0-9]+"), RegexOptions.Singleline);

            private void Add(string text, char kind) { tokens.Add(new Token { Text = text, Kind = kind }); }

            private Token Next { get { return position < tokens.Count ? tokens[position] : null; } }

            /// <summary>
            /// Name tokens never match. So a name that \text builds from a bracket, as in \text{(},
            /// is never taken for that bracket.
            /// </summary>
            private bool Is(params string[] texts) { return Next != null && Next.Kind != 'a' && texts.Contains(Next.Text); }

            internal List<Term> Read() {
                if (tokens.Count == 0)
                    throw new FormatException(UiLanguage.Select("Введите формулу.", "Enter a formula."));
                List<Term> terms = Definition();
                // Tokens left after a full definition are an error, so "x)" fails and quotes ")".
                if (Next != null) throw Unexpected();
                return terms;
            }

            /// <summary>
            /// At most one ":=" is read, with a relation on each side. The result is ":" with two
            /// operands, so "f(x):=x^2" gives f(x), then x^2, then ":".
            /// </summary>
            private List<Term> Definition() {
                List<Term> left = Relation();
                if (!Is(":=")) return left;
                position++;
                return Combine(":", TermType.Operator, left, Relation());
            }

            /// <summary>
            /// "=" is stored as "≡". Relations chain from the left: "a&lt;b&lt;c" gives a b &lt; c
            /// &lt;.
            /// </summary>
            private List<Term> Relation() {
                List<Term> left = Sum();
                while (Is("=", "≡", "≠", "≤", "≥", "<", ">", "≈")) {
                    string relation = Next.Text == "=" ? "≡" : Next.Text;
                    position++;
                    left = Combine(relation, TermType.Operator, left, Sum());
                }
                return left;
            }

            /// <summary>
            /// A leading sign applies to the first product only. "-x^2+1" gives x 2 ^ -(one
            /// operand) 1 +. A leading "+" is dropped. The dash variants all become "-", and "±"
            /// stays as it is, whether binary or unary.
            /// </summary>
            private List<Term> Sum() {
                List<Term> left;
                if (Is("-", "−", "–", "+", "±")) {
                    string sign = Next.Text == "±" ? "±" : Next.Text == "+" ? null : "-";
                    position++;
                    left = Product();
                    if (sign != null) left.Add(new Term(sign, TermType.Operator, 1));
                } else left = Product();
                while (Is("+", "-", "−", "–", "±")) {
                    string operation = Next.Text == "+" || Next.Text == "±" ? Next.Text : "-";
                    position++;
                    left = Combine(operation, TermType.Operator, left, Product());
                }
                return left;
            }

            /// <summary>
            /// ":" is division here (":=" is its own token). Any following number, name, unit or
            /// command, and any opening bracket or "∞", means implicit multiplication: "2x" gives 2
            /// x *, and "2(a+b)" gives 2 a b + *.
            /// </summary>
            private List<Term> Product() {
                List<Term> left = Power();
                while (true) {
                    if (Is("*", "·", "×", "⋅", "∙", "/", "÷", ":")) {
                        string operation = Next.Text == "/" || Next.Text == "÷" || Next.Text == ":" ? "/" : "*";
                        position++;
                        left = Combine(operation, TermType.Operator, left, Power());
                    } else if (Next != null && (Next.Kind != 'o' || Is("(", "[", "{", "∞")))
                        left = Combine("*", TermType.Operator, left, Power());
                    else return left;
                }
            }

            /// <summary>
            /// Factorials bind before "^". The exponent goes through Exponent and back into Power,
            /// so "^" groups to the right: "2^3^2" gives 2 3 2 ^ ^.
            /// </summary>
            private List<Term> Power() {
                List<Term> @base = Operand();
                while (Is("!")) { position++; @base.Add(new Term("!", TermType.Operator, 1)); }
                if (!Is("^")) return @base;
                position++;
                return Combine("^", TermType.Operator, @base, Exponent());
            }

            /// <summary>
            /// An exponent may start with a minus, which becomes a one-operand "-": "x^-1" gives x
            /// 1 - ^.
            /// </summary>
            private List<Term> Exponent() {
                if (!Is("-", "−", "–")) return Power();
                position++;
                List<Term> exponent = Power();
                exponent.Add(new Term("-", TermType.Operator, 1));
                return exponent;
            }

            private List<Term> Operand() {
                Token token = Next;
                if (token == null)
                    throw new FormatException(UiLanguage.Select("Формула обрывается.", "The formula is incomplete."));
                position++;
                switch (token.Kind) {
                    case 'n': case 'u':
                        return Single(token.Text);
                    case 'a':
                        string name = token.Text.TrimStart('\\');
                        if (IsUnaryFunction(name)) return Function(name);
                        // "a_1" becomes the name "a.1". Any name followed directly by "(" is read
                        // as a call, so "x(a+b)" gives function x with one argument, not a
                        // product.
                        if (Is("_")) { position++; name += "." + IndexText(); }
                        if (Is("(")) return Call(name);
                        return Single(name);
                    case 'c':
                        return Command(token);
                }
                switch (token.Text) {
                    case "∞": return Single(token.Text);
                    // The three bracket kinds each open a full definition, but each must be closed
                    // by its own kind.
                    case "(": case "[": case "{":
                        List<Term> inner = Definition();
                        Close(token.Text == "(" ? ")" : token.Text == "[" ? "]" : "}");
                        return inner;
                    case "|":
                        // "|x|" gives the function abs of the sum inside.
                        List<Term> absolute = Sum();
                        Close("|");
                        absolute.Add(new Term("abs", TermType.Function, 1));
                        return absolute;
                }
                // The position is stepped back so that Unexpected quotes this token, not the one
                // after it.
                position--;
                throw Unexpected();
            }

            private List<Term> Command(Token token) {
                switch (token.Text) {
                    case @"\frac": case @"\dfrac": case @"\tfrac":
                        // "\frac{a}{b+c}" gives a b c + /, in the same form as a typed division.
                        return Combine("/", TermType.Operator, Group(), Group());
                    case @"\sqrt":
                        if (!Is("[")) return Combine("sqrt", TermType.Function, Group());
                        position++;
                        List<Term> degree = Sum();
                        Close("]");
                        // The degree goes first, then the radicand: "\sqrt[3]{x}" gives 3 x
                        // nthroot.
                        return Combine("nthroot", TermType.Function, degree, Group());
                    case @"\operatorname": case @"\mathrm": case @"\mathit": case @"\mathbf": case @"\mathsf":
                    case @"\mathtt": case @"\text": case @"\textrm": case @"\boldsymbol": case @"\bm":
                        // Close is used here to require and consume the opening brace.
                        Close("{");
                        var name = new StringBuilder();
                        while (Next != null && !Is("}")) name.Append(tokens[position++].Text);
                        Close("}");
                        if (name.Length == 0) throw Unexpected();
                        // The brace contents are joined into one name token and re-read by
                        // Operand. So "\operatorname{sin}x" acts as sin x, and "\mathrm{x_1}"
                        // becomes the single name "x_1".
                        tokens.Insert(position, new Token { Text = name.ToString(), Kind = 'a' });
                        return Operand();
                }
                // Stepped back so the unknown command itself is quoted in the error.
                position--;
                throw Unexpected();
            }

            /// <summary>
            /// "sin x", "sin(x)", "sin^2 x" and "log_2 x" (the base as second argument).
            /// </summary>
            private List<Term> Function(string name) {
                List<Term> @base = null, exponent = null;
                // The subscript becomes the function's last argument: "log_2 x" gives x 2 log.
                if (Is("_")) { position++; @base = Group(); }
                if (Is("^")) { position++; exponent = Exponent(); }
                List<Term> argument;
                // A parenthesized argument ends the function, while a bare one takes a whole
                // power. So "sin x^2" is sin(x^2), and "sin 2x" is sin(2) times x. An exponent
                // applies to the result: "sin^2 x" gives x sin 2 ^.
                if (Is("(")) argument = Operand();
                else argument = Power();
                List<Term> result = @base == null ? Combine(name, TermType.Function, argument)
                    : Combine(name, TermType.Function, argument, @base);
                return exponent == null ? result : Combine("^", TermType.Operator, result, exponent);
            }

            /// <summary>
            /// The first step skips the "(" that Operand saw. "f()" gives a function term with no
            /// operands.
            /// </summary>
            private List<Term> Call(string name) {
                position++;
                var arguments = new List<List<Term>>();
                if (!Is(")"))
                    do arguments.Add(Definition());
                    while (Is(";", ",") && ++position > 0);
                Close(")");
                return Combine(name, TermType.Function, arguments.ToArray());
            }

            private List<Term> Group() {
                // Braces are optional, and without them a group is a single operand.
                if (!Is("{")) return Operand();
                position++;
                List<Term> inner = Definition();
                Close("}");
                return inner;
            }

            private string IndexText() {
                // Without braces the index is exactly one token's text, so "a_12" gives "a.12".
                // With braces, the token texts are concatenated without spaces.
                if (!Is("{")) return tokens[position++].Text;
                position++;
                var text = new StringBuilder();
                while (Next != null && !Is("}")) text.Append(tokens[position++].Text);
                Close("}");
                return text.ToString();
            }

            private void Close(string bracket) {
                // At the end of input, the message names the missing bracket. Otherwise it quotes
                // the token found instead.
                if (!Is(bracket))
                    throw Next == null
                        ? new FormatException(UiLanguage.Select("Не хватает закрывающей скобки «", "A closing bracket «") + bracket +
                            UiLanguage.Select("».", "» is missing."))
                        : Unexpected();
                position++;
            }

            private FormatException Unexpected() {
                // The quoted token text is what the input dialog selects in the editor.
                return new FormatException(UiLanguage.Select("Не удалось прочитать «", "Could not read «") + Next.Text + "».");
            }

            private static List<Term> Single(string text) {
                return new List<Term> { new Term(text, TermType.Operand, 0) };
            }

            /// <summary>
            /// The operand lists are concatenated in order, then the term is appended with its
            /// operand count equal to the number of lists. Combine("/", [a], [b, c, +]) gives a b c
            /// + / with a count of 2.
            /// </summary>
            private static List<Term> Combine(string text, TermType type, params List<Term>[] operands) {
                var terms = operands.SelectMany(operand => operand).ToList();
                terms.Add(new Term(text, type, operands.Length));
                return terms;
            }
        }
    }
}

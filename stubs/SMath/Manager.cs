/*
 * STAND-IN for the Solver's SDK, namespace SMath.Manager: the real SDK ships only with the host
 * application, which can't be had here. It holds just the types and members the plug-in calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Controls;

namespace SMath.Manager
{
    public interface IPlugin : IDisposable
    {
        void Initialize();
    }

    public interface IPluginMenuExtender
    {
        MenuButton[] GetMenuItem(SessionProfile profile);
    }

    public enum MenuButtonLocation { Input, Text, Plot }

    [Flags]
    public enum MenuButtonBehavior { None = 0, One = 1, Top = 2, Image = 4 }

    public class MenuButton
    {
        public MenuButton(string text, Action<MenuButtonArgs> action) { Text = text; Action = action; }
        public string Text { get; private set; }
        public Action<MenuButtonArgs> Action { get; private set; }
        public string Name { get; set; }
        public MenuButtonLocation Location { get; set; }
        public MenuButtonBehavior Behavior { get; set; }
    }

    public class MenuButtonArgs
    {
        public MenuButtonArgs(Worksheet worksheet) { Worksheet = worksheet; }
        public Worksheet Worksheet { get; private set; }
        public SessionProfile SessionProfile { get { return Worksheet == null ? null : Worksheet.SessionProfile; } }
    }

    public class Language
    {
        public Language(string abbr) { Abbr = abbr; }
        public string Abbr { get; private set; }
    }

    public class SessionProfile
    {
        public char DecimalSymbol { get; set; } = '.';
        public Language CurrentLanguage { get; set; } = new Language("eng");
    }

    public enum TermType { Operand, Operator, Function }

    public class Term
    {
        public Term(string text, TermType type, int argsCount) { Text = text; Type = type; ArgsCount = argsCount; }
        public string Text { get; private set; }
        public TermType Type { get; private set; }
        public int ArgsCount { get; private set; }
        public override string ToString() { return Text; }
    }

    public enum OptimizationType { Symbolic, Numeric, Professional }

    [Flags]
    public enum DocumentStatusValue { Default = 0, RightPressed = 1, Updating = 2, ReadOnly = 4 }

    public static class DocumentStatusValueExtensions
    {
        public static bool IsIdenticalTo(this DocumentStatusValue status, DocumentStatusValue other) { return status == other; }
        public static bool Contains(this DocumentStatusValue status, DocumentStatusValue flags) { return (status & flags) != 0; }
    }

    /// <summary>
    /// Puts a "(" term (one argument) around each operand that binds more loosely than the
    /// operator that takes it, so the infix text keeps the tree's meaning; true when it added any.
    /// </summary>
    public static class RegionEvaluable
    {
        public static bool CheckForMissingParenthesis(ref Term[] terms)
        {
            var stack = new Stack<KeyValuePair<List<Term>, int>>();
            bool added = false;
            foreach (Term term in terms)
            {
                int count = Math.Min(term.ArgsCount, stack.Count);
                var operands = Enumerable.Range(0, count).Select(i => stack.Pop()).Reverse().ToList();
                int rank = term.Type == TermType.Operator ? Rank(term) : 9;
                var result = new List<Term>();
                for (int i = 0; i < operands.Count; i++)
                {
                    result.AddRange(operands[i].Key);
                    bool right = i > 0 || term.ArgsCount == 1;
                    if (term.Type == TermType.Operator && term.Text != "(" && (operands[i].Value < rank ||
                        operands[i].Value == rank && (right ? term.Text == "-" || term.Text == "/" : term.Text == "^")))
                    {
                        result.Add(new Term("(", TermType.Operator, 1));
                        added = true;
                    }
                }
                result.Add(term);
                stack.Push(new KeyValuePair<List<Term>, int>(result, rank));
            }
            if (added) terms = stack.Reverse().SelectMany(item => item.Key).ToArray();
            return added;
        }

        internal static int Rank(Term term)
        {
            if (term.Text == "(") return 9;
            if (term.ArgsCount == 1) return term.Text == "!" ? 8 : 5;
            switch (term.Text)
            {
                case "+": case "-": case "±": return 3;
                case "*": case "/": return 4;
                case "^": return 6;
                case ":": return 1;
                default: return 2;
            }
        }
    }
}

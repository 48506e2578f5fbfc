/*
 * STAND-IN for the Solver's SDK, namespace SMath.Controls: a plain worksheet view whose regions
 * attach, detach and group into history transactions as the plug-in expects. Math regions are
 * drawn as the infix text of their terms; nothing is computed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SMath.Manager;

namespace SMath.Controls
{
    public enum LocationCorrectionMode { None, Down }

    public class HistoryManager
    {
        public readonly List<Transaction> Transactions = new List<Transaction>();
        internal Transaction Open;

        public Transaction CreateTransaction(bool merge)
        {
            var transaction = new Transaction(this);
            Transactions.Add(transaction);
            return Open = transaction;
        }

        public class Transaction : IDisposable
        {
            private readonly HistoryManager owner;
            public readonly List<RegionBase> Regions = new List<RegionBase>();
            internal Transaction(HistoryManager owner) { this.owner = owner; }
            public bool IsOpen { get { return owner.Open == this; } }
            public void Dispose() { if (owner.Open == this) owner.Open = null; }
        }
    }

    public class Worksheet : Control
    {
        public readonly List<RegionBase> Regions = new List<RegionBase>();

        public Worksheet(SessionProfile profile)
        {
            SessionProfile = profile;
            History = new HistoryManager();
            BackColor = Color.White;
            DoubleBuffered = true;
        }

        public SessionProfile SessionProfile { get; private set; }
        public DocumentStatusValue Status { get; set; }
        public HistoryManager History { get; private set; }

        /// <summary>
        /// Attaches the regions; with Down, the batch keeps its own spacing and starts 12 units
        /// below the lowest region already on the sheet.
        /// </summary>
        public void CreateRegions(RegionBase[] regions, bool showProgress, LocationCorrectionMode mode)
        {
            int shift = mode == LocationCorrectionMode.Down && Regions.Count > 0
                ? Regions.Max(region => region.Location.Y + region.Size.Height) + 12 - regions.Min(region => region.Location.Y)
                : 0;
            foreach (RegionBase region in regions)
            {
                region.Location = new Point(region.Location.X, region.Location.Y + shift);
                region.Parent = this;
                region.IsActivated = true;
                Regions.Add(region);
                if (History.Open != null) History.Open.Regions.Add(region);
            }
            Invalidate();
        }

        public void RemoveRegions(List<RegionBase> regions, bool showProgress)
        {
            foreach (RegionBase region in regions)
            {
                Regions.Remove(region);
                region.Parent = null;
                region.IsActivated = false;
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            foreach (RegionBase region in Regions)
                region.Paint(e.Graphics, Font);
        }
    }

    public class EditableWorksheet : Worksheet
    {
        public EditableWorksheet(SessionProfile profile) : base(profile) { }
        public int EvaluationRequests { get; private set; }

        /// <summary>Records the request; the stand-in computes nothing.</summary>
        public void StartEvaluationThread(int from, int to, bool a, bool b) { EvaluationRequests++; }
    }

    public abstract class RegionBase
    {
        public bool IsActivated { get; internal set; }
        public Worksheet Parent { get; internal set; }
        public Point Location { get; set; }
        public Size Size { get; protected set; }
        internal abstract void Paint(Graphics graphics, Font font);
    }

    public class MathRegion : RegionBase
    {
        public MathRegion(SessionProfile profile) { SessionProfile = profile; Terms = new Term[0]; }
        public SessionProfile SessionProfile { get; private set; }
        public Term[] Terms { get; set; }
        public OptimizationType Optimization { get; set; }

        public void PrePainter()
        {
            Size = TextRenderer.MeasureText(ToString(), Control.DefaultFont);
        }

        internal override void Paint(Graphics graphics, Font font)
        {
            PrePainter();
            TextRenderer.DrawText(graphics, ToString(), font, Location, Color.Black);
        }

        /// <summary>Infix text of the postfix terms, as the sheet shows it.</summary>
        public override string ToString()
        {
            var stack = new Stack<string>();
            foreach (Term term in Terms)
            {
                var operands = Enumerable.Range(0, Math.Min(term.ArgsCount, stack.Count)).Select(i => stack.Pop()).Reverse().ToArray();
                if (term.Text == "(") stack.Push("(" + operands[0] + ")");
                else if (term.Type == TermType.Function) stack.Push(term.Text + "(" + string.Join(";", operands) + ")");
                else if (operands.Length == 1) stack.Push(term.Text == "!" ? operands[0] + "!" : term.Text + operands[0]);
                else if (operands.Length == 2) stack.Push(operands[0] + term.Text + operands[1]);
                else stack.Push(term.Text);
            }
            return string.Join(" ", stack.Reverse());
        }
    }
}

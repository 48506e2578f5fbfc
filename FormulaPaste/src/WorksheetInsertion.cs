/*
 * Inserts pasted formula regions into a worksheet in one undoable transaction, then schedules a
 * recalculation for that sheet. Before any insertion, the sheet is checked: it must still be open,
 * be the desktop window's current sheet, and have a default status. Term arrays are also checked
 * as a postfix expression tree. If creating the regions fails, the regions that did attach are
 * removed and the error is replaced by a user-facing message. Recalculation requests for a sheet
 * share one timer, kept in a weak table, and the tick handler either runs the evaluation once or
 * drops the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using SMath.Controls;
using SMath.Manager;

namespace FormulaPaste
{
	internal static class WorksheetInsertion
	{
		/// <summary>
		/// The limit is counted in tree levels, with a leaf counting as 1, so a formula can be at
		/// most 512 levels deep before the check throws.
		/// </summary>
		private const int MaximumFormulaDepth = 512;
		/// <summary>
		/// Created on first use and keyed weakly by sheet, so a closed worksheet does not stay
		/// alive just because its timer is listed here.
		/// </summary>
		private static ConditionalWeakTable<Worksheet, Timer> pendingEvaluations;

		internal static void VerifyInsertionTarget(MenuButtonArgs args)
		{
			VerifyInsertionWorksheet(args.Worksheet);
		}

		private static void VerifyInsertionWorksheet(Worksheet sheet)
		{
			if (sheet == null) throw ClosedInsertionWorksheet();

			// The window checks run only when the desktop solver's main form is open. If either
			// reflected property is missing, that particular check is skipped, and the status test
			// below still applies.
			Form mainForm = Application.OpenForms["MainForm"];
			if (mainForm != null && mainForm.GetType().FullName == "SMath.UI.Desktop.Solver.MainForm")
			{
				PropertyInfo hasDoc = mainForm.GetType().GetProperty(
					"HasCurrentDoc", BindingFlags.Instance | BindingFlags.Public
				);
				if (mainForm.IsDisposed || (hasDoc != null && hasDoc.PropertyType == typeof(bool) && !(bool)hasDoc.GetValue(mainForm, null)))
				{
					throw ClosedInsertionWorksheet();
				}
				PropertyInfo current = mainForm.GetType().GetProperty(
					"CurrentSheet", BindingFlags.Instance | BindingFlags.Public
				);
				// The current sheet is compared by reference, so an equal but different sheet
				// object still counts as a switch of the active worksheet.
				if (current != null && !ReferenceEquals(current.GetValue(mainForm, null), sheet))
				{
					throw new InvalidOperationException(UiLanguage.Select(
						"Активный лист изменился. Вернитесь на исходный лист и повторите вставку.",
						"The active worksheet changed. Return to the original worksheet and paste again."
					));
				}
			}

			if (!sheet.Status.IsIdenticalTo(DocumentStatusValue.Default))
			{
				throw new InvalidOperationException(UiLanguage.Select(
					"Лист занят или доступен только для чтения. Повторите вставку после завершения операции.",
					"The worksheet is busy or read-only. Paste again once it is editable."
				));
			}
		}

		private static InvalidOperationException ClosedInsertionWorksheet()
		{
			return new InvalidOperationException(UiLanguage.Select(
				"Исходный лист закрыт. Откройте нужный лист и повторите вставку.",
				"The original worksheet is closed. Open the intended worksheet and paste again."
			));
		}

		/// <summary>
		/// Validates the terms first so that the parenthesis repair only ever sees a well-formed
		/// array. That repair may replace terms through the ref argument, and when it does, the
		/// result is validated again.
		/// </summary>
		internal static bool PrepareInsertionTerms(ref Term[] terms)
		{
			ValidateInsertionTerms(terms, MaximumFormulaDepth);
			bool didInsertParentheses = RegionEvaluable.CheckForMissingParenthesis(ref terms);
			if (didInsertParentheses)
				ValidateInsertionTerms(terms, MaximumFormulaDepth * 2);
			return didInsertParentheses;
		}

		/// <summary>
		/// Reads the terms as postfix: each term pops ArgsCount subtree depths and pushes the
		/// largest of them plus one. For a, b, + with argument counts 0, 0 and 2, the stack goes
		/// [1], [1,1], then [2].
		/// </summary>
		private static void ValidateInsertionTerms(Term[] terms, int maximumDepth)
		{
			if (terms == null) throw InvalidInsertionFormula();

			var spans = new Stack<int>();
			foreach (Term term in terms)
			{
				if (ReferenceEquals(term, null)) throw InvalidInsertionFormula();
				int argumentCount = term.ArgsCount;
				// A negative count, or a term needing more operands than the stack holds, means
				// the array does not describe a tree.
				if (argumentCount < 0 || argumentCount > spans.Count)
					throw InvalidInsertionFormula();

				int childSpan = 0;
				for (int i = 0; i < argumentCount; i++)
					childSpan = Math.Max(childSpan, spans.Pop());
				if (childSpan >= maximumDepth)
				{
					Trace.TraceWarning("Formula Paste / worksheet insertion depth exceeds {0}.", maximumDepth);
					throw new FormatException(UiLanguage.Select(
						"Выражение слишком глубоко вложено для безопасной вставки в SMath. Разбейте его на несколько формул.",
						"The expression is too deeply nested to insert safely in SMath. Split it into several formulas."
					));
				}
				spans.Push(childSpan + 1);
			}
			// Exactly one root must remain. An empty array leaves zero entries, and loose operands
			// leave more than one.
			if (spans.Count != 1)
				throw InvalidInsertionFormula();
		}

		private static FormatException InvalidInsertionFormula()
		{
			Trace.TraceWarning("Formula Paste / invalid formula structure before worksheet insertion.");
			return new FormatException(UiLanguage.Select(
				"Формула имеет неполную структуру. Проверьте выражение перед вставкой.",
				"The formula has an incomplete structure. Check the expression before pasting."
			));
		}

		internal static void CommitInsertionRegions(Worksheet sheet,
			IEnumerable<RegionBase> regions, bool showProgress, LocationCorrectionMode correction)
		{
			VerifyInsertionWorksheet(sheet);
			// The caller must pass an actual array; any other enumerable fails this cast before
			// the transaction opens.
			RegionBase[] batch = (RegionBase[])regions;
			using (HistoryManager.Transaction transaction = sheet.History.CreateTransaction(false))
			{
				try
				{
					sheet.CreateRegions(batch, showProgress, correction);
					foreach (RegionBase region in batch)
						if (!IsInsertionRegionAttached(sheet, region))
							throw new InvalidOperationException("SMath returned an incomplete region batch.");
				}
				catch (Exception ex)
				{
					// Restoring may throw its own exception, which then replaces the "contents
					// were restored" message below.
					RestoreInsertionWorksheet(sheet, batch);
					Trace.TraceWarning("Formula Paste / worksheet insertion ({0} regions): {1}", batch.Length, ex.GetType().Name);
					throw new InvalidOperationException(UiLanguage.Select(
						"Вставка не завершена. Рабочий лист сохранён в исходном состоянии.",
						"Paste did not finish. The worksheet contents were restored."
					));
				}
			}
		}

		/// <summary>
		/// A region counts as inserted only if it is non-null, activated and parented to this exact
		/// sheet.
		/// </summary>
		private static bool IsInsertionRegionAttached(Worksheet sheet, RegionBase region)
		{
			return region != null && region.IsActivated && ReferenceEquals(region.Parent, sheet);
		}

		private static void RestoreInsertionWorksheet(Worksheet sheet, RegionBase[] batch)
		{
			try
			{
				var attached = new List<RegionBase>();
				foreach (RegionBase region in batch)
					if (IsInsertionRegionAttached(sheet, region)) attached.Add(region);
				if (attached.Count == 0) return;
				// Only regions that actually attached are removed, and each one is then checked
				// again so that a partial removal is reported rather than ignored.
				sheet.RemoveRegions(attached, false);
				foreach (RegionBase region in attached)
					if (IsInsertionRegionAttached(sheet, region))
						throw new InvalidOperationException("SMath left a new region in the worksheet.");
			}
			catch (Exception ex)
			{
				Trace.TraceError("Formula Paste / worksheet insertion rollback: {0}", ex.GetType().Name);
				throw new InvalidOperationException(UiLanguage.Select(
					"SMath прервал вставку, и восстановить лист полностью не удалось. Проверьте добавленные формулы.",
					"SMath interrupted the paste and the worksheet could not be fully restored. Check the inserted formulas."
				));
			}
		}

		/// <summary>
		/// Repeated calls for the same sheet reuse one timer. Each call adds its regions to that
		/// timer and restarts its stopwatch, and only a newly created timer is started.
		/// </summary>
		internal static void QueueInsertionEvaluation(EditableWorksheet sheet, RegionBase[] regions)
		{
			Timer timer = null;
			try
			{
				if (pendingEvaluations == null)
					pendingEvaluations = new ConditionalWeakTable<Worksheet, Timer>();

				bool alreadyPending = pendingEvaluations.TryGetValue(sheet, out timer);
				if (!alreadyPending)
				{
					timer = new Timer { Interval = 50 };
					// The Tag holds the sheet, the time since the last request and the inserted
					// regions, all as weak references or plain values, so a running timer does not
					// keep a closed sheet or removed regions alive.
					timer.Tag = Tuple.Create(new WeakReference(sheet), new Stopwatch(), new List<WeakReference>());
					timer.Tick += OnInsertionEvaluationTick;
					pendingEvaluations.Add(sheet, timer);
				}

				var state = (Tuple<WeakReference, Stopwatch, List<WeakReference>>)timer.Tag;
				state.Item2.Restart();
				foreach (RegionBase region in regions)
					state.Item3.Add(new WeakReference(region));
				if (!alreadyPending)
					timer.Start();
			}
			catch (Exception ex)
			{
				// If the lookup had already returned an existing timer, that shared timer is
				// stopped as well, which cancels every queued request for the sheet.
				StopInsertionEvaluation(sheet, timer);
				Trace.TraceWarning("Formula Paste / scheduling recalculation: {0}", ex.GetType().Name);
			}
		}

		private static void OnInsertionEvaluationTick(object sender, EventArgs args)
		{
			var timer = (Timer)sender;
			var state = (Tuple<WeakReference, Stopwatch, List<WeakReference>>)timer.Tag;
			// A null Tag means StopInsertionEvaluation has already cleared this timer.
			if (state == null) return;
			var sheet = state.Item1.Target as EditableWorksheet;
			try
			{
				// If the sheet was collected or none of the queued regions is still attached, the
				// timer is dropped without evaluating.
				if (sheet != null && HasInsertionRegionAttached(sheet, state.Item3))
				{
					// While the sheet status contains these flags, the handler keeps waiting on 50
					// ms ticks for up to 5000 ms after the latest request, then gives up waiting.
					if (sheet.Status.Contains(DocumentStatusValue.RightPressed | DocumentStatusValue.Updating) &&
						state.Item2.ElapsedMilliseconds < 5000)
						return;
					StopInsertionEvaluation(sheet, timer);
					if (sheet.Status.IsIdenticalTo(DocumentStatusValue.Default))
						sheet.StartEvaluationThread(0, int.MaxValue, false, false);
					else
						Trace.TraceWarning("Formula Paste / recalculation skipped because the worksheet is busy or read-only.");
				}
				else
				{
					StopInsertionEvaluation(sheet, timer);
				}
			}
			catch (Exception ex)
			{
				StopInsertionEvaluation(sheet, timer);
				Trace.TraceWarning("Formula Paste / recalculating the worksheet: {0}", ex.GetType().Name);
			}
		}

		private static bool HasInsertionRegionAttached(Worksheet sheet, List<WeakReference> regions)
		{
			foreach (WeakReference reference in regions)
				if (IsInsertionRegionAttached(sheet, reference.Target as RegionBase)) return true;
			return false;
		}

		/// <summary>
		/// Called from every exit path, and it removes the table entry only when that entry still
		/// maps to this timer, so a newer timer for the same sheet is never dropped.
		/// </summary>
		private static void StopInsertionEvaluation(Worksheet sheet, Timer timer)
		{
			if (timer == null) return;
			Timer activeTimer;
			if (sheet != null && pendingEvaluations != null && pendingEvaluations.TryGetValue(sheet, out activeTimer) &&
				ReferenceEquals(timer, activeTimer))
				pendingEvaluations.Remove(sheet);
			timer.Dispose();
			timer.Tag = null;
		}
	}
}

/*
 * Builds the data and geometry for an on-screen quest tracker. QuestTrackerModel.Create joins the
 * current quests with the player's quest log, keeps only tracked, unfinished records, and turns
 * each task into an objective with clamped progress. Equivalent compares two such lists so a
 * caller can tell whether anything changed. QuestTrackerLayout pairs a panel size with prepared
 * rows and content height, derives every sub-rectangle from that size, and converts between scroll
 * offset and scrollbar thumb position.
 */
using Client.Envir;
using Client.UserModels;
using Library;
using Library.SystemModels;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Client.Scenes.Views
{
	public sealed record QuestTrackerObjective(string Text, long Current, long Required)
	{
		/// <summary>
		/// Maximum is at least 1, so Fraction never divides by zero; Value is clamped into
		/// 0..Maximum, e.g. Current 7 with Required 5 shows "5 / 5" and Fraction 1.
		/// </summary>
		public long Maximum => Math.Max(1, Required);
		public long Value => Math.Clamp(Current, 0, Maximum);
		public double Fraction => (double)Value / Maximum;
		public string Counter => $"{Value} / {Maximum}";
	}

	public sealed record QuestTrackerEntry(int Id, string Title, IReadOnlyList<QuestTrackerObjective> Objectives, string ReturnText);

	public static class QuestTrackerModel
	{
		public static List<QuestTrackerEntry> Create(IEnumerable<QuestInfo> current, IEnumerable<ClientUserQuest> log, Func<QuestTask, string> taskText)
		{
			// Several log records for the same quest collapse to the first one, so each quest has
			// a single record.
			var recordsById = (log ?? [])
				.Where(q => q?.Quest != null && q.Track && !q.Completed)
				.GroupBy(q => q.Quest)
				.ToDictionary(g => g.Key, g => g.First());

			var rows = new List<QuestTrackerEntry>();
			// Distinct drops repeated quests, so each quest yields at most one row, in the order
			// of current; quests without a tracked record are skipped.
			foreach (var quest in (current ?? []).Where(q => q != null).Distinct())
			{
				if (!recordsById.TryGetValue(quest, out var record)) continue;

				var objectives = new List<QuestTrackerObjective>();
				foreach (var task in quest.Tasks.Where(t => t != null))
				{
					// A task missing from the record counts as zero progress.
					var progress = record.Tasks?.FirstOrDefault(t => t.Task == task)?.Amount ?? 0;
					objectives.Add(new QuestTrackerObjective(taskText(task), progress, Math.Max(1, task.Amount)));
				}

				// A quest with no tasks counts as complete; while any objective is short,
				// ReturnText stays null.
				var complete = objectives.Count == 0 || objectives.All(o => o.Value == o.Maximum);
				string text = null;
				if (complete)
				{
					var npc = quest.FinishNPC;
					text = npc == null
					? "Misión completada. Lista para entregar."
					: string.IsNullOrWhiteSpace(npc.RegionName)
							? GameText.F($"Vuelve con {GameText.NPCName(npc.NPCName)}.")
							: GameText.F($"Vuelve con {GameText.NPCName(npc.NPCName)} en {npc.RegionName}.");
				}
				rows.Add(new QuestTrackerEntry(quest.Index, quest.QuestName ?? "Misión", objectives, text));
			}
			return rows;
		}

		/// <summary>
		/// Objectives are compared element by element with record value equality, so progress
		/// changes make the lists differ.
		/// </summary>
		public static bool Equivalent(IReadOnlyList<QuestTrackerEntry> a, IReadOnlyList<QuestTrackerEntry> b) =>
		a.Count == b.Count && a.Zip(b).All(p =>
			p.First.Id == p.Second.Id &&
			p.First.Title == p.Second.Title &&
			p.First.ReturnText == p.Second.ReturnText &&
			p.First.Objectives.SequenceEqual(p.Second.Objectives));
	}

	public sealed record QuestTrackerRow(QuestTrackerRowKind Kind, Rectangle Bounds, string Text, QuestTrackerObjective Objective = null);

	public sealed class QuestTrackerLayout
	{
		public static readonly Size PreferredSize = new Size(280, 310), MinimumSize = new Size(240, 180), MaximumSize = new Size(420, 480), FoldedSize = new Size(52, 49);
		public Size Size { get; }
		/// <summary>
		/// For the preferred 280x310 size this gives x 17, y 72, width 231, height 213.
		/// </summary>
		public Rectangle Viewport => new Rectangle(17, 72, Math.Max(1, Size.Width - 49), Math.Max(1, Size.Height - 97));
		public Rectangle Toggle => ButtonBounds(Size);
		public Rectangle Heading => new Rectangle(14, 7, Math.Max(1, Toggle.Left - 16), 29);
		public Rectangle ResizeGrip => new Rectangle(0, Size.Height - 22, 22, 22);
		public Rectangle ScrollUp => new Rectangle(Size.Width - 24, Viewport.Top, 12, 12);
		public Rectangle ScrollDown => new Rectangle(Size.Width - 24, Viewport.Bottom - 12, 12, 12);
		public Rectangle Rail => new Rectangle(Size.Width - 24, ScrollUp.Bottom + 3, 12, Math.Max(18, ScrollDown.Top - ScrollUp.Bottom - 6));
		public IReadOnlyList<QuestTrackerRow> Rows { get; }
		public int ContentHeight { get; }
		public int MaximumScroll => Math.Max(0, ContentHeight - Viewport.Height);
		public QuestTrackerLayout(Size size, IReadOnlyList<QuestTrackerRow> rows, int contentHeight)
		{ Size = size; Rows = rows; ContentHeight = contentHeight; }
		public Rectangle Thumb(int scroll)
		{
			var rail = Rail;
			var h = Math.Min(18, rail.Height);
			// The thumb is at most 18 pixels tall and moves in proportion to scroll, e.g. rail
			// height 100, MaximumScroll 200, scroll 100 gives (100-18)*100/200 = 41.
			var y = MaximumScroll == 0 ? 0 : (int)Math.Round((double)(rail.Height - h) * Math.Clamp(scroll, 0, MaximumScroll) / MaximumScroll);
			return new Rectangle(rail.X, rail.Y + y, 12, h);
		}
		/// <summary>
		/// Inverse of Thumb: maps a thumb top back to a clamped scroll value, or 0 when the rail is
		/// no taller than the thumb.
		/// </summary>
		public int ScrollFromThumb(int top) =>
			Rail.Height > Thumb(0).Height
				? Math.Clamp((int)Math.Round((double)(top - Rail.Y) * MaximumScroll / (Rail.Height - Thumb(0).Height)), 0, MaximumScroll)
				: 0;
		public static Size ClampPreference(Size size) => new Size(Math.Clamp(size.Width, MinimumSize.Width, MaximumSize.Width), Math.Clamp(size.Height, MinimumSize.Height, MaximumSize.Height));
		public static Size Fit(Size scene, int top) => Fit(scene, top, PreferredSize);
		/// <summary>
		/// Width and height never go below 180 and 150 even if the scene is smaller; e.g. scene
		/// 800x600 with top 50 keeps 280x310.
		/// </summary>
		public static Size Fit(Size scene, int top, Size preferred)
		{ preferred = ClampPreference(preferred); return new Size(Math.Min(preferred.Width, Math.Max(180, scene.Width - 8)), Math.Min(preferred.Height, Math.Max(150, scene.Height - top - 100))); }
		public static Rectangle ButtonBounds(Size size) => new Rectangle(size.Width - 52, 0, 48, 48);
		public static Rectangle BadgeBounds(Size size) { var b = ButtonBounds(size); return new Rectangle(b.X + 29, b.Y + 4, 17, 17); }
		/// <summary>
		/// A point hits only inside the 48x48 square and within either the circle of radius 23
		/// around its centre or the badge ellipse.
		/// </summary>
		public static bool ButtonContains(Point point, Size size)
		{ var b = ButtonBounds(size); var x = (point.X - b.X - 24) / 23.0; var y = (point.Y - b.Y - 24) / 23.0; var n = BadgeBounds(size); var dx = (point.X - n.X - n.Width / 2.0) / (n.Width / 2.0); var dy = (point.Y - n.Y - n.Height / 2.0) / (n.Height / 2.0); return b.Contains(point) && (x * x + y * y <= 1 || dx * dx + dy * dy <= 1); }
	}
}

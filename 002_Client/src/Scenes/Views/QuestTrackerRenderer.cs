/*
 * Lays out and paints a scrollable quest tracker panel with GDI+. Layout measures each tracked
 * entry on a throwaway 1×1 bitmap. It produces a flat list of rows in content coordinates plus the
 * total content height: a separator, then a title, then either a return line or one row per
 * objective. Draw clears the target and paints either the collapsed badge button alone, or the
 * full frame, heading, clipped rows shifted by the scroll offset and the scroll rail. Draw reads
 * the rows from a layout built by Layout and re-measures objective counters against those row
 * widths. Dispose releases the fonts and artwork this renderer owns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;

namespace Client.Scenes.Views;

public sealed class QuestTrackerRenderer : IDisposable
{
    private readonly QuestTrackerArtwork art = new();
    /// <summary>
    /// Panel fonts go through CEnvir.FontSize; the two badge fonts below are fixed point sizes and
    /// are not scaled that way.
    /// </summary>
    private readonly Font heading = new(GameText.BodyFont, CEnvir.FontSize(14F));
    private readonly Font compactHeading = new(GameText.BodyFont, CEnvir.FontSize(11F));
    private readonly Font title = new(GameText.BodyFont, CEnvir.FontSize(10F));
    private readonly Font body = new(GameText.BodyFont, CEnvir.FontSize(9F));
    private readonly Font small = new(GameText.BodyFont, CEnvir.FontSize(8F));
    private readonly Font badge = new(GameText.BodyFont, 8F);
    private readonly Font smallBadge = new(GameText.BodyFont, 5.5F);
    private static readonly Color Ivory = Color.FromArgb(242, 225, 205);
    private static readonly Color TitleInk = Color.FromArgb(230, 209, 171);
    private static readonly Color Ink = Color.FromArgb(232, 226, 216);
    private static readonly Color Muted = Color.FromArgb(178, 165, 147);
    private static readonly Color Ready = Color.FromArgb(179, 205, 153);
    private static readonly Color Rose = SakuraCraftPainter.Rose;
    /// <summary>
    /// Measuring and drawing share these flags, so wrapped heights from Height match what Text
    /// rasterizes. NoPrefix keeps '&amp;' literal.
    /// </summary>
    private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform;

    /// <summary>
    /// Measures wrapped text at the given width with unbounded height, never returning less than
    /// one font line, so empty text still takes a line. Width is clamped to at least 1.
    /// </summary>
    private static int Height(Graphics g, string text, Font font, int width) =>
        Math.Max(font.Height, TextRenderer.MeasureText(g, GameText.T(text ?? ""), font, new Size(Math.Max(1, width), int.MaxValue), Flags).Height);
    /// <summary>
    /// Single-line counter width plus 3 px, at least 34, capped at availableWidth − 40 (floor 34).
    /// Example: available 200 and counter 50 gives min(160, 53) = 53; available 60 caps at 34.
    /// </summary>
    private int CounterWidth(Graphics g, QuestTrackerObjective objective, int availableWidth) =>
        Math.Min(Math.Max(34, availableWidth - 40), Math.Max(34, TextRenderer.MeasureText(g, objective.Counter, body, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 3));

    public QuestTrackerLayout Layout(Size size, IReadOnlyList<QuestTrackerEntry> entries)
    {
        using var surface = new Bitmap(1, 1);
        using var g = Graphics.FromImage(surface);
        var rows = new List<QuestTrackerRow>();
        // The wrap width is the viewport width of an empty layout of this size, so measured rows
        // fit the area Draw clips to.
        int y = 0, textWidth = new QuestTrackerLayout(size, rows, 0).Viewport.Width;
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Separator is 5 px tall; advancing 9 leaves a 4 px gap before the title.
            rows.Add(new QuestTrackerRow(QuestTrackerRowKind.Separator, new Rectangle(0, y, textWidth, 5), "", null));
            y += 9;
            // An entry with ReturnText gets a completion suffix and only a return line; the
            // continue below skips its objectives.
            var titleText = GameText.QuestTitle(entry.Title) + (entry.ReturnText != null ? GameText.T(" · Completada") : "");
            var h = Height(g, titleText, title, textWidth);
            rows.Add(new QuestTrackerRow(QuestTrackerRowKind.Title, new Rectangle(0, y, textWidth, h), titleText, null));
            y += h + 5;
            if (entry.ReturnText != null)
            {
                h = Height(g, GameText.T(entry.ReturnText), body, textWidth);
                rows.Add(new QuestTrackerRow(QuestTrackerRowKind.Return, new Rectangle(0, y, textWidth, h), entry.ReturnText, null));
                y += h + 12;
                continue;
            }
            foreach (var objective in entry.Objectives)
            {
                var counter = CounterWidth(g, objective, textWidth);
                // Objective text wraps beside the counter column with an 8 px gap, never narrower
                // than 20 px.
                var objectiveWidth = Math.Max(20, textWidth - counter - 8);
                h = Height(g, GameText.T(objective.Text), body, objectiveWidth);
                // Row height h + 13 reserves a band under the text for the progress bar Draw
                // places at Bottom − 9; advancing h + 19 leaves 6 px between rows. Example: h = 14
                // gives a 27 px row and a 33 px step.
                rows.Add(new QuestTrackerRow(QuestTrackerRowKind.Objective, new Rectangle(0, y, textWidth, h + 13), objective.Text, objective));
                y += h + 19;
            }
            y += 3;
        }
        return new QuestTrackerLayout(size, rows, y);
    }

    /// <summary>
    /// Skips empty bounds; otherwise rasterizes text into a bitmap the size of bounds and blits it
    /// unscaled, so overflow is cropped.
    /// </summary>
    private static void Text(Graphics g, string text, Font font, Color colour, Rectangle bounds, TextFormatFlags alignment = TextFormatFlags.Default)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        using var surface = SharpUITextRasterizer.CreateSurface(GameText.T(text ?? ""), font, bounds.Size, new Rectangle(Point.Empty, bounds.Size), colour,
            Flags | alignment);
        g.DrawImageUnscaled(surface, bounds.Location);
    }

    /// <summary>
    /// Track and 1 px border, then a fill inside the border of round((Width − 2) × clamped
    /// fraction). Example: width 100 at 0.5 gives 49 px. Zero fill draws no bar or highlight.
    /// </summary>
    private static void Progress(Graphics g, Rectangle bounds, double fraction)
    {
        using (var track = new SolidBrush(Color.FromArgb(15, 16, 15))) g.FillRectangle(track, bounds);
        using (var border = new Pen(Color.FromArgb(99, 88, 77))) g.DrawRectangle(border, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
        var fill = (int)Math.Round(Math.Max(0, bounds.Width - 2) * Math.Clamp(fraction, 0, 1));
        if (fill <= 0) return;
        using (var brush = new SolidBrush(Rose)) g.FillRectangle(brush, bounds.X + 1, bounds.Y + 1, fill, Math.Max(1, bounds.Height - 2));
        using var shine = new Pen(Color.FromArgb(244, 190, 202));
        g.DrawLine(shine, bounds.X + 1, bounds.Y + 1, bounds.X + fill, bounds.Y + 1);
    }

    /// <summary>
    /// Counts above 99 show "99+" in the smaller badge font.
    /// </summary>
    private void Button(Graphics g, Size size, int count, bool hover, bool expanded = false)
    {
        art.Parchment(g, QuestTrackerLayout.ButtonBounds(size), expanded);
        Text(g, count > 99 ? "99+" : count.ToString(), count > 99 ? smallBadge : badge, hover ? Color.White : Ivory, QuestTrackerLayout.BadgeBounds(size), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }

    public void Draw(Graphics g, Size size, IReadOnlyList<QuestTrackerEntry> entries, QuestTrackerLayout layout, int scroll, bool expanded, bool hover = false)
    {
        // Collapsed state paints only the badge button on the cleared surface.
        g.Clear(Color.Transparent); g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        if (!expanded) { Button(g, size, entries.Count, hover); return; }
        art.Frame(g, size);
        // Uses the 14 pt heading if the title fits on one line in the heading bounds, otherwise
        // the 11 pt one.
        var headingFont = TextRenderer.MeasureText(g, GameText.T("Misiones activas"), heading, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width <= layout.Heading.Width ? heading : compactHeading;
        Text(g, "Misiones activas", headingFont, Ivory, layout.Heading, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        Button(g, size, entries.Count, hover, true);
        Text(g, entries.Count == 1 ? "1 misión en seguimiento" : $"{entries.Count} misiones en seguimiento", small, Muted, new Rectangle(17, 51, size.Width - 48, 16), TextFormatFlags.Default);
        // Clip is saved and narrowed to the viewport so partly scrolled rows are cut, then
        // restored before drawing the rail outside it.
        var clip = g.Save(); g.SetClip(layout.Viewport, CombineMode.Intersect);
        if (entries.Count == 0) Text(g, "No tienes misiones en seguimiento.\nPuedes seleccionarlas en el registro de misiones.", body, Muted, new Rectangle(layout.Viewport.X, layout.Viewport.Y + 8, layout.Viewport.Width, layout.Viewport.Height - 8), TextFormatFlags.Default);
        foreach (var row in layout.Rows)
        {
            // Converts content coordinates to screen by adding the viewport origin and subtracting
            // scroll; rows wholly outside the viewport are skipped.
            var r = row.Bounds; r.Offset(layout.Viewport.X, layout.Viewport.Y - scroll);
            if (!r.IntersectsWith(layout.Viewport)) continue;
            switch (row.Kind)
            {
                case QuestTrackerRowKind.Title: Text(g, row.Text, title, TitleInk, r, TextFormatFlags.Default); break;
                case QuestTrackerRowKind.Return: Text(g, row.Text, body, Ready, r, TextFormatFlags.Default); break;
                case QuestTrackerRowKind.Separator: art.Divider(g, r); break;
                case QuestTrackerRowKind.Objective:
                    {
                        // Recomputed with the same rule Layout used, so text width matches the
                        // measured height. Layout sets Objective on every objective row.
                        var counterWidth = CounterWidth(g, row.Objective!, r.Width);
                        // Heights drop 13 px to exclude the progress band; a full fraction
                        // switches the text to the ready colour.
                        Text(g, row.Text, body, row.Objective!.Fraction >= 1 ? Ready : Ink, new Rectangle(r.X, r.Y, r.Width - counterWidth - 8, r.Height - 13), TextFormatFlags.Default);
                        Text(g, row.Objective.Counter, body, TitleInk, new Rectangle(r.Right - counterWidth, r.Y, counterWidth, r.Height - 13), TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                        Progress(g, new Rectangle(r.X, r.Bottom - 9, r.Width, 8), row.Objective.Fraction);
                        break;
                    }
            }
        }
        g.Restore(clip);
        using (var rail = new SolidBrush(Color.FromArgb(12, 11, 10))) g.FillRectangle(rail, layout.Rail);
        using (var stroke = new Pen(SakuraCraftPainter.Bronze)) g.DrawRectangle(stroke, layout.Rail.X, layout.Rail.Y, layout.Rail.Width - 1, layout.Rail.Height - 1);
        QuestTrackerArtwork.ScrollButton(g, layout.ScrollUp, true);
        QuestTrackerArtwork.ScrollButton(g, layout.ScrollDown, false);
        // The thumb appears only when content is taller than the viewport.
        if (layout.MaximumScroll > 0)
        {
            var thumb = layout.Thumb(scroll);
            using (var brush = new SolidBrush(Color.FromArgb(61, 49, 37))) g.FillRectangle(brush, thumb);
            using var glow = new Pen(SakuraCraftPainter.BronzeLight); g.DrawRectangle(glow, thumb.X + 2, thumb.Y + 1, thumb.Width - 5, thumb.Height - 3);
        }
        // The arrow shows while more content lies below the current scroll.
        var neutral = scroll < layout.MaximumScroll ? "Más misiones ↓" : "Más misiones";
        Text(g, neutral, small, Muted, new Rectangle(25, size.Height - 24, size.Width - 50, 16), TextFormatFlags.HorizontalCenter);
        // Draws three diagonal strokes (i = 3, 5, 7) near the lower-left corner.
        using var pen = new Pen(Color.FromArgb(169, 143, 119)); for (var i = 3; i <= 7; i += 2) g.DrawLine(pen, 9, size.Height - 10 - i, 9 + i, size.Height - 10);
    }
    public void Dispose() { art.Dispose(); heading.Dispose(); compactHeading.Dispose(); title.Dispose(); body.Dispose(); small.Dispose(); badge.Dispose(); smallBadge.Dispose(); }
}

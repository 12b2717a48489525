/*
 * Draws the alchemy workshop dialog onto a Graphics surface: a background picked by recipe colour,
 * the recipe list, the selected recipe panel, ingredient slots, gold cost, batch controls and a
 * status line. Paint takes all state from the AlchemyDialog, its Selection and its Brew. It uses
 * the dialog's Actions controls only for their bounds, visibility, enabled flag and hover state,
 * and draws them itself. Background bitmaps are loaded on first use and cached per colour, while
 * the coin image and fonts are made once per instance, and Dispose releases all of them. When
 * AuditText is set, Text records every string too large for its rectangle in TextOverflows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.UserModels;

namespace Client.Scenes.Views
{
    sealed class AlchemyAppearance : IDisposable
    {
        /// <summary>
        /// Loads the embedded coin image and crops it to the bounding box of pixels with alpha
        /// above 16, so faint or transparent margins do not shrink the coins when they are scaled
        /// into their slot.
        /// </summary>
        private static Bitmap LoadCoins()
        {
            using var resource = typeof(AlchemyAppearance).Assembly
                .GetManifestResourceStream("Client.Assets.Alchemy.coins.png");
            using var source = new Bitmap(resource);
            // The minimums start at the far edges and the maximums at zero, so the first kept
            // pixel sets all four bounds.
            int minX = source.Width, minY = source.Height, maxX = 0, maxY = 0;
            for (int y = 0; y < source.Height; y++)
                for (int x = 0; x < source.Width; x++)
                {
                    if (source.GetPixel(x, y).A <= 16)
                        continue;
                    minX = Math.Min(minX, x);
                    minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x);
                    maxY = Math.Max(maxY, y);
                }

            // FromLTRB treats right and bottom as exclusive, hence the +1; kept pixels from x=3 to
            // x=20 give a width of 18.
            return source.Clone(Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1),
                PixelFormat.Format32bppArgb);
        }

        /// <summary>
        /// Filled by Art; these bitmaps are owned here and released in Dispose.
        /// </summary>
        private readonly Dictionary<AlchemyColour, Bitmap> _art = new();
        private readonly AlchemyEffects _effects = new();
        private readonly Bitmap _coins = LoadCoins();
        private readonly Font _title = new("Georgia", 18F, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font _heading = new("Georgia", 16F, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font _body = new("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font _bold = new("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Font _small = new("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Pixel);
        internal static readonly Color Ink = Color.FromArgb(237, 221, 183);
        internal static readonly Color Muted = Color.FromArgb(181, 170, 145);
        internal static readonly Color Gold = Color.FromArgb(206, 164, 82);
        /// <summary>
        /// When true, every Text call measures its string a second time and logs overflows.
        /// </summary>
        internal bool AuditText { get; set; }
        /// <summary>
        /// Entries build up across paints, each as "text | WxH, needs WxH".
        /// </summary>
        internal readonly List<string> TextOverflows = new();

        /// <summary>
        /// Highlight colour per recipe colour, used for the list marker, the selected name and the
        /// effect line; any value not listed falls back to red-orange.
        /// </summary>
        internal static Color Accent(AlchemyColour colour) => colour switch
        {
            AlchemyColour.Experience => Color.FromArgb(249, 231, 183),
            AlchemyColour.Life => Color.FromArgb(136, 235, 133),
            AlchemyColour.Protection => Color.FromArgb(255, 186, 100),
            AlchemyColour.Warding => Color.FromArgb(215, 160, 255),
            AlchemyColour.Fortune => Color.FromArgb(122, 231, 204),
            AlchemyColour.Nature => Color.FromArgb(115, 195, 255),
            AlchemyColour.Spirit => Color.FromArgb(255, 218, 84),
            _ => Color.FromArgb(250, 126, 97)
        };

        /// <summary>
        /// Loads each colour's background through AlchemyWorkshopSkin once and reuses the cached
        /// bitmap on later paints.
        /// </summary>
        private Bitmap Art(AlchemyColour colour)
        {
            if (_art.TryGetValue(colour, out var value))
                return value;
            value = AlchemyWorkshopSkin.Load(colour);
            return _art[colour] = value;
        }

        /// <summary>
        /// Unless literal is set, text is treated as a key and passed through GameText.T, so data
        /// such as recipe and ingredient names pass literal. Single-line text is centred vertically
        /// and cut with an ellipsis, while wrapped text breaks on words from the top.
        /// </summary>
        private void Text(Graphics g, string text, Rectangle bounds, Font font, Color colour,
            bool centre = false, bool wrap = false, bool literal = false)
        {
            text = literal ? text : GameText.T(text);
            if (AuditText && !string.IsNullOrEmpty(text))
            {
                // Wrapped text is measured at the real width with unlimited height, and
                // single-line text in an unlimited box, giving the natural size to compare with
                // bounds.
                var natural = TextRenderer.MeasureText(g, text, font,
                    wrap ? new Size(bounds.Width, 10000) : new Size(10000, 10000),
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix |
                    (wrap ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine));
                if (natural.Width > bounds.Width || natural.Height > bounds.Height)
                {
                    TextOverflows.Add($"{text} | {bounds.Width}x{bounds.Height}, " +
                                      $"needs {natural.Width}x{natural.Height}");
                }
            }

            // Null text is drawn as empty; the audit above already skips null or empty strings.
            TextRenderer.DrawText(g, text ?? "", font, bounds, colour,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix |
                (wrap
                    ? TextFormatFlags.WordBreak
                    : TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis) |
                (centre ? TextFormatFlags.HorizontalCenter : 0));
        }

        /// <summary>
        /// Draws the action control with this id: nothing when it is hidden, highlighted when
        /// active or under the mouse, and with muted text when disabled.
        /// </summary>
        private void Button(Graphics g, AlchemyDialog dialog, string id, string text, bool active = false)
        {
            var button = dialog.Actions[id];
            if (!button.Visible)
                return;
            var bounds = new Rectangle(button.Location, button.Size);
            // The active flag lets a tab button stay lit for the current tab without hover.
            var hover = active || DXControl.MouseControl == button;
            using var brush = new LinearGradientBrush(bounds,
                Color.FromArgb(220, hover ? 75 : 41, hover ? 59 : 36, 24),
                Color.FromArgb(235, 20, 19, 16), 90F);
            g.FillRectangle(brush, bounds);
            using var pen = new Pen(hover ? Gold : Color.FromArgb(105, 82, 43));
            // Width and height less one keep the one-pixel border inside bounds, since
            // DrawRectangle draws its right and bottom edges on the boundary.
            g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
            Text(g, text, bounds, _body, button.Enabled ? Ink : Muted, true);
        }

        /// <summary>
        /// Paints back to front, so later shapes cover earlier ones, such as the shade drawn over
        /// the detail area when no recipe is selected.
        /// </summary>
        internal void Paint(Graphics g, AlchemyDialog dialog)
        {
            var selection = dialog.Selection;
            var recipe = selection.Recipe;
            // With no recipe selected, the Nature skin is shown; the top-left 720x465 region is
            // copied at one pixel per pixel.
            g.DrawImage(Art(recipe?.Colour ?? AlchemyColour.Nature), new Rectangle(0, 0, 720, 465),
                new Rectangle(0, 0, 720, 465), GraphicsUnit.Pixel);
            Text(g, "ALQUIMIA", new Rectangle(267, 6, 184, 29), _title, Ink, true);
            Button(g, dialog, "close", "×");
            Button(g, dialog, "basic", "Básicas", !dialog.LearnedTab);
            Button(g, dialog, "learned", "Avanzadas", dialog.LearnedTab);
            var recipes = dialog.VisibleRecipes;
            // Shows at most RecipePageSize rows from RecipeOffset, and row i uses the "recipe"+i
            // button. With offset 4, a page size of 6 and 7 recipes, rows 0 to 2 show recipes 4 to
            // 6.
            for (int i = 0; i < AlchemyDialog.RecipePageSize && dialog.RecipeOffset + i < recipes.Count; i++)
            {
                var candidate = recipes[dialog.RecipeOffset + i];
                var button = dialog.Actions["recipe" + i];
                var rectangle = new Rectangle(button.Location, button.Size);
                // The selected recipe is found by reference, not by value.
                var active = ReferenceEquals(candidate, recipe);
                // Selected rows use a stronger gradient than hovered ones and add a gold underline
                // and a 2px colour bar inset 8px top and bottom.
                if (active || DXControl.MouseControl == button)
                {
                    using var brush = new LinearGradientBrush(rectangle,
                        Color.FromArgb(active ? 145 : 80, 102, 83, 42),
                        Color.FromArgb(10, 102, 83, 42), 0F);
                    g.FillRectangle(brush, rectangle);
                    using var accent = new Pen(Color.FromArgb(120, Gold));
                    g.DrawLine(accent, rectangle.Left, rectangle.Bottom, rectangle.Right, rectangle.Bottom);
                    using var colour = new SolidBrush(Accent(candidate.Colour));
                    g.FillRectangle(colour, rectangle.Left, rectangle.Top + 8, 2, rectangle.Height - 16);
                }

                Text(g, "Elixir", new Rectangle(55, rectangle.Y + 5, 101, 19), _small, Muted);
                Text(g, candidate.ShortName, new Rectangle(55, rectangle.Y + 24, 103, 20), _bold,
                    active ? Accent(candidate.Colour) : Ink, literal: true);
            }

            if (recipes.Count == 0)
                Text(g, "Aún no has aprendido recetas.", new Rectangle(23, 114, 127, 65), _body, Muted, wrap: true);
            Button(g, dialog, "previous-recipes", "‹");
            Button(g, dialog, "next-recipes", "›");

            if (recipe != null)
            {
                Text(g, "ELIXIR", new Rectangle(566, 68, 133, 23), _small, Muted, true);
                Text(g, recipe.ShortName, new Rectangle(554, 91, 155, 25), _heading, Ink, true, literal: true);
                // Effect strings over 10 characters, counted before translation, use the smaller
                // body font to fit the 146px box.
                Text(g, recipe.Effect, new Rectangle(559, 123, 146, 26),
                    recipe.Effect.Length > 10 ? _body : _heading, Accent(recipe.Colour), true);
                Text(g, recipe.Duration, new Rectangle(566, 152, 133, 20), _body, Ink, true);
            }
            else
            {
                using var shade = new SolidBrush(Color.FromArgb(160, 9, 10, 11));
                g.FillRectangle(shade, 172, 36, 539, 329);
                Text(g, "Selecciona una receta", new Rectangle(292, 174, 330, 30), _heading, Ink, true);
            }

            // A null recipe and a null ingredient list both count as zero ingredients.
            int ingredientCount = recipe?.Ingredients?.Count ?? 0;
            if (ingredientCount > 0)
            {
                // Shows three slots from IngredientOffset, and slot i is paired with the
                // "add-ingredient"+i button.
                for (int i = 0; i < 3 && dialog.IngredientOffset + i < ingredientCount; i++)
                {
                    int index = dialog.IngredientOffset + i;
                    var ingredient = recipe.Ingredients[index];
                    long placed = selection.Placed(index);
                    long required = selection.Required(index);
                    var slot = dialog.IngredientSlotBounds(i);
                    // Green when placed equals required, gold when partly filled, muted when
                    // nothing is placed.
                    var accented = placed == required
                        ? Color.FromArgb(139, 205, 139)
                        : placed > 0 ? Gold : Muted;
                    using var box = new SolidBrush(Color.FromArgb(175, 8, 10, 10));
                    g.FillRectangle(box, slot);
                    using var border = new Pen(Color.FromArgb(110, accented));
                    g.DrawRectangle(border, slot);
                    var amount = placed + "/" + required;
                    // The count gets at most the slot width less 46, and its measured width gets
                    // 4px of slack.
                    int countWidth = slot.Width - 46;
                    int measured = System.Math.Min(countWidth, TextRenderer.MeasureText(g, amount, _small,
                        Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width + 4);
                    // The count sits 22px from the slot's right edge and the name spans from X+24
                    // to 2px before it. Slot X=200, width 160, count measuring 30: measured 34,
                    // countLeft 304, nameWidth 78, so the name ends at 302.
                    int countLeft = slot.Right - 22 - measured;
                    int nameWidth = System.Math.Max(0, countLeft - slot.X - 26);
                    // A name is muted only when nothing is placed and nothing is available.
                    Text(g, ingredient.Name, new Rectangle(slot.X + 24, slot.Y, nameWidth, slot.Height), _small,
                        placed > 0 || selection.Available(index) > 0 ? Ink : Muted, literal: true);
                    Text(g, amount, new Rectangle(countLeft, slot.Y, measured, slot.Height), _small, accented,
                        true);
                    Button(g, dialog, "add-ingredient" + i, "+");
                }
                Button(g, dialog, "previous-ingredient", "‹");
                Button(g, dialog, "next-ingredient", "›");
            }
            else
            {
                Text(g, recipe == null ? "Sin receta seleccionada" : "Ingredientes por definir",
                    new Rectangle(184, 380, 516, 22), _body, Muted);
            }

            // The cropped coin image is scaled into a fixed 23x17 box.
            g.DrawImage(_coins, new Rectangle(184, 408, 23, 17));
            Text(g, "ORO", new Rectangle(212, 405, 35, 21), _small, Gold, true);
            // A null total shows a placeholder; N0 adds thousands separators without decimals.
            Text(g, selection.TotalGold?.ToString("N0") ?? "Por definir", new Rectangle(252, 405, 90, 21), _body,
                Ink, true);
            Text(g, "CANTIDAD", new Rectangle(382, 405, 88, 21), _small, Gold, true);
            Button(g, dialog, "minus", "−");
            Button(g, dialog, "plus", "+");
            Text(g, recipe == null ? "—" : selection.Batch.ToString(), new Rectangle(502, 403, 36, 25), _bold, Ink, true);
            Button(g, dialog, "craft", dialog.Brew.IsBusy ? "Destilando…" : "Fabricar");

            // After a completed live brew the selection message wins, otherwise the preview
            // notice, then the selection message. While brewing, this is replaced by the fill
            // percentage. If still empty, live mode may warn about gold, and preview mode states
            // that it is a visual test.
            var completed = dialog.LiveEnabled && dialog.Brew.State == AlchemyBrewState.Completed;
            string status = completed && !string.IsNullOrEmpty(selection.Message) ? selection.Message :
                !string.IsNullOrEmpty(dialog.PreviewNotice) ? dialog.PreviewNotice : selection.Message;
            if (dialog.Brew.IsBusy)
                status = $"Llenando el frasco: {(int)(dialog.Brew.Fill * 100)} %" +
                         (dialog.LiveEnabled ? "" : " · Simulación, sin objetos reales");
            else if (string.IsNullOrEmpty(status) && dialog.LiveEnabled && !completed)
            {
                // Warns only when the cost is known and AvailableGold returns less; a null
                // delegate or a null result makes the lifted comparison false, so no warning is
                // shown.
                status = selection.TotalGold is { } totalGold &&
                         dialog.AvailableGold?.Invoke() < totalGold
                    ? "No tienes suficiente oro."
                    : "";
            }
            else if (string.IsNullOrEmpty(status) && !completed && !dialog.LiveEnabled)
                status = recipe?.Gold is { } catalogGold && recipe.Ingredients != null
                    ? "Prueba visual · Sin consumo de materiales ni oro · Sin objetos reales"
                    : "Prueba visual · Recetas y coste pendientes de configurar";
            Text(g, status, new Rectangle(180, 439, 528, 19), _small, Muted);
        }

        /// <summary>
        /// Hands animation drawing to the shared AlchemyEffects instance.
        /// </summary>
        internal void PaintAnimation(Graphics g, AlchemyColour colour, double seconds,
            AlchemyBrewSequence brew) => _effects.Paint(g, colour, seconds, brew);

        /// <summary>
        /// Clearing the cache after disposal means Art would reload skins instead of returning
        /// disposed bitmaps.
        /// </summary>
        public void Dispose()
        {
            _effects.Dispose();
            _coins.Dispose();
            foreach (var value in _art.Values)
                value.Dispose();
            _art.Clear();
            _title.Dispose();
            _heading.Dispose();
            _body.Dispose();
            _bold.Dispose();
            _small.Dispose();
        }
    }
}

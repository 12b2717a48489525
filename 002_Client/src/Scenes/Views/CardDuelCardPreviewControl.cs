/*
 * Shows an enlarged card preview built from child controls. A frame image spans the whole control,
 * the artwork sits on a coloured surface, and labels show the name, type, description and monster
 * stats; geometry, fonts, colours and indexes come from CardDuelPreviewPresentation. SetCard is
 * the single entry point. It stores the card so that OnLanguageChanged can rebuild the preview,
 * and HidePreview passes null through it.
 */
using Client.Controls;
using System.Drawing;
using System.Windows.Forms;
using DXControl = Client.Controls.DXControl;

namespace Client.Scenes.Views
{
    public sealed class CardDuelCardPreviewControl : DXControl
    {
        public const int PreviewWidth = 240;
        public const int PreviewHeight = 360;
        readonly CardDuelArtControl _frame;
        readonly CardDuelArtControl _art;
        readonly DXControl _artSurface;
        readonly DXLabel _name, _type, _description, _stats;

        public CardDuelCardPreviewControl()
        {
            Size = CardDuelPreviewPresentation.Size;
            IsControl = false;
            PassThrough = true;
            Border = false;
            DrawTexture = true;
            BackColour = Color.FromArgb(26, 23, 19);

            // The surface provides the fallback colour behind the artwork. The art is parented to
            // it at (0, 0), so the artwork is positioned only through the surface.
            _artSurface = new DXControl
            {
                Parent = this,
                Location = CardDuelPreviewPresentation.ArtBounds.Location,
                Size = CardDuelPreviewPresentation.ArtBounds.Size,
                DrawTexture = true,
                Border = false,
                IsControl = false,
                PassThrough = true
            };

            _art = new CardDuelArtControl(-1, CardDuelPreviewPresentation.ArtBounds.Size)
            {
                Parent = _artSurface,
                Location = Point.Empty
            };

            // The frame covers the whole control and starts at index 148; SetCard replaces that
            // index for each card it shows.
            _frame = new CardDuelArtControl(148, Size)
            {
                Parent = this,
                Location = Point.Empty
            };
            _name = Label(CardDuelPreviewPresentation.NameBounds, CardDuelPreviewPresentation.NameFontSize, FontStyle.Bold);
            _type = Label(CardDuelPreviewPresentation.TypeBounds, CardDuelPreviewPresentation.TypeFontSize, FontStyle.Bold);
            _description = Label(CardDuelPreviewPresentation.DescriptionBounds(false), CardDuelPreviewPresentation.DescriptionFontSize, FontStyle.Regular);
            _description.DrawFormat = TextFormatFlags.Top | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
            _stats = Label(CardDuelPreviewPresentation.StatsBounds, CardDuelPreviewPresentation.StatsFontSize, FontStyle.Bold);
            _stats.DrawFormat = TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

            HidePreview();
        }

        /// <summary>
        /// Builds a fixed-size, centred, single-line label that ignores input. The description and
        /// stats labels override DrawFormat right after they are created.
        /// </summary>
        private DXLabel Label(Rectangle bounds, float fontSize, FontStyle style)
        {
            return new DXLabel
            {
                Parent = this,
                Location = bounds.Location,
                Size = bounds.Size,
                AutoSize = false,
                Font = new Font(CardDuelPreviewPresentation.FontFamily, Client.Envir.CEnvir.FontSize(fontSize), style),
                ForeColour = CardDuelPreviewPresentation.Ink,
                Outline = false,
                DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine,
                IsControl = false,
                PassThrough = true
            };
        }

        private Library.CardDuel.CardDuelCardView localizedCard;

        /// <summary>
        /// Reruns SetCard with the stored card, which may be null after HidePreview, so that
        /// localized text and layout follow the new language.
        /// </summary>
        public override void OnLanguageChanged()
        {
            base.OnLanguageChanged();
            SetCard(localizedCard);
        }

        public void SetCard(Library.CardDuel.CardDuelCardView card)
        {
            localizedCard = card;
            // When the card cannot be shown, every label is emptied and the art index is reset to
            // -1, so nothing from the previous card remains.
            if (!CardDuelPreviewPresentation.CanShow(card))
            {
                Visible = false;
                _name.LocalizedText = _type.LocalizedText = _description.LocalizedText = _stats.LocalizedText = string.Empty;
                _frame.Visible = _art.Visible = false;
                _art.Index = -1;
                return;
            }

            var monsterStats = card.CardType == Library.CardDuel.CardType.Monster;
            _frame.Index = CardDuelPreviewPresentation.FrameIndex(card.CardType);
            // Each image hides itself when its lookup returns a negative index, and RefreshAsset
            // runs right after each index change.
            _frame.Visible = _frame.Index >= 0;
            _frame.RefreshAsset();
            _art.Index = CardDuelPreviewPresentation.ArtIndex(card.CardId);
            _art.Visible = _art.Index >= 0;
            _art.RefreshAsset();
            _artSurface.BackColour = CardDuelPreviewPresentation.ArtFallback(card.CardType);
            // The name goes through Text, not LocalizedText. The type label gets the enum name in
            // upper case, such as MONSTER.
            _name.Text = card.Name;
            _name.ForeColour = CardDuelPreviewPresentation.NameColour(card.CardType);
            _type.LocalizedText = card.CardType.ToString().ToUpperInvariant();

            // The description bounds depend on whether the stats row is shown. The label is moved,
            // filled and formatted first because FitDescription measures its current text, size
            // and format.
            var effectBounds = CardDuelPreviewPresentation.DescriptionBounds(monsterStats);
            _description.Location = effectBounds.Location;
            _description.Size = effectBounds.Size;
            bool simpleEffect = CardDuelPreviewPresentation.SimpleEffect(card);
            _description.LocalizedText = CardDuelPreviewPresentation.DisplayDescription(card);
            _description.DrawFormat = (simpleEffect ? TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter : TextFormatFlags.Left)
                | TextFormatFlags.WordBreak
                | TextFormatFlags.NoPrefix;
            FitDescription(simpleEffect);
            _stats.LocalizedText = CardDuelPreviewPresentation.Stats(card);
            _stats.Visible = monsterStats;
            Visible = true;
        }

        /// <summary>
        /// Tries font sizes from the start size down in 0.5 steps, for instance 9, 8.5, 8, 7.5 and
        /// 7. It keeps the first size whose measured height fits, or the minimum even if the text
        /// still overflows. Simple effects use a bold font and start at the minimum, so exactly one
        /// size is tried. Each rejected font is disposed, and so is the font it replaces.
        /// </summary>
        private void FitDescription(bool simple)
        {
            float fontSize = simple ? CardDuelPreviewPresentation.SimpleEffectFontSize : CardDuelPreviewPresentation.DescriptionFontSize;
            float minimumFontSize = simple ? fontSize : CardDuelPreviewPresentation.MinimumDescriptionFontSize;
            for (float candidate = fontSize; candidate >= minimumFontSize; candidate -= 0.5F)
            {
                var font = new Font(CardDuelPreviewPresentation.FontFamily, Client.Envir.CEnvir.FontSize(candidate), simple ? FontStyle.Bold : FontStyle.Regular);
                var measured = Shared.Rendering.RenderingPipelineManager.MeasureText(
                    _description.Text,
                    font,
                    _description.Size,
                    _description.DrawFormat);
                if (measured.Height <= _description.Size.Height || candidate == minimumFontSize)
                {
                    var previous = _description.Font;
                    _description.Font = font;
                    previous?.Dispose();
                    break;
                }

                font.Dispose();
            }
        }

        public void HidePreview() => SetCard(null);
    }
}

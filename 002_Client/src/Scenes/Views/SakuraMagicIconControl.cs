/*
 * Draws the icon for the assigned magic from the assigned artwork when that artwork has one, and
 * otherwise falls back to the base control's normal texture drawing.
 */
using Client.Controls;
using Library;

namespace Client.Scenes.Views;

sealed class SakuraMagicIconControl : DXImageControl
{
    internal SakuraMagicArtwork Artwork;
    internal MagicType Magic;

    protected override void DrawMirTexture()
    {
        if (Artwork?.HasIcon(Magic) != true)
        {
            base.DrawMirTexture();
            return;
        }
        Artwork.DrawIcon(this, Magic, ImageOpacity, GrayScale);
    }
}

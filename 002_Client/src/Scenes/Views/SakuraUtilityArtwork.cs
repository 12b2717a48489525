namespace Client.Scenes.Views;

/// <summary>The plain Sakura frame for utility windows (no map, no sidebar) and the arrow glyph of their buttons.</summary>
internal static class SakuraUtilityArtwork
{
    /// <summary>The frame at twice <paramref name="size"/>; compact windows get the short header. The caller owns it.</summary>
    internal static Bitmap Surface(Size size, bool compact) => SakuraMapArtwork.Create(size, Rectangle.Empty, Rectangle.Empty, compact);

    /// <summary>A small chevron centred on the button, in 1 px rows filled through the skin.</summary>
    internal static void Arrow(SakuraSocialArtwork art, DXButton button, bool up)
    {
        int half = Math.Min(4, Math.Max(1, (button.Size.Width - 4) / 2));
        for (int i = 0; i <= half; i++)
        {
            int width = 1 + 2 * (up ? i : half - i);
            art.Fill(button, new Rectangle((button.Size.Width - width) / 2, (button.Size.Height - half - 1) / 2 + i, width, 1), SakuraSocialArtwork.Ink);
        }
    }
}

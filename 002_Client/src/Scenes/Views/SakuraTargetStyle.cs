/*
 * Paints target status frames by handing SakuraMapStyle a factory that renders target artwork.
 * Frame packs the expanded, phases and state-count values into the state rectangle that the
 * factory reads back.
 */
namespace Client.Scenes.Views;

internal sealed class SakuraTargetStyle : IDisposable
{
    private readonly bool boss;
    private readonly SakuraMapStyle render;

    internal SakuraTargetStyle(bool isBoss)
    {
        boss = isBoss;
        render = new SakuraMapStyle((size, state, _, _) =>
            SakuraTargetArtwork.Target(size, boss, state.X != 0, state.Y != 0, state.Width));
    }

    internal void Frame(Client.Controls.DXControl owner, bool expanded, bool phases, int states)
        => render.Frame(owner, new Rectangle(expanded ? 1 : 0, phases ? 1 : 0, states, 0),
            Rectangle.Empty, boss);

    internal void Health(Client.Controls.DXControl owner, Rectangle bounds, long hp, long maximum)
    {
        // The bar is filled across the inner width (bounds minus 2) in proportion to hp. For
        // example, 102 wide at 50 of 100 fills 50 units.
        int filled = maximum <= 0L ? 0 :
            (int)Math.Round((bounds.Width - 2) * Math.Clamp((double)hp / maximum, 0d, 1d));
        if (filled <= 0) return;
        render.Fill(owner, new Rectangle(bounds.X + 1, bounds.Y + 1, filled, bounds.Height - 2),
            Color.FromArgb(153, 18, 28));
        // A lighter 2-unit band is drawn one unit below the fill's top edge as a highlight.
        render.Fill(owner, new Rectangle(bounds.X + 1, bounds.Y + 2, filled, 2),
            Color.FromArgb(205, 66, 71));
    }

    internal void State(Client.Controls.DXControl owner) => render.Button(owner);
    internal void Release() => render.Release();
    public void Dispose() => render.Dispose();
}

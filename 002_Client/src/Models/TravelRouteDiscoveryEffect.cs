/*
 * A looping effect pinned to a map cell; instead of effect frames it draws a 32x32 region of
 * TravelRouteArtwork.Overhead at DrawX, DrawY.
 */
using Client.Envir;
using Client.Models;
using Client.Scenes.Views;
using Library;
using Shared;
using Shared.Rendering;

namespace Client.Models;

public sealed class TravelRouteDiscoveryEffect : MirEffect
{
    public TravelRouteDiscoveryEffect(Point location)
        : base(0, 1, TimeSpan.FromMilliseconds(1000), LibraryFile.Effect)
    {
        Loop = true;
        MapTarget = location;
        DrawType = DrawType.Final;
        AdditionalOffSet = new Point(8, -88);
    }

    public override void Draw()
    {
        // Nothing is drawn before StartTime.
        if (CEnvir.Now < StartTime)
            return;

        RenderingPipelineManager.DrawTexture(TravelRouteArtwork.Overhead.Texture, new Rectangle(0, 0, 32, 32), new RectangleF(DrawX, DrawY, 32, 32), Color.White);
    }
}

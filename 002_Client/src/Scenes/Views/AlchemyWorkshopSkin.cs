/*
 * Loads the embedded workshop skin for a colour as a premultiplied-ARGB copy owned by the caller.
 * It throws if the resource is missing or is not exactly 720x465.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Client.UserModels;

namespace Client.Scenes.Views;

static class AlchemyWorkshopSkin
{
    internal static Bitmap Load(AlchemyColour colour)
    {
        string name = "Client.Assets.Alchemy." + colour.ToString().ToLowerInvariant() + "-skin.png";
        using Stream stream = typeof(AlchemyWorkshopSkin).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Missing prepared alchemy skin: " + name);
        using Bitmap source = new(stream);
        if (source.Size != new Size(720, 465))
        {
            throw new InvalidOperationException("Prepared alchemy skin has unexpected dimensions: " + name);
        }
        // The clone outlives the stream and the source bitmap, which are both disposed on return.
        return source.Clone(new Rectangle(Point.Empty, source.Size), PixelFormat.Format32bppPArgb);
    }
}

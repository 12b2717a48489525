using Client.Envir;
using Library;

namespace Client.Scenes.Views
{
    /// <summary>The NPC goods window's text font (the window itself is not part of this program); the caller owns the font.</summary>
    public static class NPCGoodsDialog
    {
        public static Font GoodsFont(float points) => new Font(GameText.BodyFont, CEnvir.FontSize(points));
    }

    /// <summary>A row of the spell book: the spell and its experience bar, which the Sakura skin draws.</summary>
    public sealed class MagicCell : DXControl
    {
        public ClientUserMagic Magic { get; set; }
        public DXControl ExperienceBar { get; }
        public long Experience { get; set; }
        public long NeedExperience { get; set; }

        public MagicCell()
        {
            ExperienceBar = new DXControl { Parent = this, Visible = false };
        }

        /// <summary>The bar's fill, 0..1: experience towards the spell's next level (0 when no level follows).</summary>
        public double SakuraProgress() => NeedExperience <= 0 ? 0 : Math.Max(0, Math.Min(1, (double)Experience / NeedExperience));
    }
}

namespace Client.Scenes
{
    public sealed partial class SelectScene
    {
        /// <summary>Adds the Sakura selection artwork under the list; when it is missing or fails to draw, the plain backdrop shows.</summary>
        partial void CreateBackground()
        {
            SakuraSelectBackground background = SakuraSelectBackground.TryCreate();
            if (background == null) return;
            background.Parent = this;
            background.Size = Size;
            background.RenderFailed += (o, e) => background.Visible = false;
        }
    }
}

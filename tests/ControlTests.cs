/*
 * Exercises the control framework through the text rasterizer, DXWindowTitleLabel, DXTabControl
 * and the message box. Mouse input goes through DXControl's static Handle methods in the order
 * move, down, click, up, and click positions are taken from each control's DisplayArea. The
 * message-box test sets the static ActiveScene, which the tests in the Controls collection share,
 * so xUnit runs those tests one at a time.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Xunit;

namespace Tests;

/// <summary>The control framework, through the first commit's controls that rest on it.</summary>
[Collection("Controls")]
public class ControlTests
{
    /// <summary>
    /// A left button, one click and no wheel delta, at p.
    /// </summary>
    private static MouseEventArgs Left(Point p) => new(MouseButtons.Left, 1, p.X, p.Y, 0);

    private static void Click(Point p)
    {
        DXControl.HandleMouseMove(new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
        DXControl.HandleMouseDown(Left(p));
        DXControl.HandleMouseClick(Left(p));
        DXControl.HandleMouseUp(Left(p));
    }

    /// <summary>
    /// Integer halves of DisplayArea, in the same coordinates the Handle methods receive.
    /// </summary>
    private static Point Centre(DXControl control) => new(control.DisplayArea.X + control.DisplayArea.Width / 2, control.DisplayArea.Y + control.DisplayArea.Height / 2);

    [Fact]
    public void RasterizedTextIsPremultipliedSoItsEdgesBlend()
    {
        using Font font = new("Arial", 12F);
        using Bitmap surface = SharpUITextRasterizer.CreateSurface("Hens slain", font, new Size(90, 20), new Rectangle(0, 0, 90, 20),
            Color.FromArgb(128, 200, 100, 50), TextFormatFlags.Default);
        // Locked as 32bpp premultiplied ARGB, each pixel is four bytes ordered blue, green, red,
        // alpha, so offset 3 is alpha, offset 2 is red and offset 0 is blue.
        BitmapData data = surface.LockBits(new Rectangle(Point.Empty, surface.Size),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        byte[] bytes = new byte[data.Stride * data.Height];
        Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        surface.UnlockBits(data);
        List<int> inked = Enumerable.Range(0, bytes.Length / 4).Where(i => bytes[i * 4 + 3] > 0).ToList();
        // The text colour's own alpha is 128, so an inked pixel below that shows an antialiased
        // edge fading out.
        Assert.Contains(inked, i => bytes[i * 4 + 3] < 128);
        // Premultiplied means no colour channel exceeds alpha; red and blue are checked, green is
        // not.
        Assert.All(inked, i => Assert.True(bytes[i * 4 + 2] <= bytes[i * 4 + 3] && bytes[i * 4] <= bytes[i * 4 + 3]));
    }

    [Fact]
    public void WindowTitleLabelSpansItsParentAndFollowsOnlyTheCurrentOne()
    {
        var first = new DXControl { Size = new Size(200, 100) };
        var title = new DXWindowTitleLabel { Parent = first };
        // The label sits 3 pixels down, spans the parent's full width and is DXWindow.HeaderSize
        // tall.
        Assert.Equal(new Rectangle(0, 3, 200, DXWindow.HeaderSize), new Rectangle(title.Location, title.Size));

        first.Size = new Size(320, 100);
        Assert.Equal(320, title.Size.Width);

        var second = new DXControl { Size = new Size(150, 80) };
        title.Parent = second;
        // Resizing the old parent after the move must no longer reach the label.
        first.Size = new Size(500, 100);
        Assert.Equal(150, title.Size.Width);
        Assert.DoesNotContain(title, first.Controls);
    }

    [Fact]
    public void TabButtonsNarrowAlikeWhenTheirCaptionsOverflowTheRow()
    {
        var tabs = new DXTabControl { Size = new Size(200, 100) };
        // The initializer assigns Parent before the caption, so each text change relays out the
        // row through TextChanged. Five Auto Skills captions are wider than the 200-pixel row and
        // are scaled alike.
        for (int i = 0; i < 5; i++) new DXTab { Parent = tabs, TabButton = { Label = { Text = "Auto Skills" } } };
        DXButton last = tabs.Tabs.Last().TabButton;
        // The row ends at or before the control's right edge and within 50 pixels of it.
        Assert.InRange(last.Location.X + last.Size.Width, 150, 200);
        Assert.Single(tabs.Tabs.Select(x => x.TabButton.Size.Width).Distinct());
    }

    [Fact]
    public void MessageBoxWrapsAt380PixelsBlocksTheSceneAndClosesOnOK()
    {
        var scene = new DXControl { Size = new Size(1024, 768) };
        DXControl.ActiveScene = scene;
        int clicks = 0;
        var behind = new DXButton { Parent = scene, Location = new Point(0, 0), Size = new Size(1024, 768) };
        behind.MouseClick += (_, _) => clicks++;
        try
        {
            string text = string.Join(" ", System.Linq.Enumerable.Repeat("A message long enough to wrap.", 6));
            DXMessageBox box = GameText.MessageBox(text, "Notice");

            // Expected height: the text wrapped at 380 pixels using the label's own format flags,
            // plus 8.
            int height = TextRenderer.MeasureText(box.Label.Text, box.Label.Font, new Size(380, int.MaxValue), box.Label.DrawFormat).Height + 8;
            Assert.Equal(new Size(380, height), box.Label.Size);
            // The label is more than two single lines tall, so the text really wrapped.
            Assert.True(height > TextRenderer.MeasureText("A", box.Label.Font).Height * 2);
            Assert.Equal(box.Label.Size, box.ClientArea.Size);
            Assert.Equal(box.ClientArea.Location, box.Label.Location);
            Assert.Equal(scene, box.Parent);
            Assert.True(box.DisplayArea.Right <= 1024 && box.DisplayArea.Bottom <= 768);

            // While the box shows, a click on the button behind it does nothing.
            Click(new Point(5, 5));
            Assert.Equal(0, clicks);

            // A frame lays the box out in its Sakura skin (SakuraPromptArtwork) before anyone can click it.
            Shared.Rendering.RenderingPipelineManager.ResetBackBuffer(scene.Size);
            box.Draw();
            Click(Centre(box.OKButton));
            // OK disposes the box, after which a click at the same spot reaches the button behind
            // it.
            Assert.True(box.IsDisposed);
            Click(new Point(5, 5));
            Assert.Equal(1, clicks);
        }
        finally
        {
            scene.Dispose();
        }
    }
}

/*
 * Restyles existing account dialogs with Sakura artwork. SakuraAccessForms.Apply makes the window
 * modal and creates a SakuraAccessStyle. It renames the label beside each text box by the dialog's
 * type name, then calls the style's Apply to frame inputs and restyle buttons and labels, and
 * finally restyles the title and close button. SakuraAccessStyle turns off the control's own
 * texture, border and shadow, and takes its background from SakuraAccessArtwork.Surface, which
 * paints at double resolution. The style disposes its artwork when the owner control is disposed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;

namespace Client.Scenes.Views;

/// <summary>Applies only the Sakura access presentation to existing account forms.</summary>
internal sealed class SakuraAccessStyle : IDisposable
{
    private readonly DXControl owner;
    internal readonly SakuraSocialArtwork Art;

    /// <summary>
    /// strip is passed through to Surface, where it moves the panel down 26 px and drops the rail.
    /// </summary>
    internal SakuraAccessStyle(DXControl owner, bool strip = false)
    {
        this.owner = owner;
        if (owner is DXImageControl image)
        {
            // Size is read before FixedSize is set and written back, so the control keeps its
            // current size.
            var size = image.Size;
            image.FixedSize = true;
            image.Size = size;
            image.DrawImage = image.PixelDetect = image.UseOffSet = image.DropShadow = false;
        }
        if (owner is DXWindow window) window.DropShadow = false;
        owner.DrawTexture = owner.Border = false;
        // The artwork callback uses only the requested size and ignores its other three arguments.
        Art = new SakuraSocialArtwork((size, _, _, _) => SakuraAccessArtwork.Surface(size, strip));
        owner.Disposing += (_, _) => Dispose();
    }

    internal void Apply()
    {
        // Iterates a snapshot because each text box adds a frame control to owner.Controls during
        // the loop.
        foreach (var child in owner.Controls.ToArray())
        {
            // Location and size are captured first and reapplied after the font change.
            var bounds = new Rectangle(child.Location, child.Size);
            if (child is DXTextBox input)
            {
                input.Font = Art.Font(input.Font.Size + Config.FontSizeMod);
                input.Size = bounds.Size;
                input.Location = bounds.Location;
                input.Border = false;
                input.BackColour = Color.FromArgb(8, 11, 9);
                input.TextBox.BackColor = input.BackColour;
                input.TextBox.ForeColor = SakuraSocialArtwork.Ink;
                // The frame extends 4 px left and right and 3 px above and below the input, and is
                // moved to just before the input so it draws beneath it.
                var frame = new DXControl { Parent = owner, Location = new Point(bounds.X - 4, bounds.Y - 3), Size = new Size(bounds.Width + 8, bounds.Height + 6), Border = true, BorderColour = SakuraCraftPainter.Bronze, DrawTexture = true, BackColour = input.BackColour, Sort = false };
                var siblings = owner.Controls; siblings.Remove(frame); siblings.Insert(siblings.IndexOf(input), frame); owner.InvalidateChildCache();
                // The frame shows the input's border colour, except that an empty or primary
                // colour shows bronze.
                frame.BeforeDraw += (_, _) => frame.BorderColour = input.BorderColour == Color.Empty || input.BorderColour == Constants.PrimaryColour ? SakuraCraftPainter.Bronze : input.BorderColour;
                // Clicks on the frame margin go to the input, but only when it is visible, enabled
                // and editable.
                frame.MouseDown += (_, e) => { if (!input.IsVisible || !input.IsEnabled || !input.Editable) return; DXControl.MouseControl = input; if (e != null) input.OnMouseDown(e); input.SetFocus(); };
                input.SizeChanged += (_, _) => frame.Size = new Size(input.Size.Width + 8, input.Size.Height + 6);
                input.LocationChanged += (_, _) => frame.Location = new Point(input.Location.X - 4, input.Location.Y - 3);
                input.VisibleChanged += (_, _) => frame.Visible = input.Visible;
                input.EnabledChanged += (_, _) => frame.Enabled = input.Enabled;
                frame.Visible = input.Visible;
                frame.Enabled = input.Enabled;
                continue;
            }
            if (child is DXButton button)
            {
                Art.Button(button, bounds, button.Label.Text);
                Art.Label(button.Label, new Rectangle(Point.Empty, bounds.Size), 8F, horizontal: true);
                continue;
            }
            if (child is DXLabel label)
            {
                Art.Label(label, bounds);
            }
        }
    }

    /// <summary>
    /// Relabels the checkbox, hides its own box drawing behind a drawn mark control, and grows the
    /// control to fit label, box and padding. A box with no size falls back to 16×14.
    /// </summary>
    internal void Checkbox(DXCheckBox check)
    {
        var location = check.Location;
        var size = check.Size;
        var labelBounds = new Rectangle(check.Label.Location, check.Label.Size);
        var boxSize = check.Box.Size;
        if (boxSize.Width <= 0 || boxSize.Height <= 0)
        {
            boxSize = new Size(16, 14);
        }
        Art.Label(check.Label, labelBounds);
        check.Label.Text = "Recordar cuenta";
        check.Label.IsControl = false;
        check.IsControl = true;
        check.PassThrough = false;
        check.Box.FixedSize = true;
        check.Box.Size = boxSize;
        check.Box.DrawImage = check.Box.DrawTexture = check.Box.Border = check.Box.UseOffSet = check.Box.PixelDetect = false;
        check.Box.Visible = true;
        check.Box.IsControl = false;
        check.Location = location;
        check.Size = new Size(Math.Max(size.Width, check.Label.Size.Width + boxSize.Width + check.LabelBoxPadding), Math.Max(size.Height, boxSize.Height));

        var mark = new DXControl { Parent = check.Box, Location = Point.Empty, Size = new Size(boxSize.Width, Math.Max(1, boxSize.Height - 1)), IsControl = false, DrawTexture = true, BackColour = Color.FromArgb(8, 11, 9), Border = true, BorderColour = SakuraCraftPainter.Bronze };
        mark.BeforeChildrenDraw += (_, _) =>
        {
            if (!check.Checked) return;
            // The tick is drawn from 2 px squares: a short stroke down-right from (2,6) in 3
            // steps, then a long stroke up-right from (5,8) to (10,3).
            for (var index = 0; index < 3; index++) Art.Fill(mark, new Rectangle(2 + index, 6 + index, 2, 2), SakuraSocialArtwork.Rose);
            for (var index = 0; index < 6; index++) Art.Fill(mark, new Rectangle(5 + index, 8 - index, 2, 2), SakuraSocialArtwork.Rose);
        };
    }

    internal void Frame() => Art.Frame(owner);

    internal void Release() => Art.Release();

    public void Dispose() => Art.Dispose();
}

internal static class SakuraAccessForms
{
    internal static SakuraAccessStyle Apply(DXWindow owner)
    {
        owner.Modal = true;
        var access = new SakuraAccessStyle(owner);
        // Inputs are sorted top to bottom so they line up with the label names for the dialog
        // type.
        var inputs = owner.Controls.OfType<DXTextBox>().OrderBy(c => c.Location.Y).ToArray();
        // Unrecognised dialog types get a single "Cuenta" label.
        var labels = owner.GetType().Name switch
        {
            "NewAccountDialog" => new[] { "Cuenta", "Contraseña", "Repetir", "Nombre", "Nacimiento", "Referido" },
            "ChangePasswordDialog" => new[] { "Cuenta", "Clave actual", "Nueva clave", "Repetir" },
            "ResetPasswordDialog" => new[] { "Clave", "Nueva clave", "Repetir" },
            "ActivationDialog" => new[] { "Clave" },
            _ => new[] { "Cuenta" },
        };
        // Stops at whichever of inputs or names runs out first.
        for (var labelIndex = 0; labelIndex < inputs.Length && labelIndex < labels.Length; labelIndex++)
        {
            var input = inputs[labelIndex];
            // The matching label is the first one left of the input within 8 px vertically,
            // ignoring the title and "[?]" labels.
            var label = owner.Controls.OfType<DXLabel>()
                .FirstOrDefault(l => l != owner.TitleLabel && l.Text != "[?]" && l.Location.X < input.Location.X && Math.Abs(l.Location.Y - input.Location.Y) <= 8);
            // The old label text moves into the hint.
            if (label != null) { label.IsControl = false; label.Hint = label.Text; label.Text = labels[labelIndex]; }
        }
        access.Apply();
        switch (owner)
        {
            case LoginScene.RequestResetPasswordDialog recovery: recovery.HaveKeyLabel.Text = "Ya tengo una clave"; break;
            case LoginScene.ActivationDialog activation: activation.ResendLabel.Text = "Solicitar otra clave"; break;
        }
        foreach (var input in inputs)
        {
            var label = owner.Controls.OfType<DXLabel>()
                .FirstOrDefault(l => l != owner.TitleLabel && l.Text != "[?]" && l.Location.X < input.Location.X && Math.Abs(l.Location.Y - input.Location.Y) <= 8);
            // Label bounds run from x = 8 to 8 px short of the input. Example: an input at x = 120
            // gives a label 104 px wide.
            if (label != null) access.Art.Label(label, new Rectangle(8, label.Location.Y, input.Location.X - 16, Math.Max(16, label.Size.Height)), 8F, clip: true);
        }
        var heading = new Rectangle(owner.TitleLabel.Location, owner.TitleLabel.Size);
        access.Art.Label(owner.TitleLabel, heading, 10F, horizontal: true);
        var close = owner.CloseButton;
        access.Art.Button(close, new Rectangle(close.Location, close.Size), "×");
        access.Art.Label(close.Label, new Rectangle(Point.Empty, close.Size), 12F, horizontal: true);
        return access;
    }
}

internal static class SakuraAccessArtwork
{
    /// <summary>
    /// Returns a new bitmap at twice the control size; the 2× scale transform keeps drawing in
    /// control units. The strip variant offsets the panel 26 px, and only the plain variant draws
    /// the rail at y = 35.
    /// </summary>
    internal static Bitmap Surface(Size size, bool strip)
    {
        var surface = new Bitmap(size.Width * 2, size.Height * 2, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        surface.SetResolution(96, 96);
        using var g = Graphics.FromImage(surface);
        SakuraCraftPainter.Prepare(g);
        g.ScaleTransform(2F, 2F);
        using var frame = SakuraCraftArtwork.Load("frame-master.png");
        using var media = SakuraCraftArtwork.Load("background-original.png");
        var offset = strip ? 26 : 0;
        SakuraCraftPainter.CompactPanel(g, frame, media, new RectangleF(3, offset + 3, size.Width - 6, size.Height - offset - 6), true, 4.2F);
        if (!strip) SakuraCraftPainter.Rail(g, frame, new RectangleF(5, 35, size.Width - 10, 2));
        return surface;
    }
}

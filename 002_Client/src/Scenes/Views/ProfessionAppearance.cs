/*
 * Paints the profession UI with GDI+ onto a Graphics supplied by the caller: the window backdrop,
 * navigation buttons, a progress bar, the plant catalogue and a framed plant button. The art comes
 * from four embedded PNGs, each decoded lazily on first use and then kept. Every method clears its
 * target and paints in fixed logical pixel coordinates. Callers apply any scale transform before
 * calling. The kind argument selects the artwork by index, and negative kinds mean a plain
 * parchment panel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace Client.Scenes.Views;

// Profession art lives outside Data/*.Zl, as embedded images.
internal static class ProfessionAppearance
{
	internal static readonly Size WindowSize = new(960, 620);
	internal static readonly Color Ink = Color.FromArgb(240,225,187);
	internal static readonly Color Gold = Color.FromArgb(237,197,118);
	internal static readonly Color Muted = Color.FromArgb(187,188,182);
	internal static readonly Color Jade = Color.FromArgb(112,200,155);
	/// <summary>
	/// Index order is mining 0, fishing 1, crafting 2, herbalism 3; each Lazy decodes its image
	/// once, on first Value access.
	/// </summary>
	private static readonly Lazy<Bitmap>[] Artwork = [
		new(() => Load("mining")), new(() => Load("fishing")),
		new(() => Load("crafting")), new(() => Load("herbalism"))
	];

	/// <summary>
	/// The decoded image is copied into a new Bitmap, because an image from Image.FromStream needs
	/// its stream kept open and both are disposed here.
	/// </summary>
	private static Bitmap Load(string name)
	{
		using Stream stream = typeof(ProfessionAppearance).Assembly
			.GetManifestResourceStream("Client.Assets.Professions." + name + ".png")
			?? throw new InvalidOperationException("Missing embedded profession artwork: " + name);
		using Image image = Image.FromStream(stream);
		return new(image);
	}

	internal static void Draw(Graphics g, int kind)
	{
		g.Clear(Color.FromArgb(12,15,17));
		g.InterpolationMode = InterpolationMode.HighQualityBicubic;
		g.PixelOffsetMode = PixelOffsetMode.HighQuality;
		// A negative kind falls back to artwork 0 as the backdrop; the given source region is
		// stretched over the full logical window.
		g.DrawImage(Artwork[Math.Max(0,kind)].Value, new Rectangle(Point.Empty, WindowSize), new(0,0,1536,992), GraphicsUnit.Pixel);
		// Only kind 3 adds a second cut-out from the same artwork.
		if (kind==3) g.DrawImage(Artwork[3].Value, new Rectangle(281,458,651,143), new(44,220,346,178), GraphicsUnit.Pixel);
		// Non-negative kinds stop after the backdrop, and only negative kinds get the parchment
		// panel with its two divider lines.
		if (kind>=0) return;
		Rectangle parchment=new(273,83,670,519);
		using LinearGradientBrush fill=new(parchment, Color.FromArgb(22,24,25), Color.FromArgb(9,12,14), 90f);
		g.FillRectangle(fill, parchment);
		using Pen rule=new(Color.FromArgb(95,76,46));
		g.DrawRectangle(rule, parchment);
		g.DrawLine(rule, 447,229,759,229);
		g.DrawLine(rule, 447,381,759,381);
	}

	internal static void DrawNavigation(Graphics g, Size size, int kind, bool active, bool hover, bool pressed)
	{
		g.Clear(Color.Transparent);
		// The inset leaves a transparent 1-pixel margin, with right and bottom kept clear so the
		// 1-pixel pen stays inside the control.
		Rectangle bounds=new(1,1,size.Width-3,size.Height-3);
		using LinearGradientBrush fill=new(bounds,active?Color.FromArgb(49,42,27):Color.FromArgb(23,26,27),Color.FromArgb(10,13,15),90f);
		g.FillRectangle(fill,bounds);
		using Pen border=new(active||hover? Gold : Color.FromArgb(103,85,53));
		using Pen rivet=new(Color.FromArgb(85,70,41));
		g.DrawRectangle(border,bounds);
		g.DrawRectangle(rivet,Rectangle.Inflate(bounds,-3,-3));
		foreach(int x in new[]{bounds.Left+2,bounds.Right-2}) foreach(int y in new[]{bounds.Top+2,bounds.Bottom-2}){
			// Each corner bracket points inward: a corner left of centre draws 7 px rightward, a
			// corner right of centre draws 7 px leftward, and likewise vertically.
			g.DrawLine(border,x,y,x+(x<size.Width/2?7:-7),y);g.DrawLine(border,x,y,x,y+(y<size.Height/2?7:-7));
		}
		if(kind>=0){
			g.InterpolationMode=InterpolationMode.HighQualityBicubic;
			g.DrawImage(Artwork[kind].Value,new Rectangle(10,13,54,48),new(20,10,154,118),GraphicsUnit.Pixel);
			// An active button also gets a gold strip along its left edge, inset 11 px at the top
			// and bottom.
			if(active){
				using SolidBrush lit=new(Gold);g.FillRectangle(lit,2,11,2,size.Height-22);
			}
		}
		if(hover||pressed){
			using SolidBrush wash=new(pressed?Color.FromArgb(45,0,0,0):Color.FromArgb(16,250,218,149));
			g.FillRectangle(wash,Rectangle.Inflate(bounds,-4,-4));
		}
	}

	internal static void DrawProgress(Graphics g, Size size, double fraction)
	{
		g.Clear(Color.Transparent);
		// For example, a width of 200 at fraction 0.25 gives 50 px, while 0.001 rounds to 0 and
		// nothing is drawn.
		int width=(int)Math.Round(size.Width*Math.Clamp(fraction,0,1));
		if(width<=0)return;
		Rectangle fill=new(0,0,width,size.Height);
		using LinearGradientBrush brush=new(fill,Color.FromArgb(92,171,138),Color.FromArgb(28,75,61),90f);
		g.FillRectangle(brush,fill);
		using Pen edge=new(Color.FromArgb(172,221,179));using Pen cursor=new(Gold);
		// A light top edge and a gold vertical cursor mark the end of the fill.
		g.DrawLine(edge,0,0,width-1,0);g.DrawLine(cursor,width-1,1,width-1,size.Height-2);
	}

	internal static void DrawPlantCatalogue(Graphics g, bool row, bool alternate, int kind = 3)
	{
		// Row mode paints only a 622×40 stripe, with optional shading and a bottom rule; otherwise
		// a 654×512 panel is painted.
		if(row){
			g.Clear(Color.Transparent);
			if(alternate){
				using SolidBrush wash=new(Color.FromArgb(24,95,93,67));
				g.FillRectangle(wash,0,0,622,40);
			}
			using Pen line=new(Color.FromArgb(100,117,93,53));g.DrawLine(line,0,39,622,39);
			return;
		}
		Rectangle source=new(44,220,346,178);
		Rectangle destination=new(0,0,654,512);
		g.Clear(Color.FromArgb(12,15,17));
		g.InterpolationMode=InterpolationMode.HighQualityBicubic;
		g.DrawImage(Artwork[kind].Value,destination,source,GraphicsUnit.Pixel);
		// The saved state limits the banner clip to the top 102 px band, and Restore lifts it so
		// the frame lines below are not clipped.
		GraphicsState banner = g.Save();
		g.SetClip(new Rectangle(0,0,654,102));
		g.DrawImage(Artwork[kind].Value,new Rectangle(330,-26,324,156),new(1064,134,436,264),GraphicsUnit.Pixel);
		using(var fade = new LinearGradientBrush(new Rectangle(0,0,654,102),Color.Black, Color.Transparent, 0f)){
			// Across 654 px, the overlay is partly opaque at the left, fully opaque near 300–327
			// px, and transparent from about 589 px on, so the banner image placed from x=330
			// fades in toward the right.
			var blend = new ColorBlend{
				Colors=[Color.FromArgb(170,12,15,17), Color.FromArgb(255,12,15,17),
					Color.FromArgb(255,12,15,17), Color.FromArgb(0,12,15,17),
					Color.FromArgb(0,12,15,17)],
				Positions=[0,.46f,.50f,.90f,1]
			};
			fade.InterpolationColors=blend;g.FillRectangle(fade,0,0,654,102);
		}
		g.Restore(banner);
		using Pen frame=new(Color.FromArgb(121,93,51));
		g.DrawLine(frame,16,102,638,102);g.DrawLine(frame,16,140,638,140);
		g.DrawPolygon(frame,[new(322,140),new(327,136),new(332,140),new(327,144)]);
	}

	internal static void DrawPlantButton(Graphics g, Size size, bool hover, bool pressed)
	{
		g.Clear(Color.Transparent);
		Rectangle bounds=new(1,1,size.Width-2,size.Height-2);
		using LinearGradientBrush fill=new(bounds,hover?Color.FromArgb(41,42,34):Color.FromArgb(21,25,25),Color.FromArgb(9,12,14),90f);
		g.FillRectangle(fill,bounds);
		DrawProfessionFrame(g,bounds);
		if(pressed){
			using SolidBrush shade=new(Color.FromArgb(50,0,0,0));g.FillRectangle(shade,Rectangle.Inflate(bounds,-4,-4));
		}
	}

	// Edge and centre lengths follow the target control's size.
	private static void DrawProfessionFrame(Graphics g,Rectangle bounds)
	{
		// The corner size m is at most 9 and at most a third of the shorter side, so a 30 px tall
		// button gets 9 and a 20 px one gets 6; the 14 px source corners are scaled into m.
		Rectangle source=new(455,590,499,135);int m=Math.Min(9,Math.Min(bounds.Width,bounds.Height)/3);
		int[] sx={source.Left,source.Left+14,source.Right-14,source.Right};
		int[] sy={source.Top,source.Top+14,source.Bottom-14,source.Bottom};
		int[] tx={bounds.Left,bounds.Left+m,bounds.Right-m,bounds.Right};
		int[] ty={bounds.Top,bounds.Top+m,bounds.Bottom-m,bounds.Bottom};
		// Draws eight cells and skips the centre (x=1, y=1), so the gradient fill behind it stays
		// visible.
		for(int y=0;y<3;y++)for(int x=0;x<3;x++)if(x!=1||y!=1)g.DrawImage(Artwork[3].Value,Rectangle.FromLTRB(tx[x],ty[y],tx[x+1],ty[y+1]),Rectangle.FromLTRB(sx[x],sy[y],sx[x+1],sy[y+1]),GraphicsUnit.Pixel);
	}
}

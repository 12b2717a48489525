/*
 * Draws a player HUD from the art library Data/PlayerStatus.Zl: a portrait backdrop, the class
 * portrait, a frame over them, and health and mana bars cropped to the current values. Labels show
 * the numeric values. The library is accepted only if its first five entries have the expected
 * sizes. If the file is missing or fails that check, the panel stays hidden and draws nothing.
 * Each tick the process action updates the labels and keeps the panel, with the attached buff box,
 * inside the UI area. Dragging the panel saves its location to Config, and ApplyUserLayout
 * re-reads lock, scale and location from Config.
 */
using System;
using System.Drawing;
using System.IO;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Library;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Scenes.Views;

public sealed class PlayerStatusPanel : DXControl
{
	/// <summary>
	/// Null means the file is missing or was rejected; IsReady and every draw path test this.
	/// </summary>
	private MirLibrary? artwork;
	private readonly DXLabel healthLabel, manaLabel;

	public bool IsReady => artwork is not null;
	public bool ModernStyleActive => IsReady && Config.UseModernPlayerHud;

	/// <summary>
	/// Multiplier applied to every unscaled layout rectangle; SetLayoutScale keeps it between 0.1
	/// and 1.5.
	/// </summary>
	public float LayoutScale { get; private set; } = 1;

	readonly PlayerClassPortrait classPortrait = new();
	public PlayerStatusPanel()
	{
		DrawTexture = false;
		Border = false;
		PassThrough = true;
		Sort = false;
		Size = PlayerStatusLayout.FrameSize;

        healthLabel = MakeLabel();
        manaLabel = MakeLabel();

		string path = Path.Combine(AppContext.BaseDirectory, "Data", "PlayerStatus.Zl");

		try
		{
			if (File.Exists(path))
			{
				artwork = new MirLibrary(path);
				artwork.ReadLibrary();

				// Entry order matters: DrawAsset uses index 0 for the frame, 1 and 2 for the
				// health and mana fills, 3 for the portrait backdrop, and 4 in DrawBuffFrame.
				Size[] expected = [
					PlayerStatusLayout.FrameSize,
					PlayerStatusLayout.Health.Size,
					PlayerStatusLayout.Mana.Size,
					PlayerStatusLayout.Portrait.Size,
					new(27,27)
				];

				for (int i = 0; i < expected.Length; i++)
				{
					if (artwork.GetSize(i) != expected[i])
						throw new InvalidDataException($"PlayerStatus.Zl: unexpected entry {i}");
				}
			}
		}
		catch (Exception ex)
		{
			// Any load or size-check failure releases the library and nulls it, so the panel stays
			// hidden rather than drawing mismatched art; the exception is only logged.
			artwork?.Dispose();
			artwork = null;
			CEnvir.SaveException(ex);
		}

		Visible = ModernStyleActive;

		// DrawTexture is off, so all art is blitted here before the control's own drawing.
		BeforeDraw += (_, _) => DrawHud();
		ProcessAction = RefreshVitals;
		SetLayoutScale(1);

		Hint = ("Arrastra para mover el HUD. Tamaño y bloqueo en Opciones > Interfaz.");

		LocationChanged += (_,_) => FollowBuffs();
		Moving += (_,_) => ClampToViewport();
	}

	/// <summary>
	/// Scale is set before Location so that the clamp works with the scaled size; when locked,
	/// Movable is false and the panel cannot be dragged.
	/// </summary>
	public void ApplyUserLayout()
	{
		Visible = ModernStyleActive;
		if (!ModernStyleActive) return;
		if (GameScene.Game is null) return;
		Movable = !Config.PlayerHudLocked;
		SetLayoutScale(PlayerStatusLayout.UserScale(GameScene.Game.UISize, Config.PlayerHudScalePercent));
		Location = Config.PlayerHudLocation;
		FollowBuffs();
		ClampToViewport();
	}

	void FollowBuffs()
	{
		if (ModernStyleActive) GameScene.Game?.BuffBox?.AttachToPlayerHud(this);
	}

	/// <summary>
	/// The bounds grow to cover the buff box placed at the scaled BuffOrigin, so clamping keeps the
	/// attached box on screen as well as the panel.
	/// </summary>
	void ClampToViewport()
	{
		GameScene? game = GameScene.Game;
		if (game is null) return;

		Size bounds = Size;
		if (game.BuffBox is not null)
		{
			bounds.Width = Math.Max(bounds.Width, (int)Math.Round(PlayerStatusLayout.BuffOrigin.X * LayoutScale) + game.BuffBox.Size.Width);
			bounds.Height = Math.Max(bounds.Height, (int)Math.Round(PlayerStatusLayout.BuffOrigin.Y * LayoutScale) + game.BuffBox.Size.Height);
		}

		Location = PlayerStatusLayout.ClampLocation(Location, bounds, game.UISize);
	}

	public override bool IsMouseOver(Point p)
	{
		if (!IsVisible || !IsControl || Config.PlayerHudLocked) return false;
		// MirControl's generic hit test is a rectangle. Preserve transparent
		// corners between the portrait, health tube, and mana tube.
		return At(new(8, 8, 132, 132)).Contains(p) ||
			At(new(140, 38, 263, 56)).Contains(p);
	}

	public override void OnLostFocus()
	{
		// The drag state is read before the base call so the check still reflects the drag that
		// just ended.
		bool wasMoving = IsMoving;
		base.OnLostFocus();
		if (!wasMoving) return;

		ClampToViewport();
		// Only a finished drag is persisted; ApplyUserLayout later restores this location.
		Config.PlayerHudLocation = Location;
		FollowBuffs();
	}

	/// <summary>
	/// The labels have a fixed size, and SetLayoutScale sizes them to the scaled bar rectangles so
	/// the text is centred on each bar.
	/// </summary>
	DXLabel MakeLabel() => new()
	{
		Parent = this,
		AutoSize = false,
		PassThrough = true,
		Outline = true,
		ForeColour = Color.FromArgb(240,232,211),
		DrawFormat = System.Windows.Forms.TextFormatFlags.VerticalCenter |
			System.Windows.Forms.TextFormatFlags.HorizontalCenter |
			System.Windows.Forms.TextFormatFlags.SingleLine |
			System.Windows.Forms.TextFormatFlags.NoPrefix |
			System.Windows.Forms.TextFormatFlags.NoPadding
	};

	public void SetLayoutScale(float scale)
	{
		// For example, a scale of 2 becomes 1.5, and at 0.1 the health font is 8×0.1=0.8, raised
		// to the minimum of 1.
		LayoutScale = Math.Clamp(scale, .1f, 1.5f);
		Size = PlayerStatusLayout.Scale(new(Point.Empty,PlayerStatusLayout.FrameSize), Point.Empty, LayoutScale).Size;
		Rectangle health = PlayerStatusLayout.Scale(PlayerStatusLayout.Health, Point.Empty, LayoutScale);
		Rectangle mana = PlayerStatusLayout.Scale(PlayerStatusLayout.Mana, Point.Empty, LayoutScale);
		healthLabel.Location = health.Location; healthLabel.Size = health.Size;
		manaLabel.Location = mana.Location; manaLabel.Size = mana.Size;
		SetFont(healthLabel, Math.Max(1, 8 * LayoutScale)); SetFont(manaLabel, Math.Max(1,7*LayoutScale));
	}

	static void SetFont(DXLabel label, float size)
	{
		// Skips near-equal sizes so repeated calls do not recreate fonts; the old font is disposed
		// only after the label holds the new one.
		if (Math.Abs(label.Font.Size-size)<=.01f) return;
		Font old = label.Font;
		label.Font = new("Tahoma", size);
		old.Dispose();
	}

	private void RefreshVitals()
	{
		if (!ModernStyleActive) return;
		// Clamping every tick keeps the panel inside the UI area after UI size changes, not only
		// after drags.
		ClampToViewport();
		UserObject? user = MapObject.User;
		if (!IsReady || user is null) return;

		// Negative current or maximum values are shown as 0.
		healthLabel.Text = $"{Math.Max(0,user.CurrentHP)}/{Math.Max(0,user.Stats[Stat.Health])}";
		manaLabel.Text = $"{Math.Max(0,user.CurrentMP)}/{Math.Max(0,user.Stats[Stat.Mana])}";
	}

	/// <summary>
	/// Converts an unscaled layout rectangle into scaled screen coordinates anchored at the
	/// control's display area.
	/// </summary>
	private Rectangle At(Rectangle rect) => PlayerStatusLayout.Scale(rect,DisplayArea.Location,LayoutScale);

	private void DrawHud()
	{
		if (!IsReady || MapObject.User is null) return;

		// The backdrop and class portrait go first so the frame overlays their edges.
		DrawAsset(3, At(PlayerStatusLayout.Portrait), ClipArea);
		DrawPortrait(At(PlayerStatusLayout.ClassPortrait));
		DrawAsset(0, At(new Rectangle(Point.Empty, PlayerStatusLayout.FrameSize)), ClipArea);

		DrawFill(1, PlayerStatusLayout.Health, MapObject.User.CurrentHP, MapObject.User.Stats[Stat.Health]);
		DrawFill(2, PlayerStatusLayout.Mana, MapObject.User.CurrentMP, MapObject.User.Stats[Stat.Mana]);
	}

	/// <summary>
	/// The whole bar is drawn at full size, but the clip is narrowed to the first width pixels, so
	/// the fill is revealed from the left without stretching; if FillWidth returns half the bar
	/// width, only the left half shows.
	/// </summary>
	private void DrawFill(int index, Rectangle bounds, double value, double maximum)
	{
		int width = PlayerStatusLayout.FillWidth(value, maximum, bounds.Width);
		if (width <= 0) return;
		Rectangle source = bounds;
		source.Width = width;
		DrawAsset(index, At(bounds), Rectangle.Intersect(ClipArea, At(source)));
	}

	private void DrawAsset(int index, Rectangle destination, Rectangle clip)
	{
		// The null-forgiving access relies on callers checking IsReady first, as DrawHud and
		// DrawBuffFrame do.
		if (artwork!.TryGetTexture(index, ImageType.Image, out MirImage? _, out RenderTexture texture, out Rectangle? source) && source.HasValue)
			Blit(texture, source.Value, destination, clip, Color.White);
	}

	internal void DrawBuffFrame(Rectangle destination, Rectangle clip)
	{
		if (IsReady) DrawAsset(4, destination, clip);
	}

	private static void Blit(RenderTexture texture, Rectangle source, RectangleF destination, Rectangle clip, Color colour)
	{
		// Draws nothing when Clip reports that no part of the destination is visible.
		if (PlayerStatusLayout.Clip(source, destination, clip, out Rectangle s, out RectangleF d))
			RenderingPipelineManager.DrawTexture(texture, s, d, colour);
	}

	private void DrawPortrait(Rectangle portrait)
	{
		// The whole square class texture is scaled into the portrait rectangle.
		Blit(classPortrait.GetTexture(MapObject.User!.Class), new(0,0,PlayerClassPortrait.TextureSize,PlayerClassPortrait.TextureSize), portrait, ClipArea, Color.White);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			classPortrait.Dispose();
			artwork?.Dispose(); artwork = null;
		}
		base.Dispose(disposing);
	}
}

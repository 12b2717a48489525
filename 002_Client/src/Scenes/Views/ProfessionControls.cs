/*
 * Provides three profession UI controls. The surface and the button render ProfessionAppearance
 * art into a GPU texture by locking it write-only, wrapping the locked memory in a
 * premultiplied-ARGB Bitmap and painting through GDI+; they then present that texture. A texture
 * is rebuilt after a resize or DisposeTexture, and for the button also when its visual state
 * changes. The portrait draws an ObjectEffect library image cropped to its visible pixels, scaled
 * to fit and centred.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Scenes.Views;

internal sealed class ProfessionPlantSurface:DXControl
{
	private readonly bool _row,_alternate;private readonly int _kind;
	private RenderTexture _texture;
	/// <summary>
	/// A row is a pass-through stripe that takes no input; otherwise it is the interactive panel.
	/// Mining selects artwork 0, and any other value selects 3.
	/// </summary>
	internal ProfessionPlantSurface(bool row=false,bool alternate=false,bool mining=false){
		_row=row;_alternate=alternate;_kind=mining?0:3;
		DrawTexture=Border=false;IsControl=!row;PassThrough=row;
	}
	protected override void DrawControl(){
		// The texture is painted once and reused until a resize or DisposeTexture releases it.
		if(!_texture.IsValid){
			_texture=RenderingPipelineManager.CreateTexture(Size);
			using TextureLock l=RenderingPipelineManager.LockTexture(_texture,TextureLockMode.WriteOnly);
			using Bitmap b=new(Size.Width,Size.Height,l.Pitch,System.Drawing.Imaging.PixelFormat.Format32bppPArgb,l.DataPointer);
			using Graphics g=Graphics.FromImage(b);
			// Maps the logical 622×40 row or 654×512 panel onto the control's actual size.
			g.ScaleTransform(Size.Width/(_row?622f:654f),Size.Height/(_row?40f:512f));
			ProfessionAppearance.DrawPlantCatalogue(g,_row,_alternate,_kind);
		}
		PresentTexture(_texture,Parent,DisplayArea,Color.White,this);
	}
	public override void OnSizeChanged(Size oldValue,Size newValue){base.OnSizeChanged(oldValue,newValue);DisposeTexture();}
	public override void DisposeTexture(){if(_texture.IsValid)RenderingPipelineManager.ReleaseTexture(_texture);_texture=default;base.DisposeTexture();}
}

// The button art is rendered into a texture per visual state.
internal sealed class ProfessionPlantButton:DXButton
{
	private readonly Size _logicalSize;
	private RenderTexture _texture;
	/// <summary>
	/// −1 matches no state, so the first draw always builds the texture.
	/// </summary>
	private int _state=-1;
	internal ProfessionPlantButton(string text,Rectangle bounds){
		_logicalSize=bounds.Size;Location=bounds.Location;Size=bounds.Size;FixedSize=true;
		DrawTexture=Border=DrawImage=PixelDetect=false;Label.Visible=false;
		// Single-character labels get size 20 and longer text size 11.
		ProfessionDialog.Label(this,text,new Rectangle(3,0,bounds.Width-6,bounds.Height),text.Length==1?20:11,ProfessionAppearance.Ink);
	}
	protected override void DrawControl(){
		// Packs enabled (1), hovered (2) and pressed (4) into one value, so enabled and hovered
		// without a press gives 3; a change in this value forces a repaint.
		int state=(IsEnabled?1:0)|(MouseControl==this?2:0)|(Pressed?4:0);
		if(!_texture.IsValid||_state!=state){
			if(_texture.IsValid)RenderingPipelineManager.ReleaseTexture(_texture);
			_texture=RenderingPipelineManager.CreateTexture(Size);
			using TextureLock l=RenderingPipelineManager.LockTexture(_texture,TextureLockMode.WriteOnly);
			using Bitmap b=new(Size.Width,Size.Height,l.Pitch,System.Drawing.Imaging.PixelFormat.Format32bppPArgb,l.DataPointer);
			using Graphics g=Graphics.FromImage(b);
			g.ScaleTransform(Size.Width/(float)_logicalSize.Width,Size.Height/(float)_logicalSize.Height);
			ProfessionAppearance.DrawPlantButton(g,_logicalSize,MouseControl==this&&IsEnabled,Pressed);
			_state=state;
		}
		// A disabled button is tinted grey at present time, so only its tint differs, not its
		// painted art.
		PresentTexture(_texture,Parent,DisplayArea,IsEnabled?Color.White:Color.FromArgb(90,90,90),this);
	}
	public override void OnSizeChanged(Size oldValue,Size newValue){base.OnSizeChanged(oldValue,newValue);DisposeTexture();}
	public override void DisposeTexture(){if(_texture.IsValid)RenderingPipelineManager.ReleaseTexture(_texture);_texture=default;_state=-1;base.DisposeTexture();}
}

// The visible content of the object-effect image is scaled to fit and
// centred in the control.
internal sealed class ProfessionPlantPortrait:DXControl
{
	/// <summary>
	/// A changed index invalidates the parent's child cache so the new image appears.
	/// </summary>
	internal int ImageIndex{get=>_imageIndex;set{if(_imageIndex==value)return;_imageIndex=value;InvalidateParentChildCache();}}
	private int _imageIndex=-1;
	internal ProfessionPlantPortrait(){Border=IsControl=DrawTexture=false;PassThrough=true;}
	protected override void DrawControl(){
		if(ImageIndex<0||!Client.Envir.CEnvir.LibraryList.TryGetValue(Library.LibraryFile.ObjectEffect,out MirLibrary library))return;
		if(!library.TryGetTexture(ImageIndex,ImageType.Image,out MirImage image,out RenderTexture texture,out Rectangle? source))return;
		Rectangle visible=image.GetVisibleBounds();
		// Images with no visible pixels are skipped.
		if(visible.Width<=0||visible.Height<=0)return;
		Point offset=source?.Location??Point.Empty;Rectangle src=new(offset.X+visible.X,offset.Y+visible.Y,visible.Width,visible.Height);
		// Uniform fit: in a 64×64 control a 32×16 visible area gets min(2, 4)=2, is drawn 64×32
		// and is offset 16 px down to centre it.
		float scale=Math.Min(Size.Width/(float)visible.Width,Size.Height/(float)visible.Height);
		Point dst=new(DisplayArea.X+(Size.Width-(int)(visible.Width*scale))/2,DisplayArea.Y+(Size.Height-(int)(visible.Height*scale))/2);
		PresentTexture(texture,src,Parent,new(dst,visible.Size),Color.White,this,scale:scale);
		// Extends the cached image's expiry each draw so it stays loaded while shown.
		image.ExpireTime=Client.Envir.CEnvir.Now+Client.Envir.Config.CacheDuration;
	}
}

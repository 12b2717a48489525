/*
 * Covers the whole UI with a modal, borderless view that plays a sequence of JPG frames, or one
 * composited still image, while the player sails, then hides itself. Process runs on the UI
 * thread: it resizes to the UI, scales and fades the captions, decides when playback ends, swaps
 * in the newest decoded bitmap and asks a background task for the frame matching elapsed time.
 * DecodeFrames runs on that task, and `gate` guards the state the two threads share: pending,
 * requestedFrame, decoding, failed and closed. DrawControl copies the current bitmap into a GPU
 * texture only when it changed and draws it cropped to fill the view.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Client.Controls;
using Client.Envir;
using Client.UserModels;
using Library;
using Shared.Rendering;

namespace Client.Scenes.Views;

public sealed class IslandTravelDialog:DXWindow
{
    /// <summary>
    /// LoadFrame rejects frames of any other size, and the texture, fallback image and crop all
    /// assume these dimensions.
    /// </summary>
    private static readonly Size FrameSize=new(1000,620);
    private readonly Stopwatch clock=Stopwatch.StartNew();
    private readonly object gate=new();
    private readonly int destinationMap;
    private readonly string directory=Path.Combine(AppContext.BaseDirectory,"Data","Travel","StartIsland");
    private readonly DXLabel caption,route;
    /// <summary>
    /// current is used by the UI thread; pending is handed over by the decoder under gate and
    /// swapped in by Process.
    /// </summary>
    private Bitmap current,pending;
    private RenderTexture texture;
    private bool decoding;
    private bool closed;
    /// <summary>
    /// True when current has not yet been copied into texture; it starts true so the first draw
    /// uploads.
    /// </summary>
    private bool dirty=true;
    private bool failed;
    private bool arrived;
    private bool hasSequence;
    /// <summary>
    /// Starts at 0, the frame the constructor already loads into current.
    /// </summary>
    private int requestedFrame;
    private Size lastSize;

    public override WindowType Type=>WindowType.None;
    public override bool CustomSize=>true;
    public override bool AutomaticVisibility=>false;
    public bool PlaybackComplete{get;private set;}
    /// <summary>
    /// Every language other than Spanish gets the English captions.
    /// </summary>
    private static bool English=>GameText.Language!=GameLanguage.Spanish;

    public IslandTravelDialog(int destinationMap)
    {
        this.destinationMap=destinationMap;HasTitle=HasFooter=HasTopBorder=Border=Movable=false;Modal=true;CacheInParent=false;DrawTexture=false;
        CloseButton.Visible=false;
        route=new DXLabel{Parent=this,Text=English?"LEAVING START ISLAND":"DEJANDO ATRÁS START ISLAND",ForeColour=Color.FromArgb(207,186,149),Outline=true};
        caption=new DXLabel{Parent=this,Text=English?"Sailing to Bichon Province…":"Rumbo a Bichon Province…",ForeColour=Color.FromArgb(241,227,201),Outline=true};
        hasSequence=true;
        // One missing frame file disables the whole sequence, so playback never stops partway for
        // a missing file.
        for(int i=0;i<IslandTravel.FrameCount;i++)
            if(!File.Exists(FramePath(i))){hasSequence=false;break;}
        try{current=hasSequence?LoadFrame(0):Fallback();}
        catch(Exception ex){Trace.TraceWarning("Island travel frame unavailable: {0}",ex.Message);hasSequence=false;current=Fallback();}
    }
    private string FramePath(int frame)=>Path.Combine(directory,$"frame-{frame:D4}.jpg");
    private Bitmap LoadFrame(int frame){using(Image image=Image.FromFile(FramePath(frame))){if(image.Size!=FrameSize)throw new InvalidDataException("Unexpected island travel frame dimensions.");return new Bitmap(image);}}
    private static Bitmap Fallback()
    {
        // Premultiplied ARGB is the same pixel format that DrawControl uses for the texture
        // memory.
        Bitmap result=new(FrameSize.Width,FrameSize.Height,System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using(Graphics g=Graphics.FromImage(result)){g.Clear(Color.FromArgb(14,29,34));
        System.Reflection.Assembly assembly=typeof(IslandTravelDialog).Assembly;
        using Stream? sea=assembly.GetManifestResourceStream("Client.Assets.IslandTravel.sea.jpg");
        using Stream? boat=assembly.GetManifestResourceStream("Client.Assets.IslandTravel.boat.png");
        // The sea image is tiled over the frame; a missing resource leaves the solid background
        // colour.
        if(sea!=null){using Image image=Image.FromStream(sea);using TextureBrush brush=new(image);g.FillRectangle(brush,new Rectangle(Point.Empty,FrameSize));}
        if(boat!=null){using Image image=Image.FromStream(boat);g.DrawImage(image,new Rectangle(288,66,366,405));}}
        return result;
    }
    /// <summary>
    /// Only sets a flag; Process also needs 10 seconds elapsed and the current map index equal to
    /// destinationMap before it closes.
    /// </summary>
    public void ConfirmArrival(){arrived=true;}
    private static Rectangle CoverSource(Size image,Size viewport)
    {
        // Takes the larger scale so the image fills the viewport, then crops the centre; e.g.
        // 1000x620 in 1920x1080 gives scale 1.92, source 1000x562 at (0, 29).
        double scale=Math.Max(viewport.Width/(double)image.Width,viewport.Height/(double)image.Height);
        int width=Math.Clamp((int)Math.Round(viewport.Width/scale),1,image.Width);
        int height=Math.Clamp((int)Math.Round(viewport.Height/scale),1,image.Height);
        return new Rectangle((image.Width-width)/2, (image.Height-height)/2, width, height);
    }
    private void LayoutCaption()
    {
        // Fonts are recreated only when the size changed, and the replaced fonts are disposed.
        if(lastSize==Size)return;lastSize=Size;
        // Scale relative to 1000x620, e.g. 1920x1080 gives 1.742 and a caption font of max(13,
        // 41.8) = 41.8 px.
        float ui=Math.Min(Size.Width/1000F,Size.Height/620F);
        Font oldCaption=caption.Font,oldRoute=route.Font;
        caption.Font=new Font("Georgia",Math.Max(13F,24F*ui),FontStyle.Regular,GraphicsUnit.Pixel);
        route.Font=new Font("Georgia",Math.Max(10F,11F*ui),FontStyle.Regular,GraphicsUnit.Pixel);
        oldCaption.Dispose();oldRoute.Dispose();
        caption.Location=new Point((Size.Width-caption.Size.Width)/2,Size.Height-(int)(55*ui));
        route.Location=new Point((Size.Width-route.Size.Width)/2,Size.Height-(int)(88*ui));
    }
    public override void Process()
    {
        base.Process();
        if(closed||PlaybackComplete)return;
        if(GameScene.Game is not null && Size!=GameScene.Game.UISize)Size=GameScene.Game.UISize;
        LayoutCaption();
        double elapsed=clock.Elapsed.TotalSeconds;
        // Captions stay opaque until 8 s and fade to 0 at 9.2 s; e.g. at 8.6 s opacity is 0.6 /
        // 1.2 = 0.5.
        float opacity=(float)Math.Clamp((9.2-elapsed)/1.2,0,1);
        caption.Opacity=route.Opacity=opacity;
        // && binds tighter than ||: playback ends once 10 s have passed with arrival confirmed on
        // the destination map, or after 30 s regardless.
        if(elapsed>=10 && arrived && GameScene.Game?.MapControl?.MapInfo?.Index==destinationMap || elapsed>=30)
        {
            PlaybackComplete=true; Visible=false; return;
        }
        if(!hasSequence||failed)return;
        lock(gate)
        {
            if(pending!=null)
            {
                // The replaced bitmap is disposed, and dirty makes DrawControl upload the new one.
                current?.Dispose();current=pending;pending=null;dirty=true;
            }
            int needed=IslandTravel.FrameAt(elapsed);
            if(needed==requestedFrame)return;
            requestedFrame=needed;
            // The decoding flag allows only one decoder task at a time; the task clears it when it
            // exits.
            if(!decoding){decoding=true;System.Threading.Tasks.Task.Run(DecodeFrames);}
        }
    }
    /// <summary>
    /// Loops: reads the latest requested frame, decodes it outside the lock, then publishes it,
    /// replacing any unshown pending bitmap. It exits when the request has not changed meanwhile,
    /// and otherwise decodes the newer one. Closing or a load error also ends it.
    /// </summary>
    private void DecodeFrames()
    {
        while(true)
        {
            int frame;
            lock(gate)
            {
                if(closed){decoding=false;return;}
                frame=requestedFrame;
            }
            Bitmap image;
            // On a load error, failed stops Process from requesting frames, and the last shown
            // frame stays on screen.
            try{image=LoadFrame(frame);}catch(Exception ex){lock(gate){failed=true;decoding=false;}Trace.TraceWarning("Island travel playback stopped: {0}",ex.Message);return;}
            lock(gate)
            {
                // Dispose set closed while this frame was decoding, so the frame is dropped rather
                // than published.
                if(closed)
                {
                    image.Dispose();
                    decoding=false;
                    return;
                }
                pending?.Dispose();
                pending=image;
                if(requestedFrame==frame)
                {
                    decoding=false;
                    return;
                }
            }
        }
    }
    public override void Draw()
    {
        if(!IsVisible || closed || Size.Width<=0 || Size.Height<=0)return;
        OnBeforeDraw();
        DrawControl();
        OnBeforeChildrenDraw();
        DrawChildControls();
        OnAfterDraw();
    }
    protected override void DrawControl()
    {
        if(closed||current==null)return;
        RenderingPipelineManager.FillRectangle(DisplayArea,Color.FromArgb(8,14,16));
        // Created on first draw and again after DisposeTexture releases it.
        if(!texture.IsValid)texture=RenderingPipelineManager.CreateTexture(FrameSize,RenderTextureFormat.A8R8G8B8,RenderTextureUsage.None,RenderTexturePool.System);
        if(dirty)
        {
            // Writes current straight into the locked texture memory through a Bitmap that uses
            // the texture's pitch.
            using(TextureLock locked=RenderingPipelineManager.LockTexture(texture,TextureLockMode.DiscardContents))
            using(Bitmap buffer=new(FrameSize.Width,FrameSize.Height,locked.Pitch,System.Drawing.Imaging.PixelFormat.Format32bppPArgb,locked.DataPointer))
            using(Graphics graphics=Graphics.FromImage(buffer))
            {
                graphics.DrawImageUnscaled(current,0,0);
                dirty=false;
            }
        }
        RenderingPipelineManager.RegisterControlCache(this);
        RefreshTextureExpiry();
        TextureFilterMode old=RenderingPipelineManager.GetTextureFilter();
        // Linear filtering smooths the scaled frame; the previous filter is restored even if
        // drawing throws.
        try{RenderingPipelineManager.SetTextureFilter(TextureFilterMode.Linear);RenderingPipelineManager.DrawTexture(texture,CoverSource(FrameSize,DisplayArea.Size),DisplayArea,Color.White);}finally{RenderingPipelineManager.SetTextureFilter(old);}
    }
    /// <summary>
    /// Marks every key event handled while the dialog receives them.
    /// </summary>
    public override void OnKeyDown(System.Windows.Forms.KeyEventArgs e){e.Handled=true;}
    public override void OnKeyPress(System.Windows.Forms.KeyPressEventArgs e){e.Handled=true;}
    public override void DisposeTexture()
    {
        // Resetting dirty makes the next draw re-upload current into the new texture.
        if(texture.IsValid)RenderingPipelineManager.ReleaseTexture(texture);texture=default;dirty=true;base.DisposeTexture();
    }
    protected override void Dispose(bool disposing)
    {
        if(disposing)
        {
            // closed is set under gate so a running decoder sees it and disposes its bitmap
            // instead of publishing.
            lock(gate){closed=true;pending?.Dispose();pending=null;}
            current?.Dispose();current=null;
            clock.Stop();
        }
        base.Dispose(disposing);
    }
}

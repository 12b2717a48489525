/*
 * Supports the card collection and deck screen. Fixed geometry and colours place the tabs, the six
 * card slots, the deck rows and a card preview. Pure helpers split the owned collection into
 * pages, work out how many copies can still be added and build status text. A vertical scroll bar
 * keeps a row count and a first-visible-row offset, and maps both to a thumb rectangle through
 * CardDeckScrollPresentation. GDI+ routines paint the table background, bevelled buttons and rows.
 * A duel action button draws library art and restores the shared blend state after each draw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Library;
using Library.CardDuel;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Scenes.Views;

/// <summary>Geometría de la colección.</summary>
internal static class CardDeckLayout
{
    public static Size WindowSize => new(1000, 668);
    public static Color Ink => Color.FromArgb(238, 219, 180);
    public static Color Muted => Color.FromArgb(193, 163, 113);
    public static Color Gold => Color.FromArgb(247, 215, 140);
    public static Color Missing => Color.FromArgb(238, 148, 112);
    public static Rectangle Close => new(945, 20, 36, 34);
    public static Rectangle Tab(int i) => new(51 + i * 103, 110, 100, 30);
    /// <summary>
    /// Slots form a grid three wide that matches the six cards per page: i=4 gives column 1 and row
    /// 1, at (227, 349).
    /// </summary>
    public static Rectangle Slot(int i) => new(59 + i % 3 * 168, 155 + i / 3 * 194, 164, 194);
    public static Rectangle Card => new(14, 0, 136, 143);
    /// <summary>
    /// Rows are 41 pixels apart and 39 tall, so eight rows span about the 326-pixel deck list.
    /// </summary>
    public static Rectangle Row(int i) => new(599, 168 + i * 41, 333, 39);
    public static Rectangle DeckScroll => new(939, 168, 16, 326);
    public static Rectangle DeckList => new(599, 168, 356, 326);
    public static Rectangle Progress => new(612, 116, 329, 13);
    public static Rectangle Previous => new(193, 545, 36, 34);
    public static Rectangle Next => new(383, 545, 36, 34);
    /// <summary>Coloca su referencia junto al cursor y la devuelve completamente al área utilizable.</summary>
    public static Point PreviewPosition(Point cursor, Size available, Size preview)
    {
        // The preview opens 18 pixels right of the cursor and flips to the left when its edge
        // would pass 12 pixels from the right border. With cursor X 900, width 200 and available
        // 1000, 1118 > 988 gives x = 682.
        int x = cursor.X + 18;
        if (x + preview.Width > available.Width - 12) x = cursor.X - preview.Width - 18;
        // Math.Max(0, …) keeps the clamp's upper bound from dropping below zero when the preview
        // is larger than the area, because Math.Clamp throws if min exceeds max.
        return new(Math.Clamp(x, 0, Math.Max(0, available.Width - preview.Width)), Math.Clamp(cursor.Y - 40, 0, Math.Max(0, available.Height - preview.Height)));
    }
}

/// <summary>Datos puros del mazo.</summary>
internal static class CardDeckPresentation
{
    public static readonly string[] Tabs = { "Todas", "Monstruos", "Magias", "Trampas", "Equipo" };
    public static List<CardDefinition[]> Pages(CardDeckView? view, int filter)
    {
        // A card is listed only if the view has an entry for it with album or deck copies, and tab
        // 0 accepts every type.
        List<CardDeckEntry> entries = view?.Entries ?? [];
        CardDefinition[] filtered = CardCatalog.GetAll()
            .Where(c => entries.Any(e => e.CardId == c.Id && (e.AlbumCount > 0 || e.Count > 0) && (filter == 0 || CardAlbumCatalogPresentation.Includes(filter, c))))
            .OrderBy(c => c.Type).ThenBy(c => c.Name, StringComparer.Ordinal).ToArray();
        var pages = new List<CardDefinition[]>();
        // Pages of six match the three-by-two slot grid.
        for (int i = 0; i < filtered.Length; i += 6) pages.Add(filtered.Skip(i).Take(6).ToArray());
        // An empty result still yields one empty page, so page 0 can always be indexed.
        if (pages.Count == 0) pages.Add(Array.Empty<CardDefinition>());
        return pages;
    }
    /// <summary>
    /// The result is the smallest of the room left in the 40-card deck, the room under the
    /// three-copy limit and the free usable copies, floored at 0. With Total 38, Count 1 and
    /// UsableCount 5 it gives min(2, 2, 4) = 2.
    /// </summary>
    public static long Addable(CardDeckView? view, CardDeckEntry? entry) => entry is null ? 0 :
        Math.Max(0,Math.Min(40-(view?.Total??0),Math.Min(3-entry.Count,entry.UsableCount-entry.Count)));
    public static bool CanReveal(CardDeckEntry? entry)=>entry is not null && (entry.AlbumCount>0 || entry.Discovered);
    public static bool IsSaveConfirmation(string? message)=>
        message?.EndsWith("Cambios guardados.",StringComparison.Ordinal)==true;
    /// <summary>
    /// Lists only cards with copies in the deck, in the same type-then-ordinal-name order as the
    /// pages.
    /// </summary>
    public static CardDefinition[] DeckCards(CardDeckView? view) => CardCatalog.GetAll().Where(c=>
        (view?.Entries?.Any(e=>e.CardId==c.Id && e.Count>0))??false).OrderBy(c=>c.Type).ThenBy(c=>c.Name,StringComparer.Ordinal).ToArray();
    /// <summary>Distingue falta de copias en el álbum, límite por carta, mazo completo y falta de copias libres.</summary>
    public static string UnavailableReason(CardDeckView? view, CardDeckEntry? entry)
    {
        if (entry is null) return "";
        // The checks run in order. A deck holding more copies than are usable reports the
        // shortfall before anything else: Count 3 with UsableCount 2 gives "Faltan 1 copias".
        if (entry.Count > entry.UsableCount) return $"Faltan {entry.Count-entry.UsableCount} copias";
        if (Addable(view,entry)>0) return "";
        if (entry.Count>=3) return "Límite alcanzado";
        // Once addition is blocked and the per-card limit is not the cause, free copies that
        // remain mean the 40-card total is the limit.
        return entry.UsableCount>entry.Count?"Mazo completo":"Sin copias libres";
    }
    public static string Status(CardDeckView? view)
    {
        // Missing album copies outrank a playable flag. The view's own status text is preferred
        // over the default message.
        if (view?.Entries?.Any(e=>e.Count>e.UsableCount)==true) return view.Status ?? "Faltan copias en el álbum.";
        if (view?.Playable==true)return"Mazo completo · Listo para jugar";
        // r counts the cards still missing and picks a singular form when it is 1. When the deck
        // is not short but also not playable, the view's status is shown.
        long r=40-(view?.Total??0);return r>0?$"Mazo incompleto · {(r==1?"Falta 1 carta":$"Faltan {r} cartas")}":view?.Status??"";
    }
    /// <summary>
    /// Entries whose id has no catalog card get a null type and never match.
    /// </summary>
    public static int TypeCount(CardDeckView? view,CardType type)=>view?.Entries?.Where(e=>CardCatalog.GetById(e.CardId)?.Type==type).Sum(e=>e.Count)??0;
}

/// <summary>
/// Barra de mazo vertical: el tirador es proporcional a las filas visibles, mide al menos
/// 32 píxeles y sigue al cursor.
/// </summary>
internal sealed class CardDeckScrollBar : DXControl
{
    /// <summary>
    /// Holds wheel delta below one notch, so fine-grained wheels scroll after enough input builds
    /// up.
    /// </summary>
    private int _wheelRemainder;
    private int _count;
    /// <summary>
    /// Index of the first visible deck row, kept within 0..count-8.
    /// </summary>
    private int _value;
    public CardDeckButton Thumb { get; }
    public event EventHandler? ValueChanged;
    public int Value
    {
        get => _value;
        set
        {
            // The thumb is always repositioned, but ValueChanged fires only when the clamped value
            // really differs.
            int v = CardDeckScrollPresentation.Clamp(value, _count);
            bool changed = v != _value; _value = v; UpdateThumb();
            if (changed) ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public CardDeckScrollBar(Rectangle bounds)
    {
        Location = bounds.Location; Size = bounds.Size; IsControl = true;
        DrawTexture = true; BackColour = Color.FromArgb(17, 15, 11); Border = true; BorderColour = CardDeckLayout.Muted;
        // The thumb is a draggable button. While it is dragged, its Y position is turned back into
        // an offset, and the setter then snaps it to that offset's exact geometry.
        Thumb = new CardDeckButton(new(2, 2, Size.Width - 4, Size.Height - 4)) { Parent = this, Movable = true, CanBePressed = false, Sound = SoundIndex.None };
        Thumb.Moving += (o, e) => Value = CardDeckScrollPresentation.OffsetAt(Thumb.Location.Y, Size, _count);
        Thumb.MouseWheel += DoMouseWheel;
        DXControl grip = new()
        {
            Parent = Thumb, Size = new(Math.Max(1, Thumb.Size.Width - 6), 3), DrawTexture = true,
            BackColour = CardDeckLayout.Gold, IsControl = false, PassThrough = true
        };
        // Keeps the gold grip centred vertically whenever the thumb is resized.
        Thumb.SizeChanged += (o, e) => grip.Location = new(3, (Thumb.Size.Height - grip.Size.Height) / 2);
        UpdateThumb();
    }
    /// <summary>
    /// Hides the bar when every row fits. Reassigning Value re-clamps the old offset to the new
    /// range and can raise ValueChanged.
    /// </summary>
    public void SetRange(int count) { _count = Math.Max(0, count); Visible = _count > CardDeckScrollPresentation.VisibleRows; Value = _value; }
    private void UpdateThumb()
    {
        // Returns early while Thumb is not yet assigned.
        if (Thumb is null) return;
        Rectangle geometry = CardDeckScrollPresentation.Thumb(Size, _count, _value);
        Thumb.Size = geometry.Size; Thumb.Location = geometry.Location;
    }
    public void DoMouseWheel(object? sender, MouseEventArgs e)
    {
        if (!IsEnabled) return;
        // With 120 per notch, two deltas of 60 give 0 steps and then 1 step. A positive wheel-up
        // delta lowers Value toward earlier rows.
        _wheelRemainder += e.Delta;int steps=_wheelRemainder/SystemInformation.MouseWheelScrollDelta;
        _wheelRemainder %= SystemInformation.MouseWheelScrollDelta;if (steps!=0) Value -= steps;
    }
    public override void OnMouseWheel(MouseEventArgs e) => DoMouseWheel(this, e);
    public override void OnMouseDown(MouseEventArgs e)
    {
        if (!IsEnabled||e.Button is not MouseButtons.Left) return;
        base.OnMouseDown(e);
        // A track click centres the thumb on the pointer by subtracting half its height from the
        // local Y.
        Value = CardDeckScrollPresentation.OffsetAt(e.Y - DisplayArea.Y - Thumb.Size.Height / 2, Size, _count);
    }
    public override void OnIsEnabledChanged(bool oldValue, bool newValue)
    {
        base.OnIsEnabledChanged(oldValue, newValue);
        // Disabling the bar during a drag ends the drag.
        if (!newValue && (Thumb?.IsMoving??false)) Thumb.IsMoving=false;
    }
}

/// <summary>Geometría del tirador y desplazamiento de la lista del mazo.</summary>
internal static class CardDeckScrollPresentation
{
    public const int VisibleRows = 8;
    /// <summary>
    /// With 12 rows the maximum offset is 4. With 8 or fewer it is 0.
    /// </summary>
    public static int Maximum(int count)=>Math.Max(0,count-VisibleRows);
    public static int Clamp(int value,int count)=>Math.Clamp(value,0,Maximum(count));
    public static int EnsureVisible(int index,int offset,int count)
    {
        // Moves the offset as little as needed to keep the index visible, and leaves it only
        // clamped when the index is out of range. Index 10 at offset 0 of 12 rows gives 10-8+1 =
        // 3.
        offset=Clamp(offset,count);if(index<0||index>=count)return offset;
        if(index<offset)return index;if(index<offset+VisibleRows)return offset;
        return Clamp(index-VisibleRows+1,count);
    }
    public static Rectangle Thumb(Size size,int count,int offset)
    {
        // The track leaves a 2-pixel margin at each end.
        int track=Math.Max(1,size.Height-4);
        // Thumb height is track × visible/count, at least 32 and at most the track. A 326-pixel
        // bar with 16 rows gives 322 × 0.5 = 161, and 100 rows gives 26, which is raised to 32.
        int height=Math.Min(track,Math.Max(32,(int)Math.Round(track*Math.Min(1,VisibleRows/(double)Math.Max(1,count)))));
        int travel=track-height,maximum=Maximum(count);
        // With 16 rows, travel is 161 and maximum is 8. Offset 2 gives 2 + round(40.25) = 42.
        int y=maximum==0?2:2+(int)Math.Round(travel*Clamp(offset,count)/(double)maximum);
        return new(2,y,Math.Max(1,size.Width-4),height);
    }
    public static int OffsetAt(int thumbY,Size size,int count)
    {
        // Thumb height does not depend on the offset, so offset 0 gives the travel. The inverse of
        // the example, thumb Y 42, gives round(40 × 8 / 161) = 2.
        int travel=size.Height-4-Thumb(size,count,0).Height;
        return travel<=0?0:Clamp((int)Math.Round((thumbY-2)*Maximum(count)/(double)travel),count);
    }
}

/// <summary>Pintura del tablero y de los botones y filas del mazo.</summary>
internal static class CardDeckSkin
{
    /// <summary>
    /// Loads the embedded PNG once and pre-scales it to the window size with bicubic filtering, so
    /// each Draw only blits it unscaled.
    /// </summary>
    private static readonly Lazy<Bitmap> Table=new(()=>{using var s=typeof(CardDeckSkin).Assembly.GetManifestResourceStream("Client.Assets.CardDeck.table.png")!;
        using var i=Image.FromStream(s);var r=new Bitmap(CardDeckLayout.WindowSize.Width,CardDeckLayout.WindowSize.Height,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g=Graphics.FromImage(r);g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode=System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;g.DrawImage(i,new Rectangle(Point.Empty,r.Size));return r;});
    public static void Draw(Graphics g)
    {
        g.DrawImageUnscaled(Table.Value,Point.Empty);
        // DrawButton paints from the origin, so the translation places it on the close rectangle,
        // and Restore removes the translation again.
        var state=g.Save();g.TranslateTransform(CardDeckLayout.Close.X,CardDeckLayout.Close.Y);
        DrawButton(g,CardDeckLayout.Close.Size,true,true,false,false);g.Restore(state);
    }
    public static void DrawButton(Graphics g,Size size,bool active,bool enabled,bool hover,bool pressed)
    {
        // One pixel is taken off each size because DrawRectangle covers width+1 by height+1
        // pixels.
        var r=new Rectangle(0,0,size.Width-1,size.Height-1);
        // A vertical gradient runs from red when active, or dark brown otherwise, down to near
        // black.
        using var fill=new System.Drawing.Drawing2D.LinearGradientBrush(r,active?Color.FromArgb(89,31,17):Color.FromArgb(40,35,25),Color.FromArgb(13,12,10),90f);
        g.FillRectangle(fill,r);
        using var dark=new Pen(enabled?Color.FromArgb(84,61,30):Color.FromArgb(54,50,42));g.DrawRectangle(dark,r);
        using var light=new Pen(enabled?CardDeckLayout.Muted:Color.FromArgb(85,79,65));g.DrawRectangle(light,Rectangle.Inflate(r,-1,-1));
        using var accent=new Pen(enabled?CardDeckLayout.Gold:Color.FromArgb(100,93,77));
        g.DrawLine(accent,3,2,size.Width-4,2);g.DrawLine(accent,2,3,2,size.Height-4);
        using var bevel=new Pen(Color.FromArgb(70,55,33));g.DrawRectangle(bevel,Rectangle.Inflate(r,-4,-4));
        // The overlay appears only on enabled buttons. Pressed darkens the face and hover adds a
        // warm light.
        if (enabled&&(hover||pressed)){using var shade=new SolidBrush(pressed?Color.FromArgb(55,0,0,0):Color.FromArgb(25,255,222,160));g.FillRectangle(shade,Rectangle.Inflate(r,-3,-3));}
    }
    public static void DrawRow(Graphics g,Size size,bool selected,bool missing)
    {
        var r=new Rectangle(0,0,size.Width-1,size.Height-1);
        using var fill=new System.Drawing.Drawing2D.LinearGradientBrush(r,selected?Color.FromArgb(71,52,20):Color.FromArgb(27,25,19),Color.FromArgb(15,14,12),0f);
        g.FillRectangle(fill,r);
        // Selected rows get a 2-pixel gold border. Otherwise missing rows get the orange border
        // before the default brown one.
        using var pen=new Pen(selected?CardDeckLayout.Gold:missing?CardDeckLayout.Missing:Color.FromArgb(123,93,46),selected?2:1);
        g.DrawRectangle(pen,Rectangle.Inflate(r,-1,-1));
    }
}

/// <summary>Botón de acción del duelo con su pintura propia.</summary>
internal sealed class CardDuelActionButton : DXButton
{
    public CardDuelActionButton(int normalIndex,int hoverIndex,int pressedIndex)
    {FixedSize=true;Size=new Size(208,64);LibraryFile=LibraryFile.Prguide_UI;Index=normalIndex;HoverIndex=hoverIndex;PressedIndex=pressedIndex;
        PixelDetect=false;Border=false;DrawTexture=false;DrawImage=false;}

    /// <summary>Enlaza la biblioteca en cuanto está cargada y solo dibuja el arte si sus tres estados tienen el tamaño esperado.</summary>
    private void RefreshAsset()
    {
        // Runs on every Process and draw, so the library is bound as soon as it appears in
        // CEnvir.LibraryList.
        if (Library==null&&CEnvir.LibraryList.TryGetValue(LibraryFile.Prguide_UI,out var library))Library=library;
        DrawImage=Library!=null&&Library.GetSize(Index)==CardDuelLayout.ActionMasterArtSize
            &&Library.GetSize(HoverIndex)==CardDuelLayout.ActionMasterArtSize
            &&Library.GetSize(PressedIndex)==CardDuelLayout.ActionMasterArtSize;
    }
    public override void Process()
    {
        base.Process();RefreshAsset();
        if (Label!=null)
            Label.ForeColour=!IsEnabled?Color.FromArgb(159,150,135):Pressed?Color.FromArgb(218,199,164):Color.FromArgb(245,233,208);
    }
    protected override void DrawControl(){RefreshAsset();base.DrawControl();}
    protected override void DrawMirTexture()
    {
        int art=Index;
        if(HoverIndex>0&&MouseControl==this&&IsEnabled&&CanBePressed)art=HoverIndex;
        // Pressed art overrides hover art, and an index of 0 or less means that state has no art.
        if(PressedIndex>0&&Pressed&&IsEnabled)art=PressedIndex;
        if(Library==null||!Library.TryGetTexture(art,ImageType.Image,out var image,out var texture,out var source)||!texture.IsValid)return;
        // Extends the cache expiry so the texture stays loaded while it is drawn.
        image.ExpireTime=CEnvir.Now+Config.CacheDuration;
        var area=new Rectangle(DisplayArea.Location,Size);
        // Blend mode and opacity are shared pipeline state. They are saved here and restored in
        // finally, so the next control does not inherit them even if drawing throws.
        bool blending=RenderingPipelineManager.IsBlending();float blendRate=RenderingPipelineManager.GetBlendRate();
        var blendMode=RenderingPipelineManager.GetBlendMode();float opacity=RenderingPipelineManager.GetOpacity();
        try
        {
            if(Blend)RenderingPipelineManager.SetBlend(true,ImageOpacity,BlendMode);else RenderingPipelineManager.SetOpacity(Opacity);
            Color tint=CardDuelLayout.ActionMasterTint(IsEnabled,MouseControl==this&&CanBePressed,Pressed);
            DrawButtonArtwork(texture,source,area,tint);
            float light=CardDuelLayout.ActionArtworkLight(IsEnabled,MouseControl==this&&CanBePressed,Pressed);
            if(light>0f)
            {
                // A second LIGHTENED pass with a white tint brightens the art by the given light
                // rate.
                RenderingPipelineManager.SetOpacity(1f);RenderingPipelineManager.SetBlend(true,light,BlendMode.LIGHTENED);
                DrawButtonArtwork(texture,source,area,Color.White);
            }
        }
        finally
        {RenderingPipelineManager.SetBlend(blending,blendRate,blendMode);RenderingPipelineManager.SetOpacity(opacity);}
    }
    /// <summary>Dibuja el arte 1:1 desde su origen sin volver a escalar; si la caja se recorta muestra esa parte visible.</summary>
    private void DrawButtonArtwork(RenderTexture texture,Rectangle? source,Rectangle area,Color tint)
    {
        // Art drawn at exact size goes straight through PresentTexture. Otherwise only the part
        // inside ClipArea is drawn, from the matching part of the source.
        if(area.Size==CardDuelLayout.ActionMasterArtSize)
        {PresentTexture(texture,source,Parent,area,tint,this);return;}
        var visible=Rectangle.Intersect(area,ClipArea);if(visible.Width<=0||visible.Height<=0)return;
        var sourceBounds=source??new Rectangle(Point.Empty,CardDuelLayout.ActionMasterArtSize);
        var part=CardDuelPopupAppearance.ButtonSource(area,visible,sourceBounds);
        RenderingPipelineManager.DrawTexture(texture,part,visible,tint);
    }
}

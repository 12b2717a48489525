/*
 * Shows a modal tutorial window whose whole face is painted by a renderer into one texture, with
 * invisible fixed-size buttons laid over it to catch clicks. Each button key maps to a session
 * action, and after any click or handled key the buttons are laid out again and the parent cache
 * is invalidated. Process feeds elapsed time into the session in steps of at least 42 ms and asks
 * for a redraw when the session revision or hovered button changes. OnBeforeChildrenDraw repaints
 * the texture only when those differ from what was last painted, then presents it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Client.UserModels;
using Shared.Rendering;
namespace Client.Scenes.Views;
public sealed class CardTutorialDialog : DXWindow
{
    public CardTutorialSession Session { get; } = new();
    readonly CardTutorialRenderer renderer = new();
    readonly Dictionary<string, DXButton> buttons = new();
    /// <summary>
    /// drawnRevision of -1 marks the painted texture as stale, since it can never equal a session
    /// Revision, which starts at 0 and only grows.
    /// </summary>
    RenderTexture texture; long lastTick; int drawnRevision = -1; string drawnHover = "";
    public override WindowType Type => WindowType.None; public override bool CustomSize => true; public override bool AutomaticVisibility => false;
    public CardTutorialDialog() { HasTitle = false; HasFooter = false; HasTopBorder = false; Border = false; Movable = true; Modal = true; CacheInParent = false; Size = new Size(1120, 760);
        // The close button keeps its click handling but draws nothing of its own, so only the
        // painted artwork shows; registering it under "close" lets layout and hover tracking treat
        // it like the other buttons.
        CloseButton.DrawImage = false; CloseButton.DrawTexture = false; CloseButton.FixedSize = true; CloseButton.PixelDetect = false; CloseButton.Border = false; CloseButton.Label.LocalizedText = ""; buttons["close"] = CloseButton;
        // Copying i into n gives each lambda its own chapter index instead of the shared loop
        // variable.
        for (int i=0;i<CardTutorialContent.Lessons.Length;i++) { int n=i; Add("chapter"+i, () => Session.Select(n)); }
        // control1 and control2 seek one beat back or forward; Seek clamps, so from beat 0
        // control1 asks for -3.75 s and lands at 0.
        Add("control0", Session.TogglePlay); Add("control1", () => Session.Seek((Session.Beat-1)*CardTutorialSession.BeatSeconds)); Add("control2", () => Session.Seek((Session.Beat+1)*CardTutorialSession.BeatSeconds)); Add("control3", Session.Replay); Add("control4", Session.Practice);
        for (int i=0;i<3;i++) { int n=i; Add("answer"+i, () => Session.Answer(n)); Add("hotspot"+i, () => Session.Answer(n)); }
        Add("previous", () => Session.Select(Session.Chapter-1));
        // On the last chapter "next" hides the dialog instead of selecting a further chapter.
        Add("next", () => { if (Session.Chapter==CardTutorialContent.Lessons.Length-1) Visible=false; else Session.Select(Session.Chapter+1); });
        LayoutControls(); }
    /// <summary>
    /// A click with null event args still runs the action. Keys must be unique, because
    /// Dictionary.Add throws on a duplicate.
    /// </summary>
    void Add(string key, Action action) { var b = new DXButton{Parent=this,FixedSize=true,PixelDetect=false,DrawImage=false,DrawTexture=false,Border=false}; b.Label.LocalizedText=""; b.MouseClick += (_,e)=>{ if (e==null || e.Button==MouseButtons.Left) { action(); LayoutControls(); InvalidateParentChildCache(); } }; buttons.Add(key,b); }
    void Place(string key, Rectangle r) { buttons[key].Location=r.Location; buttons[key].Size=r.Size; }
    void LayoutControls()
    { for(int i=0;i<CardTutorialContent.Lessons.Length;i++) Place("chapter"+i,CardTutorialGeometry.Nav(Size,i)); for(int i=0;i<5;i++) Place("control"+i,CardTutorialGeometry.Control(Size,i));
      // Answer buttons and hotspots are clickable only while practicing an unsolved lesson.
      for(int i=0;i<3;i++) { Place("answer"+i,CardTutorialGeometry.Choice(Size,i)); Place("hotspot"+i,CardTutorialGeometry.PracticeHit(Size,i)); buttons["answer"+i].Visible=buttons["hotspot"+i].Visible=Session.Practicing&&!Session.Solved; }
      Place("previous",CardTutorialGeometry.Previous(Size)); buttons["previous"].Enabled=Session.Chapter>0; Place("next",CardTutorialGeometry.Next(Size)); Place("close",CardTutorialGeometry.Close(Size)); }
    /// <summary>
    /// A size change releases the texture so the next draw recreates it at the new size. The window
    /// is then centred, with its position floored at 0 when it is larger than the space available.
    /// </summary>
    public void FitToScene(Size available)
    { Size fit=CardTutorialGeometry.Fit(available); if (Size!=fit) { DisposeTexture(); Size=fit; } Location=new Point(Math.Max(0,(available.Width-Size.Width)/2),Math.Max(0,(available.Height-Size.Height)/2)); LayoutControls(); }
    /// <summary>
    /// Resetting lastTick keeps time spent hidden out of playback. Replay runs only once buttons
    /// exist, so a visibility change before they are added skips it. Hiding pauses playback.
    /// </summary>
    public override void OnVisibleChanged(bool oldValue,bool value)
    { base.OnVisibleChanged(oldValue,value); lastTick=Environment.TickCount64; if(value&&Session!=null&&buttons.Count>0){ Session.Replay(); LayoutControls(); } if(!value&&Session?.Playing==true)Session.TogglePlay(); }
    /// <summary>
    /// Example: lastTick 1000 and now 1050 gives Advance(0.05). Because lastTick is 0 before the
    /// first tick, the first tick only sets it.
    /// </summary>
    public override void Process() { base.Process(); long now=Environment.TickCount64; if(now-lastTick>=42){ if(Visible&&lastTick!=0)Session.Advance((now-lastTick)/1000d); lastTick=now; } if(Visible&&(Session.Revision!=drawnRevision||Hover()!=drawnHover))InvalidateParentChildCache(); }
    string Hover(){ foreach(var pair in buttons) if(DXControl.MouseControl==pair.Value)return pair.Key; return ""; }
    /// <summary>
    /// Every key that reaches here while visible ends up marked handled, including ones passed to
    /// the base class.
    /// </summary>
    public override void OnKeyDown(KeyEventArgs e)
    { if(!Visible||e.Handled)return; if(e.KeyCode==Keys.Space){ Session.TogglePlay(); e.Handled=true; } else if(e.KeyCode==Keys.Left){Session.Seek((Session.Beat-1)*CardTutorialSession.BeatSeconds); e.Handled=true;} else if(e.KeyCode==Keys.Right){Session.Seek((Session.Beat+1)*CardTutorialSession.BeatSeconds); e.Handled=true;} else base.OnKeyDown(e); e.Handled=true; LayoutControls(); InvalidateParentChildCache(); }
    protected override void OnBeforeChildrenDraw()
    { base.OnBeforeChildrenDraw(); string hover=Hover(); if(!texture.IsValid){texture=RenderingPipelineManager.CreateTexture(Size); drawnRevision=-1;}
      // The bitmap wraps the locked texture memory using its pitch, so the renderer draws straight
      // into the texture as premultiplied ARGB.
      if(drawnRevision!=Session.Revision||drawnHover!=hover){using TextureLock tl=RenderingPipelineManager.LockTexture(texture,TextureLockMode.WriteOnly); using var bmp=new Bitmap(Size.Width,Size.Height,tl.Pitch,System.Drawing.Imaging.PixelFormat.Format32bppPArgb,tl.DataPointer); using var g=Graphics.FromImage(bmp); renderer.Draw(g,Size,Session,hover); drawnRevision=Session.Revision; drawnHover=hover;}
      PresentTexture(texture,Parent,DisplayArea,Color.White,this); }
    /// <summary>
    /// Forcing drawnRevision to -1 makes the next draw repaint text in the new language.
    /// </summary>
    public override void OnLanguageChanged() { base.OnLanguageChanged(); renderer.RefreshLanguage(); drawnRevision=-1; InvalidateParentChildCache(); }
    public override void DisposeTexture() { if(texture.IsValid)RenderingPipelineManager.ReleaseTexture(texture); texture=default; drawnRevision=-1; base.DisposeTexture(); }
    protected override void Dispose(bool disposing) { if(disposing)renderer?.Dispose(); base.Dispose(disposing); }
}

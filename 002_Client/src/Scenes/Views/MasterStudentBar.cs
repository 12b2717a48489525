/*
 * Shows a single-line bar centred at the top of the viewport with the partner's name, level, map
 * and coordinates. UpdatePresence hides it for observers and when the partner is missing or
 * offline. LayoutForViewport sizes it to the text, capped at the viewport width minus side
 * margins, so longer text ends in an ellipsis. The last viewport is remembered so a language
 * change can lay the bar out again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Library;
using Library.Network.ServerPackets;

namespace Client.Scenes.Views;

public sealed class MasterStudentBar:DXLabel
{
    private const int SideMargin=7;
    public const int TopMargin=7;
    private Size _lastViewport;
    public MasterStudentBar()
    {
        // The previous font is disposed after the Tahoma font replaces it.
        Font font=Font;Font=new Font("Tahoma",8F,FontStyle.Regular);font.Dispose();AutoSize=false;
        DrawFormat=TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis;
        ForeColour=Color.White;BackColour=Color.FromArgb(30,60,120);Outline=true;OutlineColour=Color.Black;Border=false;DropShadow=false;IsControl=false;PassThrough=true;Sort=false;CacheInParent=false;Opacity=1;Visible=false;
    }
    public void UpdatePresence(MasterStudentPresence presence,bool observer,Size viewport)
    {
        ClientMasterStudentInfo partner=presence?.Partner;
        bool visible=!observer&&partner?.Online==true;
        // The invariant culture keeps the numbers in the same format whatever the player's locale
        // is.
        LocalizedText=visible?string.Format(System.Globalization.CultureInfo.InvariantCulture,"{0} - Level {1} - {2} ({3}, {4})",partner!.Name,partner.Level,partner.MapName,partner.X,partner.Y):string.Empty;
        Visible=visible;LayoutForViewport(viewport);
    }
    public override void OnLanguageChanged(){base.OnLanguageChanged();LayoutForViewport(_lastViewport);}
    public void LayoutForViewport(Size viewport)
    {
        _lastViewport=viewport;
        // Width is the text width capped at the viewport minus 14, never below 1; e.g. viewport
        // 300 and text 320 gives 286.
        Size text=GetSize(Text,Font,Outline,PaddingBottom);Size=new Size(Math.Min(text.Width,Math.Max(1,viewport.Width-(SideMargin*2))),text.Height);
        Location=new Point(Math.Max(0,(viewport.Width-Size.Width)/2),TopMargin);
    }
}

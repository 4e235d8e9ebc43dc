/*
 * A focusable rounded tile that shows a glyph, a title, a description and a "Vybráno" marker. Its
 * look follows the Selected field, which is read at each paint. Clicks on any child label are
 * routed to the tile's own click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarteFen
{
 /// <summary>Kulatá kachle s předvolbou v dialogu nového projektu.</summary>
 public class ProjectPresetTile:RoundPanel
 {
  public bool Selected;
  readonly Label marker,icon;
  public Color LightIconColor,DarkIconColor;
  public ProjectPresetTile(string title,string description,string glyph)
  {
   Radius=16;TabStop=true;SetStyle(ControlStyles.Selectable,true);
   // Space triggers the same click as the mouse, and SuppressKeyPress stops further handling of
   // the key.
   KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Space){OnClick(EventArgs.Empty);e.SuppressKeyPress=true;}};
   Cursor=Cursors.Hand;Padding=new Padding(18);
   icon=new Label{Text=glyph,Font=new Font("Segoe MDL2 Assets",20f),ForeColor=Theme.Link,Location=new Point(16,16),Size=new Size(44,34),BackColor=Color.Transparent};
   var name=new Label{Text=title,Font=new Font("Segoe UI",13f,FontStyle.Bold),ForeColor=Theme.Ink,Location=new Point(16,59),Size=new Size(180,28),BackColor=Color.Transparent};
   var detail=new Label{Text=description,Font=new Font("Segoe UI",9f),ForeColor=Theme.Muted,Location=new Point(16,91),Size=new Size(180,45),BackColor=Color.Transparent};
   marker=new Label{Text="Vybráno",ForeColor=Theme.Link,Font=new Font("Segoe UI",9f),BackColor=Color.Transparent,TextAlign=ContentAlignment.MiddleRight};
   Controls.Add(icon);Controls.Add(name);Controls.Add(detail);Controls.Add(marker);
   foreach(Control c in Controls)c.Click+=(s,e)=>OnClick(e);
   // Keeps the marker 90 pixels from the right edge and sizes the text labels to the tile width
   // minus 32, at least 20.
   Resize+=(s,e)=>{marker.SetBounds(Width-90,18,73,25);name.Width=detail.Width=Math.Max(20,Width-32);};
  }
  protected override void OnPaint(PaintEventArgs e)
  {
   // Colours are chosen only while painting, so a change to Selected shows after a repaint; an
   // empty icon colour keeps the current one.
   Surface=Selected?Theme.Selection:Theme.Card;
   BorderColor=Selected?Theme.Accent:Theme.Line;
   marker.Visible=Selected;
   var color=Theme.Dark?DarkIconColor:LightIconColor;
   if(!color.IsEmpty)icon.ForeColor=color;
   base.OnPaint(e);
  }
 }
}

/*
 * Draws a clickable, focusable profile card with a shaped background, an accent circle holding the
 * name's initial, and two text lines beside it. Mouse enter and leave flip a hover flag and
 * repaint. Return, Space and PerformClick all raise Click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarteFen;
public class ProfileBadge : Control {
 public string ProfileName="Jan"; public string SecondaryText="Místní správce"; public bool Active; bool hover;
 /// <summary>
 /// User painting with double buffering avoids flicker, and Selectable plus TabStop let the badge
 /// take keyboard focus so OnKeyDown receives keys.
 /// </summary>
 public ProfileBadge(){SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,true);Cursor=Cursors.Hand;TabStop=true;}
 public void PerformClick()=>OnClick(EventArgs.Empty);
 protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
 protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
 protected override void OnKeyDown(KeyEventArgs e){if(e.KeyCode==Keys.Return||e.KeyCode==Keys.Space)OnClick(EventArgs.Empty);base.OnKeyDown(e);}
 protected override void OnPaint(PaintEventArgs e){
  var g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;g.Clear(Theme.Card);
  // The background uses the selection colour when Active or hovered, otherwise the hover colour.
  // The shape is one pixel short of Width and Height.
  using(var path=RoundPanel.Shape(new Rectangle(0,0,Width-1,Height-1),13))using(var b=new SolidBrush((Active||hover)?Theme.Selection:Theme.Hover))g.FillPath(b,path);
  using(var b=new SolidBrush(Theme.Accent))g.FillEllipse(b,12,(Height-38)/2,38,38);
  // The initial is the first character upper-cased, and a blank or whitespace name shows "R".
  using(var f=new Font("Segoe UI",13,FontStyle.Bold))TextRenderer.DrawText(g,string.IsNullOrWhiteSpace(ProfileName)?"R":ProfileName.Substring(0,1).ToUpperInvariant(),f,new Rectangle(12,(Height-38)/2,38,38),Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
  // Text starts at x=60, right of the 38-pixel circle at x=12. Name and subtitle stack 22 pixels
  // apart inside a 42-pixel block centred vertically.
  using(var f=new Font("Segoe UI",10,FontStyle.Bold))TextRenderer.DrawText(g,ProfileName,f,new Rectangle(60,(Height-42)/2,Width-70,22),Theme.Ink,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
  using(var f=new Font("Segoe UI",8))TextRenderer.DrawText(g,SecondaryText,f,new Rectangle(60,(Height-42)/2+22,Width-70,20),Theme.Muted,TextFormatFlags.VerticalCenter);
 }
}

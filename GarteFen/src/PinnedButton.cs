/*
 * Two controls for pinned projects: a button that tells a left-button drag from a click, and a
 * panel that stacks those buttons vertically. The panel scrolls them with a themed scroll bar and
 * draws an insertion line at the Marker y position.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GarteFen
{
 /// <summary>Tlačítko přichyceného projektu; přetažení se od kliknutí odliší systémovým prahem pro tažení.</summary>
 public class PinnedButton:NiceButton
 {
  public string ProjectId; public Action<PinnedButton> StartDrag;
  Point start; bool dragged,pressed;
  protected override void OnMouseDown(MouseEventArgs e){start=e.Location;pressed=e.Button==MouseButtons.Left;dragged=false;base.OnMouseDown(e);}
  protected override void OnMouseMove(MouseEventArgs e)
  {
   base.OnMouseMove(e);
   if(!pressed || e.Button!=MouseButtons.Left || dragged || StartDrag==null)return;
   Size threshold=SystemInformation.DragSize;
   // Movement inside the system drag rectangle centred on the press point is still a click.
   // Leaving it fires StartDrag once per press and suppresses the Click that follows.
   if(new Rectangle(start.X-threshold.Width/2,start.Y-threshold.Height/2,threshold.Width,threshold.Height).Contains(e.Location))return;
   dragged=true;StartDrag(this);
  }
  protected override void OnMouseUp(MouseEventArgs e){pressed=false;base.OnMouseUp(e);}
  protected override void OnClick(EventArgs e){if(!dragged)base.OnClick(e);}
  /// <summary>
  /// Resetting dragged lets Enter or Space click again after an earlier drag.
  /// </summary>
  protected override void OnKeyDown(KeyEventArgs e){if(e.KeyCode==Keys.Return || e.KeyCode==Keys.Space)dragged=false;base.OnKeyDown(e);}
 }
 /// <summary>Svislý seznam přichycených projektů s posuvníkem a značkou místa vložení při přetahování.</summary>
 public class PinnedList:Panel
 {
  int offset;bool arranging;
  readonly ThemedScrollBar bar=new ThemedScrollBar();
  public int Marker=-1;
  public PinnedList(){Controls.Add(bar);bar.ValueChanged+=(s,e)=>{offset=bar.Value;Arrange();};}
  public void ScrollPins(int delta){bar.MoveWheel(delta);}
  public void Arrange()
  {
   // The flag stops re-entry, since the bar's ValueChanged handler calls Arrange while bounds are
   // being set.
   if(arranging || bar==null)return;
   arranging=true;
   try
   {
    var buttons=Controls.OfType<PinnedButton>().ToArray();
    // Row pitch is the button height plus a 5-pixel gap: a 200-pixel panel with 34-pixel buttons
    // fits 200/39 = 5 rows, and the rest are hidden.
    int itemHeight=buttons.Length==0?39:buttons[0].Height+5;
    int visible=Math.Max(1,Height/itemHeight);
    bar.Configure(buttons.Length,visible,offset);
    offset=bar.Value;
    bool overflow=bar.Maximum>0;bar.Visible=overflow;
    bar.SetBounds(Math.Max(0,Width-14),0,14,Height);
    for(int i=0;i<buttons.Length;i++)
    {
     buttons[i].SetBounds(0,(i-offset)*itemHeight,Math.Max(1,Width-(overflow?14:0)),itemHeight-5);
     buttons[i].Visible=i>=offset && i<offset+visible;
    }
   }finally{arranging=false;}
  }
  protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);Arrange();}
  protected override void OnMouseWheel(MouseEventArgs e){ScrollPins(e.Delta);base.OnMouseWheel(e);}
  public void Mark(int y){Marker=y;Invalidate();}
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(Marker>=0){using(Pen p=new Pen(Theme.Accent,2))e.Graphics.DrawLine(p,2,Marker,Math.Max(3,ClientSize.Width-20),Marker);}}
 }
}

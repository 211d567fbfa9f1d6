/*
 * Renders window and button artwork with GDI+ and uploads it to a render texture. ObsidianCanvas
 * calls its Paint delegate on a transparent bitmap, copies the pixels into a texture, and repaints
 * only when marked dirty by a resize or InvalidateArtwork; otherwise it presents the cached
 * texture. ObsidianButton draws itself through such a canvas child and invalidates it on hover,
 * press and label changes. ObsidianWindowSkin attaches a framed canvas, a replacement close button
 * or flat tabs to an existing window.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using Client.Controls;
using Client.Envir;
using Library;
using Shared.Rendering;
namespace Client.Scenes.Views;

sealed class ObsidianCanvas:DXControl
{
 public Action<Graphics,Size> Paint{get;set;}
 bool dirty=true; RenderTexture artwork;
 internal void InvalidateArtwork(){dirty=true;}
 internal ObsidianCanvas(){DrawTexture=false;IsControl=false;PassThrough=true;}
 public override void OnSizeChanged(Size oldValue,Size newValue){base.OnSizeChanged(oldValue,newValue);dirty=true;}
 protected override void DrawControl()
 {
  if(Size.Width<1||Size.Height<1)return;
  // dirty starts true, so the first draw always paints; an invalid texture also forces a repaint.
  if(dirty || !artwork.IsValid)
  {
   using Bitmap b=new(Size.Width,Size.Height,PixelFormat.Format32bppArgb);
   using(var g=Graphics.FromImage(b)){g.Clear(Color.Transparent);ObsidianDrawing.Configure(g);Paint?.Invoke(g,Size);}
   // Releases the previous texture before creating one at the current size.
   if(artwork.IsValid)RenderingPipelineManager.ReleaseTexture(artwork);
   artwork=RenderingPipelineManager.CreateTexture(Size,RenderTextureFormat.ARGB,RenderTextureUsage.Dynamic,RenderTexturePool.Managed);
   var data=b.LockBits(new(Point.Empty,Size),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
   try
   {
    // Copies one row at a time through a 4-bytes-per-pixel buffer because the bitmap stride and
    // the texture pitch may differ.
    byte[] row=new byte[Size.Width*4];
    using(var l=RenderingPipelineManager.LockTexture(artwork,TextureLockMode.Discard))
    for(int y=0;y<Size.Height;y++)
    {
     Marshal.Copy(IntPtr.Add(data.Scan0,y*data.Stride),row,0,row.Length);
     Marshal.Copy(row,0,IntPtr.Add(l.DataPointer,y*l.Pitch),row.Length);
    }
   }
   finally{b.UnlockBits(data);}
   // Cleared only after a full upload, so a failed copy leaves the canvas dirty and it is painted
   // again on the next draw.
   dirty=false;
  }
  PresentTexture(artwork,Parent,DisplayArea,Color.White,this);
 }
 protected override void Dispose(bool disposing){if(disposing&&artwork.IsValid){RenderingPipelineManager.ReleaseTexture(artwork);artwork=default;}base.Dispose(disposing);}
}

sealed class ObsidianButton:DXButton
{
 internal bool Primary{get;set;}
 internal bool Quiet{get;set;}
 internal bool Selected{get;set;}
 internal string Symbol{get;set;}
 readonly ObsidianCanvas art;
 internal ObsidianButton()
 {
  Index=-1;DrawTexture=false;Border=false;Label.Visible=false;PixelDetect=false;
  art=new(){Parent=this,Paint=Paint};
  // The canvas follows the button's size, and hover, press and label changes mark it dirty because
  // Paint reads those states.
  SizeChanged+=(_,_)=>art.Size=Size;MouseEnter+=(_,_)=>art.InvalidateArtwork();MouseLeave+=(_,_)=>art.InvalidateArtwork();
  PressedChanged+=(_,_)=>art.InvalidateArtwork();Label.TextChanged+=(_,_)=>art.InvalidateArtwork();
 }
 internal void RefreshArtwork()=>art.InvalidateArtwork();
 private void Paint(Graphics g,Size size)
 {
  bool hover=MouseControl==this || Pressed;
  var outer=new Rectangle(0,0,size.Width,size.Height);
  if(!Quiet)
  {
   ObsidianDrawing.Gradient(g,outer,Primary?Color.FromArgb(98,79,46):hover?Color.FromArgb(58,50,35):Color.FromArgb(45,40,30),Primary?Color.FromArgb(58,48,32):Color.FromArgb(26,27,22));
   using var p=new Pen(Selected||Primary?Color.FromArgb(171,140,80):ObsidianDrawing.Edge);g.DrawRectangle(p,0,0,size.Width-1,size.Height-1);
  }
  else if(Selected)
  {
   ObsidianDrawing.Gradient(g,outer,Color.FromArgb(95,75,45,24),Color.Transparent,true);
   ObsidianDrawing.Fill(g,new Rectangle(0,0,2,size.Height),ObsidianDrawing.Gold);
  }
  if(!string.IsNullOrEmpty(Symbol))
   ObsidianDrawing.Icon(g,Symbol,new RectangleF(Quiet?8:Math.Max(0,(size.Width-16)/2),Math.Max(0,(size.Height-16)/2),16,16),hover?ObsidianDrawing.Gold:Color.FromArgb(186,167,123));
  if(!string.IsNullOrEmpty(Label.Text))
  {
   // Quiet buttons with an icon start their text at 31, clear of the icon; the "×" label is drawn
   // at size 21 instead of 11.
   int left=Quiet && !string.IsNullOrEmpty(Symbol)?31:4;bool close=Label.Text=="×";
   // Text wider than the remaining space gets a box of double height.
   bool tall=Quiet&&!string.IsNullOrEmpty(Symbol)&&g.MeasureString(Label.Text,ObsidianDrawing.CachedFont(11f)).Width>size.Width-left-4;
   int h=(int)Math.Ceiling(ObsidianDrawing.CachedFont(close?21:11).GetHeight(g))*(tall?2:1);
   ObsidianDrawing.TextAt(g,Label.Text,new Rectangle(left,Math.Max(0,(size.Height-h)/2),size.Width-left-4,h),Enabled?Selected||Primary?ObsidianDrawing.Gold:ObsidianDrawing.Muted:Color.Gray,close?21:11,false,!Quiet||size.Width<40,false,false,tall);
  }
 }
 /// <summary>
 /// Left empty so no library image is drawn; the button's look comes only from the canvas.
 /// </summary>
 protected override void DrawMirTexture(){}
}

static class ObsidianWindowSkin
{
 internal static ObsidianCanvas Frame(DXControl root,string title,string overline)
 {
  var art=new ObsidianCanvas{Parent=root,Size=root.Size,Paint=(g,s)=>{ObsidianDrawing.Frame(g,new(Point.Empty,s),45);ObsidianDrawing.Header(g,s,overline,title);}};
  root.Controls.Remove(art);root.Controls.Insert(0,art);root.DrawTexture=false;root.Border=false;return art;
 }
 internal static ObsidianButton Close(DXControl root,DXButton previous)
 {
  previous.Visible=false;var close=new ObsidianButton{Parent=root,Quiet=true,Size=new(24,24),Location=new(root.Size.Width-45,31),Label={Text="×"},Hint="Close"};
  close.MouseClick+=(_,_)=>root.Visible=false;return close;
 }
 internal static void Tabs(DXControl root)
 {
  // Iterates a snapshot of Controls and recurses into every child, so tabs nested at any depth are
  // flattened.
  foreach(var child in root.Controls.ToArray())
  {
   if(child is DXTab tab)
   {
    tab.DrawTexture=false;tab.DrawOtherBorder=false;tab.Border=false;tab.TabButton.ObsidianFlat=true;tab.TabButton.LibraryFile=LibraryFile.None;tab.TabButton.Index=-1;
    tab.TabButton.Label.Font=ObsidianDrawing.Font(11f);tab.TabButton.Label.Outline=false;tab.TabButton.Label.Gradient=false;
   }
   Tabs(child);
  }
 }
}

/*
 * GDI+ helpers that paint the Obsidian look: shared colours, a font family chosen once when the
 * type loads, gradients, frames, headers, bars, orbs, slots and icons drawn on a 16-unit grid.
 * Each helper draws on the caller's Graphics, disposes the brushes and pens it makes, and restores
 * any smoothing, clip or transform state it changes. Configure sets high-quality modes and is left
 * to the caller. Fonts from CachedFont are kept for the life of the process and never disposed
 * here, so callers must not dispose them.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
namespace Client.Scenes.Views;

internal static class ObsidianDrawing
{
 internal static readonly Color Gold=Color.FromArgb(214,182,110),Muted=Color.FromArgb(158,146,122),Text=Color.FromArgb(222,214,196),Edge=Color.FromArgb(96,80,52);
 static readonly Color Rule=Color.FromArgb(85,118,96,59),Bronze=Color.FromArgb(133,110,72);
 static readonly string Family=Probe();
 static readonly Dictionary<(float,bool),Font> fonts=new();
 /// <summary>
 /// GDI+ substitutes another family for a missing font, so the resolved name is checked and DejaVu
 /// Sans used when Inter isn't installed.
 /// </summary>
 static string Probe(){using var f=new Font("Inter",11f,FontStyle.Regular,GraphicsUnit.Pixel);return f.FontFamily.Name.StartsWith("Inter")?f.FontFamily.Name:"DejaVu Sans";}

 internal static void Configure(Graphics g){g.SmoothingMode=SmoothingMode.AntiAlias;g.PixelOffsetMode=PixelOffsetMode.HighQuality;g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;}
 internal static void Gradient(Graphics g,Rectangle r,Color from,Color to,bool horizontal=false)
 {
  if(r.Width<1||r.Height<1)return;
  // The brush rectangle extends one pixel past each side of the fill, so edge pixels don't pick up
  // the gradient's wrapped colour.
  using var b=new LinearGradientBrush(new Rectangle(r.X-1,r.Y-1,r.Width+2,r.Height+2),from,to,horizontal?LinearGradientMode.Horizontal:LinearGradientMode.Vertical);g.FillRectangle(b,r);
 }
 internal static void Fill(Graphics g,Rectangle r,Color colour){using var b=new SolidBrush(colour);g.FillRectangle(b,r);}
 internal static void Line(Graphics g,int x1,int y1,int x2,int y2,Color? colour=null)
 {
  // Smoothing is off while drawing so 1 px lines stay crisp, then restored; the default colour is
  // Rule.
  var s=g.SmoothingMode;g.SmoothingMode=SmoothingMode.None;using(var p=new Pen(colour??Rule))g.DrawLine(p,x1,y1,x2,y2);g.SmoothingMode=s;
 }
 internal static Font CachedFont(float size,bool bold=false)
 {
  // Fonts are cached by size and boldness; italic fonts come only from Font and aren't cached.
  if(!fonts.TryGetValue((size,bold),out var f))fonts[(size,bold)]=f=Font(size,bold);return f;
 }
 /// <summary>
 /// Sizes are in pixels and at least 1.
 /// </summary>
 internal static Font Font(float size,bool bold=false,bool italic=false)=>new(Family,Math.Max(1f,size),(bold?FontStyle.Bold:0)|(italic?FontStyle.Italic:0),GraphicsUnit.Pixel);
 internal static void TextAt(Graphics g,string text,Rectangle bounds,Color colour,float size,bool bold=false,bool centre=false,bool right=false,bool p9=false,bool wrap=false)
 {
  if(string.IsNullOrEmpty(text)||bounds.Width<1||bounds.Height<1)return;
  // Unwrapped text is one line centred vertically in a box 1.5 lines tall; with bounds 30 high and
  // a 12 px line, it starts 9 px down.
  var font=CachedFont(size,bold);float h=font.GetHeight(g);RectangleF r=wrap?bounds:new RectangleF(bounds.X,bounds.Y+(bounds.Height-h)/2,bounds.Width,h*1.5f);
  // LineLimit shows only whole lines; wrapped text is trimmed at a word and single lines at a
  // character, both with an ellipsis.
  using var f=new StringFormat(StringFormatFlags.LineLimit){Alignment=centre?StringAlignment.Center:right?StringAlignment.Far:StringAlignment.Near,Trimming=wrap?StringTrimming.EllipsisWord:StringTrimming.EllipsisCharacter};
  // Newlines become spaces unless wrapping, to keep a single line.
  using var b=new SolidBrush(colour);g.DrawString(wrap?text:text.Replace('\n',' '),font,b,r,f);
 }
 internal static void Frame(Graphics g,Rectangle bounds,int header)
 {
  Gradient(g,bounds,Color.FromArgb(246,24,24,21),Color.FromArgb(246,12,13,11));
  // The header shade stays inside the border and fades from near-opaque black to transparent.
  int h=Math.Min(header,bounds.Height-2);
  if(h>0)Gradient(g,new Rectangle(bounds.X+1,bounds.Y+1,bounds.Width-2,h),Color.FromArgb(250,9,9,8),Color.FromArgb(0,9,9,8));
  Line(g,bounds.X+1,bounds.Y+1,bounds.Right-2,bounds.Y+1,Color.FromArgb(90,Gold));
  // Width - 1 and Height - 1 because DrawRectangle covers one pixel more than its size.
  using(var p=new Pen(Bronze))g.DrawRectangle(p,bounds.X,bounds.Y,bounds.Width-1,bounds.Height-1);
  using(var p=new Pen(Color.FromArgb(28,255,236,190)))g.DrawRectangle(p,bounds.X+1,bounds.Y+1,bounds.Width-3,bounds.Height-3);
 }
 internal static void Header(Graphics g,Size size,string overline,string title)
 {
  // Header layout is fixed: the uppercased overline at y 12, the gold title at y 26, and a rule at
  // y 76 fading from left to right.
  TextAt(g,overline?.ToUpperInvariant(),new Rectangle(20,12,size.Width-90,13),Muted,10);
  TextAt(g,title,new Rectangle(20,26,size.Width-100,30),Gold,21,true);
  using var b=new LinearGradientBrush(new Rectangle(19,0,Math.Max(2,size.Width-38),1),Color.FromArgb(150,Gold),Color.FromArgb(20,Gold),LinearGradientMode.Horizontal);g.FillRectangle(b,20,76,size.Width-40,1);
 }
 internal static void Progress(Graphics g,Rectangle r,double fraction,Color? colour)
 {
  if(r.Width<1||r.Height<1)return;
  Fill(g,r,Color.FromArgb(220,30,28,24));
  // NaN counts as 0 and the fraction is clamped to 0..1; width 100 at 0.456 fills 46 px, and under
  // 1 px leaves only the empty track.
  int w=(int)Math.Round(r.Width*(double.IsNaN(fraction)?0:Math.Max(0,Math.Min(1,fraction))));if(w<1)return;
  // The gradient starts a fifth of the way from c toward white in each channel, so red 100 starts
  // at 131.
  var c=colour??Gold;Gradient(g,new Rectangle(r.X,r.Y,w,r.Height),Color.FromArgb(c.A,c.R+(255-c.R)/5,c.G+(255-c.G)/5,c.B+(255-c.B)/5),c);
 }
 internal static void Orb(Graphics g,Rectangle r,double fraction,bool mana)
 {
  var f=double.IsNaN(fraction)?0:Math.Max(0,Math.Min(1,fraction));
  using var path=new GraphicsPath();path.AddEllipse(r);
  using(var b=new SolidBrush(Color.FromArgb(235,14,13,12)))g.FillPath(b,path);
  // Fill is clipped to the ellipse and rises from the bottom; height 80 at 0.25 puts the top 20 px
  // above the bottom. The previous clip is restored after.
  var clip=g.Clip;g.SetClip(path,CombineMode.Intersect);int top=r.Bottom-(int)Math.Round(r.Height*f);
  Gradient(g,new Rectangle(r.X,top,r.Width,r.Bottom-top),mana?Color.FromArgb(70,125,205):Color.FromArgb(200,52,42),mana?Color.FromArgb(18,38,92):Color.FromArgb(88,14,12));
  using(var b=new SolidBrush(Color.FromArgb(mana?22:18,255,255,255)))g.FillEllipse(b,r.X+r.Width*.22f,r.Y+r.Height*.08f,r.Width*.56f,r.Height*.3f);
  g.Clip=clip;clip.Dispose();
  using(var p=new Pen(Bronze,2f))g.DrawEllipse(p,r.X+1,r.Y+1,r.Width-2,r.Height-2);
  using(var p=new Pen(Color.FromArgb(110,Gold)))g.DrawEllipse(p,r.X+3,r.Y+3,r.Width-6,r.Height-6);
 }
 internal static void Slot(Graphics g,Rectangle r)
 {
  Gradient(g,r,Color.FromArgb(240,8,8,7),Color.FromArgb(240,22,21,18));
  Line(g,r.X,r.Y,r.Right-1,r.Y,Color.FromArgb(200,0,0,0));Line(g,r.X,r.Y,r.X,r.Bottom-1,Color.FromArgb(200,0,0,0));
  Line(g,r.X,r.Bottom-1,r.Right-1,r.Bottom-1,Color.FromArgb(110,Bronze));Line(g,r.Right-1,r.Y,r.Right-1,r.Bottom-1,Color.FromArgb(110,Bronze));
 }
 internal static void Icon(Graphics g,string name,RectangleF bounds,Color? colour=null)
 {
  if(bounds.Width<1||bounds.Height<1)return;
  // Icons are drawn on a 16 x 16 grid scaled to the shorter side and centred; 32 x 24 bounds give
  // scale 1.5 and a 4 px left offset. Graphics state is saved and restored.
  var s=g.Save();float k=Math.Min(bounds.Width,bounds.Height)/16f;
  g.TranslateTransform(bounds.X+(bounds.Width-16*k)/2,bounds.Y+(bounds.Height-16*k)/2);g.ScaleTransform(k,k);g.SmoothingMode=SmoothingMode.AntiAlias;
  using var p=new Pen(colour??Gold,1.5f){StartCap=LineCap.Round,EndCap=LineCap.Round,LineJoin=LineJoin.Round};using var b=new SolidBrush(colour??Gold);using var path=new GraphicsPath();
  PointF P(float x,float y)=>new(x,y);
  void Poly(bool fill,params PointF[] pts){if(fill)g.FillPolygon(b,pts);else g.DrawPolygon(p,pts);}
  // Draws n evenly spaced spokes from radius r1 to r2 around the grid centre (8, 8).
  void Rays(float r1,float r2,int n){for(int i=0;i<n;i++){double a=i*Math.PI*2/n;g.DrawLine(p,8+r1*(float)Math.Cos(a),8+r1*(float)Math.Sin(a),8+r2*(float)Math.Cos(a),8+r2*(float)Math.Sin(a));}}
  // Names match case-insensitively; null or unknown names draw the filled diamond.
  switch(name?.ToLowerInvariant())
  {
   case "person":g.DrawEllipse(p,5,1.5f,6,6);g.DrawArc(p,2.5f,9.5f,11,11,180,180);break;
   case "bag":g.DrawRectangle(p,2.5f,5.5f,11,9);g.DrawArc(p,5,1.5f,6,7,180,180);g.DrawLine(p,6,9,10,9);break;
   case "magic":Poly(true,P(8,1),P(9.6f,6.4f),P(15,8),P(9.6f,9.6f),P(8,15),P(6.4f,9.6f),P(1,8),P(6.4f,6.4f));g.FillEllipse(b,12,1.5f,2.5f,2.5f);break;
   case "book":Poly(false,P(1.5f,3),P(8,4.5f),P(8,14),P(1.5f,12.5f));Poly(false,P(14.5f,3),P(8,4.5f),P(8,14),P(14.5f,12.5f));break;
   case "mail":g.DrawRectangle(p,1.5f,3.5f,13,9);g.DrawLines(p,new[]{P(1.5f,3.5f),P(8,9),P(14.5f,3.5f)});break;
   case "swords":g.DrawLine(p,2,2,13,13);g.DrawLine(p,14,2,3,13);g.DrawLine(p,2.5f,10.5f,5.5f,13.5f);g.DrawLine(p,10.5f,13.5f,13.5f,10.5f);break;
   case "map":Poly(false,P(1.5f,3),P(5.5f,1.5f),P(10.5f,3),P(14.5f,1.5f),P(14.5f,13),P(10.5f,14.5f),P(5.5f,13),P(1.5f,14.5f));g.DrawLine(p,5.5f,1.5f,5.5f,13);g.DrawLine(p,10.5f,3,10.5f,14.5f);break;
   case "paw":g.FillEllipse(b,4.5f,8,7,6);foreach(var (x,y) in new[]{(1.2f,5f),(4.5f,1.8f),(8.5f,1.8f),(11.8f,5f)})g.FillEllipse(b,x,y,3,3.6f);break;
   case "coin":g.DrawEllipse(p,1.5f,1.5f,13,13);g.DrawEllipse(p,5,5,6,6);break;
   case "menu":for(int y=4;y<=12;y+=4)g.DrawLine(p,2,y,14,y);break;
   case "gear":g.DrawEllipse(p,3.5f,3.5f,9,9);g.DrawEllipse(p,6.3f,6.3f,3.4f,3.4f);Rays(5f,7.3f,8);break;
   case "pin":path.AddArc(3.5f,1.5f,9,9,135,270);path.AddLine(11.2f,9.2f,8,14.8f);path.CloseFigure();g.DrawPath(p,path);g.FillEllipse(b,6.5f,4.5f,3,3);break;
   case "sun":g.FillEllipse(b,4.5f,4.5f,7,7);Rays(5.3f,7.4f,8);break;
   case "skull":g.DrawEllipse(p,2.5f,1.5f,11,10);g.DrawRectangle(p,5.5f,11,5,3.5f);g.FillEllipse(b,4.6f,5,2.8f,2.8f);g.FillEllipse(b,8.6f,5,2.8f,2.8f);break;
   case "crown":Poly(true,P(2,12),P(1.5f,4),P(5,7.5f),P(8,2.5f),P(11,7.5f),P(14.5f,4),P(14,12));g.DrawLine(p,2,14.5f,14,14.5f);break;
   case "shield":Poly(false,P(8,1.5f),P(14,3.5f),P(13.5f,9),P(8,15),P(2.5f,9),P(2,3.5f));g.DrawLine(p,8,4,8,12.5f);break;
   case "drop":path.AddArc(3.5f,6,9,9,-30,240);path.AddLine(4.1f,8.25f,8,1.5f);path.CloseFigure();g.FillPath(b,path);break;
   default:Poly(true,P(8,4),P(12,8),P(8,12),P(4,8));break;
  }
  g.Restore(s);
 }
}

/*
 * Holds the shared drawing layer for full-pad overlays: art-to-device scaling, trigger fills and
 * stick caps. Subclasses supply the bumper and case shapes. After the static image is painted,
 * small bitmaps of the trigger areas are cached. Each frame, a trigger fill restores the area
 * under it, paints the level, then puts the shell back on top.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using CyviRio.Engine;
namespace CyviRio.App {
// One geometry layer for the pad renderers.
abstract class OverlayGamepadRenderer:OverlayRenderer {
	/// <summary>
	/// 600 art units × ArtScale .40 gives 240 wide; 188/.40 gives an art height of 470.
	/// </summary>
	public static readonly SizeF Size=new(240,188);
	protected const float ArtScale=.40f;
	protected const byte TriggerPressed=30;
	protected const float CapR=33f;
	internal const float StickWellR=54;
	protected const float SvgHairline=3.5f;	// 0.0875*40
	protected const float Rim=1.6f;
	const float PatchMargin=3f;
	/// <summary>
	/// The distance a cap centre can move from the well centre before its edge reaches the well
	/// rim.
	/// </summary>
	protected float Travel=>StickWellR-_capR;
	readonly float _top,_capScale,_capR;
	readonly Font _message;
	readonly GraphicsPath _pill;
	readonly SolidBrush _solid;
	readonly OverlayStickParts.Trail[] _trails = [new(), new()];
	public override bool Animating=>Look.TrailOnFullPad&&OverlayStickParts.Trail.AnyFading(_trails);
	Bitmap _ltUnder,_rtUnder,_ltPatch,_rtPatch;
	Rectangle _ltAt,_rtAt;
	protected OverlayGamepadRenderer(OverlayOptions options,float scale,float top,RectangleF pill,
		float capScale=1):base(options,scale,7f/3) {
		_top=top;_capScale=capScale;_capR=Look.CapRadius(CapR);
		_message=UiFont(26);_pill=OverlayShapes.Round(pill,pill.Height/2);
		_solid=new SolidBrush(Color.FromArgb(255,Look.Backing));
	}
	/// <summary>
	/// Scales art units to .40, then shifts art y=_top to the top edge.
	/// </summary>
	protected override void Transform(Graphics g) {g.ScaleTransform(ArtScale,ArtScale);g.TranslateTransform(0,-_top);}
	protected void Solid(Graphics g,GraphicsPath piece) {g.FillPath(_solid,piece);}
	protected abstract void DrawBumpers(Graphics g);
	protected abstract void DrawCase(Graphics g);
	protected void DrawShell(Graphics g) {DrawBumpers(g);DrawCase(g);}
	protected void DrawTriggers(Graphics g,GraphicsPath lt,GraphicsPath rt) {
		Solid(g,lt);Look.Trigger(g,lt);Solid(g,rt);Look.Trigger(g,rt);
	}
	/// <summary>
	/// The left area is the right box mirrored about x=600-x. The "under" bitmaps hold triggers
	/// only, and the patches hold the shell that overlaps them. Any previous set is disposed first.
	/// </summary>
	protected void KeepTriggerPatches(RectangleF rightTrigger,GraphicsPath lt,GraphicsPath rt) {
		foreach(var patch in new Bitmap[] { _ltUnder,_rtUnder,_ltPatch,_rtPatch}) patch?.Dispose();
		var local=RectangleF.Inflate(rightTrigger,PatchMargin,PatchMargin);
		_ltAt=DeviceRect(RectangleF.FromLTRB(600-local.Right,local.Top,600-local.Left,
			local.Bottom));
		_rtAt=DeviceRect(local);
		_ltUnder=Patch(_ltAt,pg=>DrawTriggers(pg,lt,rt));
		_rtUnder=Patch(_rtAt,pg=>DrawTriggers(pg,lt,rt));
		_ltPatch=Patch(_ltAt,DrawShell);_rtPatch=Patch(_rtAt,DrawShell);
	}
	/// <summary>
	/// Maps art units to device pixels. The box is widened by one pixel on each side and clamped at
	/// 0 on the left and top. With Scale 1, art x 100 gives 100*.4=40, so the left edge is 39.
	/// </summary>
	Rectangle DeviceRect(RectangleF r) {
		float scale=Scale*ArtScale;
		return Rectangle.FromLTRB(Math.Max(0,(int)Math.Floor(r.Left*scale)-1),
			Math.Max(0,(int)Math.Floor((r.Top-_top)*scale)-1),
			(int)Math.Ceiling(r.Right*scale)+1,
			(int)Math.Ceiling((r.Bottom-_top)*scale)+1);
	}
	Bitmap Patch(Rectangle at,Action<Graphics> draw) {
		// A zero-width or zero-height area would make a zero-size Bitmap, so each side is at least
		// 1.
		var image=new Bitmap(Math.Max(1,at.Width),Math.Max(1,at.Height),
			System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
		using var patch=Graphics.FromImage(image);Prepare(patch);
		// Appended after Prepare's transform, so device pixel at.X and at.Y land at the bitmap's
		// origin.
		patch.TranslateTransform(-at.X,-at.Y,MatrixOrder.Append);patch.Clear(Color.Transparent);
		draw(patch);return image;
	}
	protected void Triggers(Graphics g,in PadSnapshot p,GraphicsPath lt,GraphicsPath rt,
		RectangleF rightBox) {
		if(p.Lt>0)Trigger(g,lt,rightBox,p.Lt,_ltUnder,_ltPatch,_ltAt);
		if(p.Rt>0)Trigger(g,rt,rightBox,p.Rt,_rtUnder,_rtPatch,_rtAt);
	}
	void Trigger(Graphics g,GraphicsPath shape,RectangleF box,byte level,Bitmap under,Bitmap over,
		Rectangle at) {
		Put(g,under,at,CompositingMode.SourceCopy);
		// For example, level 51 gives 51/255 = 20% of the box height, filled upward from its
		// bottom. The band spans all 600 units, so the same box serves both triggers.
		float actual=box.Height*level/255f;
		Look.TriggerLevel(g,shape,new RectangleF(0,box.Bottom-actual,600,actual+2),OverlayLook.Side.Top,
			level>=TriggerPressed,Rim);
		Put(g,over,at,CompositingMode.SourceOver);
	}
	/// <summary>
	/// Returns when the patch is null, so nothing is copied before the first KeepTriggerPatches.
	/// The transform is reset because at is in device pixels; nearest-neighbour sampling with
	/// half-pixel offset keeps the copy pixel-exact.
	/// </summary>
	static void Put(Graphics g,Bitmap patch,Rectangle at,CompositingMode mode) {if(patch==null)return;
		var s=g.Save();g.ResetTransform();g.CompositingMode=mode;
		g.InterpolationMode=InterpolationMode.NearestNeighbor;g.PixelOffsetMode=PixelOffsetMode.Half;
		g.DrawImage(patch,new Rectangle(at.X,at.Y,patch.Width,patch.Height),
			0,0,patch.Width,patch.Height,GraphicsUnit.Pixel);g.Restore(s);
	}
	protected void NoPad(Graphics g,PointF ls,PointF rs) {
		// Clearing the trails stops old stick motion from fading in while no pad is shown.
		_trails[0].Clear();_trails[1].Clear();
		Cap(g,ls,0,0,false);Cap(g,rs,0,0,false);
		Look.NoPad(g,_pill,NoPadText,_message);
	}
	protected void Cap(Graphics g,PointF c,short x,short y,bool clicked,int stick=-1) {
		// Raw axes map to [-1,1]; -32768 falls just below -1 and is clamped. A diagonal past the
		// unit circle is scaled back onto it, so full corner input (1,1) becomes (.707,.707).
		float dx=Math.Clamp(x/32767f,-1,1),dy=Math.Clamp(y/32767f,-1,1);
		float m=dx*dx+dy*dy;
		if(m>1){float scale=1/MathF.Sqrt(m);dx*=scale;dy*=scale;}
		float limit=Travel*_capScale;
		if(stick>=0&&Look.TrailOnFullPad) {
			long now=Clock();
			_trails[stick].Observe(now,dx,dy);
			Look.Trail(g,_trails[stick],now,c.X,c.Y,limit,SvgHairline,_capR*_capScale,false);
		}
		if(stick>=0)Look.Direction(g,c,StickWellR*_capScale,dx,dy);
		// Stick y is positive upward but screen y grows downward, so dy is subtracted.
		Look.Cap(g,new PointF(c.X+dx*limit,c.Y-dy*limit),_capR*_capScale,clicked);
	}
	/// <summary>
	/// Scales about the origin first, then moves to 'to'. The path is changed in place and
	/// returned.
	/// </summary>
	protected static GraphicsPath Moved(GraphicsPath p,PointF to,float scale=1) {
		using var m=new Matrix();m.Translate(to.X,to.Y);m.Scale(scale,scale);p.Transform(m);return p;
	}
	public override void Dispose() {base.Dispose();
		_ltUnder?.Dispose();_rtUnder?.Dispose();_ltPatch?.Dispose();_rtPatch?.Dispose();
		_message.Dispose();_pill.Dispose();_solid.Dispose();}}}

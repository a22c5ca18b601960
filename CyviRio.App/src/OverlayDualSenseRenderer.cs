/*
 * Draws a DualSense-style gamepad overlay in a 600-unit-wide art space that is symmetric about
 * x=300, so most right-hand shapes are built once and mirrored for the left. The constructor
 * parses every outline into GraphicsPaths placed at fixed centres. DrawStatic paints the idle pad
 * and must run before DrawDynamic, because its last step caches the trigger patches that
 * DrawDynamic's trigger fill relies on. DrawDynamic then overlays the pressed state, trigger
 * levels and stick caps taken from a PadSnapshot. Dispose releases every path it owns.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using CyviRio.Engine;
namespace CyviRio.App {
sealed class OverlayDualSenseRenderer:OverlayGamepadRenderer{
const float Top=-2f;
const string LightRight="M403 75C402 98 399 120 395 145";
const string R2Path="M468 62C466 38 474 14 490 6C505 -1 526 2 535 14C543 26 546 46 545 70Z";
const string ArrowPath="M-12 -16L0 -5.5L12 -16V-37C12 -40.667 10.667 -42.5 6.5 -42.5H-6.5"+
"C-10.667 -42.5 -12 -40.667 -12 -37Z";
/// <summary>
/// Drawn pointing up at the origin; Turned rotates it into each arm.
/// </summary>
const string ArrowTri="M0 -34l-4.6 6.2h9.2z"; // up
const string GuideMark="M0-8C0-1.1 1.2 0 8.7 0C1.2 0 0 1.1 0 8C0 1.1-1.2 0-8.7 0C-1.2 0 0-1.1 0-8z";
const string CreatePrint="M0 -3.4V2.6M-3.4 -1.4L-1.4 2.6M3.4 -1.4L1.4 2.6"; // share arrow
const string OptionsPrint="M-3.6 -2.6h7.2M-3.6 0h7.2M-3.6 2.6h7.2"; // hamburger
const float SmallTilt=10f;
internal const float CapScale=1.12f;
// Bumper reach beyond the case spine.
internal const float BumperOuter=12f;

readonly GraphicsPath _body,_deck,_touch;
readonly GraphicsPath _rt,_lt;
readonly RectangleF _triggerBox;
readonly GraphicsPath _r1,_l1,_r1Down,_l1Down;
readonly GraphicsPath[] _arms,_armTris,_faces,_symbols;
readonly GraphicsPath _back,_start,_createPrint,_optionsPrint,_guide,_guideMark,_mute;
readonly GraphicsPath[] _lights;

static readonly PointF Ls=new PointF(204,254),Rs=new PointF(396,254);
const float StickWell=60.48f;
static readonly PointF DPad=new PointF(116,162),Face=new PointF(484,162);
static readonly PointF Guide=new PointF(300,226),Back=new PointF(179,98),Start=new PointF(421,98),
										Mute=new PointF(300,264);
const float FaceR=17;
/// <summary>
/// Indexed in step with ArmAngles: positive GDI+ rotation turns clockwise on screen, so 90° takes
/// the up arrow to Right, 180° to Down and 270° to Left.
/// </summary>
static readonly ushort[] ArmMasks={GamepadButtons.Up,GamepadButtons.Right,GamepadButtons.Down,GamepadButtons.Left};
static readonly float[] ArmAngles={0,90,180,270};
/// <summary>
/// Each face button sits 36 units from the cluster centre; _faces and _symbols are built in this
/// same order and looked up by index.
/// </summary>
static readonly (PointF at,ushort mask)[] Faces={
	(new PointF(Face.X,Face.Y-36),GamepadButtons.Triangle),
	(new PointF(Face.X,Face.Y+36),GamepadButtons.Cross),
	(new PointF(Face.X-36,Face.Y),GamepadButtons.Square),
	(new PointF(Face.X+36,Face.Y),GamepadButtons.Circle)
};
const float GuideR=13.5f;
// Right halves of the shell outlines as cubic segments; the left halves are mirrored at x=300.
static readonly float[][] BodyRight={
	new[] { 300f,62f, 352f,62f, 398f,60f, 436f,56f },
	new[] { 436f,56f, 486f,51f, 530f,56f, 556f,76f },
	new[] { 556f,76f, 580f,95f, 590f,125f, 594f,160f },
	new[] { 594f,160f, 599f,205f, 599f,262f, 596f,312f },
	new[] { 596f,312f, 594f,368f, 578f,416f, 554f,443f },
	new[] { 554f,443f, 537f,465f, 507f,468f, 492f,445f },
	new[] { 492f,445f, 478f,424f, 468f,398f, 452f,373f },
	new[] { 452f,373f, 430f,338f, 378f,326f, 300f,326f }
};
static readonly float[][] DeckRight={
	new[] { 300f,30f, 360f,30f, 404f,30f, 406f,40f },
	new[] { 406f,40f, 408f,110f, 412f,160f, 430f,190f },
	new[] { 430f,190f, 450f,220f, 472f,240f, 472f,278f },
	new[] { 472f,278f, 472f,316f, 462f,350f, 450f,380f },
	new[] { 450f,380f, 440f,420f, 360f,430f, 300f,430f }
};
static readonly float[][] TouchRight={
	new[] { 300f,67f, 340f,67f, 372f,67f, 384f,67f },
	new[] { 384f,67f, 393f,67f, 397f,72f, 397f,80f },
	new[] { 397f,80f, 395f,101f, 391f,121f, 388f,139f },
	new[] { 388f,139f, 387f,148f, 382f,152f, 372f,153f },
	new[] { 372f,153f, 350f,156f, 326f,158f, 300f,158f }
};
/// <summary>
/// Builds one closed path string from the right-half cubics. It moves to the first start point and
/// emits each segment's controls and end point. It then walks the segments backwards with x flipped
/// to 600-x, swapping each segment's control points so the curve runs back toward the start. For
/// example, the last body cubic ending at (300,326) comes back as C222 326 170 338 148 373. Every
/// outline here starts and ends at x=300, so both halves meet on the spine.
/// </summary>
static string SymPath(float[][] segs) {
	// Invariant culture keeps the decimal separator a dot whatever the user's locale.
	string F(float x,float y)=>x.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)+" "+
		y.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture);
	var s=new System.Text.StringBuilder("M").Append(F(segs[0][0],segs[0][1]));
	foreach(var q in segs)s.Append('C').Append(F(q[2],q[3])).Append(' ').Append(F(q[4],q[5]))
		.Append(' ').Append(F(q[6],q[7]));
	for(int i=segs.Length-1;i>=0;i--){var q=segs[i];  // left half = mirror
		s.Append('C').Append(F(600-q[4],q[5])).Append(' ').Append(F(600-q[2],q[3])).Append(' ').Append(F(600-q[0],q[1]));}
	return s.Append('Z').ToString();
}
/// <summary>
/// Matrix calls prepend by default, so points are rotated about the origin first and then moved to
/// at. The path passed in is changed in place and returned.
/// </summary>
static GraphicsPath Turned(GraphicsPath p,PointF at,float degrees) {using var m=new Matrix();
	m.Translate(at.X,at.Y);m.Rotate(degrees);p.Transform(m);return p;}
public OverlayDualSenseRenderer(OverlayOptions options,float scale)
	:base(options,scale,Top,new RectangleF(110,176,380,54),CapScale){
	_body=OverlayShapes.Parse(SymPath(BodyRight));_deck=OverlayShapes.Parse(SymPath(DeckRight));
	_touch=OverlayShapes.Parse(SymPath(TouchRight));
	var lr=OverlayShapes.Parse(LightRight);_lights=[lr,OverlayShapes.Mirror(lr,300)];
	// Only the right trigger's bounds are kept; its mirror has the same vertical span, and that is
	// the only part the trigger fill uses.
	_rt=OverlayShapes.Parse(R2Path);_lt=OverlayShapes.Mirror(_rt,300);_triggerBox=_rt.GetBounds();
	// The first three body cubics trace the shell's right outline from the spine at x=300 around
	// the upper corner to (594,160). They become point quadruples for the bumper band.
	var rtBase=BodyRight.Take(3).Select(
			c=>new[]{new PointF(c[0],c[1]),new PointF(c[2],c[3]),new PointF(c[4],c[5]),new PointF(c[6],c[7])}).ToArray();
	(int,float,float)[] stops=[(0,.95f,1),(1,0,1),(2,0,.12f)];
	// The resting and pressed bumper shapes differ only in the third Band argument (-5 against
	// .6).
	_r1=Polygon(OverlayShapes.Band(rtBase,stops,-5,BumperOuter,.08f));_l1=OverlayShapes.Mirror(_r1,300);
	_r1Down=Polygon(OverlayShapes.Band(rtBase,stops,.6f,BumperOuter,.08f));
	_l1Down=OverlayShapes.Mirror(_r1Down,300);
	_arms=new GraphicsPath[ArmAngles.Length];_armTris=new GraphicsPath[ArmAngles.Length];
	for (int i=0;i<ArmAngles.Length;i++) {
		// Each arm parses its own copy, since Turned transforms the path in place and a shared
		// path would pile up all four rotations.
		_arms[i]=Turned(OverlayShapes.Parse(ArrowPath),DPad,ArmAngles[i]);
		_armTris[i]=Turned(OverlayShapes.Parse(ArrowTri),DPad,ArmAngles[i]);
	}
	// The collection-expression spread materialises the projected circles into a GraphicsPath
	// array.
	_faces=[.. Faces.Select(f=>Circle(f.at,FaceR))];
	_symbols=[
		Moved(OverlayShapes.Parse("M0 -7.4L6.6 4.2H-6.6z"),Faces[0].at),		// tri
		Moved(OverlayShapes.Parse("M-5.6 -5.6L5.6 5.6M5.6 -5.6L-5.6 5.6"),Faces[1].at), // X
		Moved(OverlayShapes.Parse("M-5.4 -5.4h10.8v10.8h-10.8z"),Faces[2].at),	// square
		Circle(Faces[3].at,6.2f)];
	// Both pills are centred on the origin before turning, so each tilts by SmallTilt about its
	// own centre, in opposite directions.
	_back=Turned(OverlayShapes.Round(new RectangleF(-5,-12.5f,10,25),5),Back,-SmallTilt);
	_start=Turned(OverlayShapes.Round(new RectangleF(-5,-12.5f,10,25),5),Start,SmallTilt);
	// The print marks sit 24 units above the pills.
	_createPrint=Moved(OverlayShapes.Parse(CreatePrint),new PointF(Back.X,Back.Y-24));
	_optionsPrint=Moved(OverlayShapes.Parse(OptionsPrint),new PointF(Start.X,Start.Y-24));
	// The guide star is scaled to 66% about its own origin before it is moved onto the guide
	// button.
	_guide=Circle(Guide,GuideR);_guideMark=Moved(OverlayShapes.Parse(GuideMark),Guide,.66f);
	_mute=OverlayShapes.Round(new RectangleF(Mute.X-11,Mute.Y-3.5f,22,7),SvgHairline);
}
protected override void DrawBumpers(Graphics g){Solid(g,_l1);Look.Bumper(g,_l1);
	Solid(g,_r1);Look.Bumper(g,_r1);}
/// <summary>
/// The shape is filled solid before the styled shell is drawn over it, so triggers painted earlier
/// do not show through.
/// </summary>
protected override void DrawCase(Graphics g){Solid(g,_body);Look.Shell(g,_body,_deck,null);}
public override void DrawStatic(Graphics g){
	// Cleared to transparent so the overlay shows only the pad, not stale pixels.
	g.Clear(Color.Transparent);
	// Triggers go down first and the shell over them, which is the same layering
	// KeepTriggerPatches caches.
	DrawTriggers(g,_lt,_rt);DrawShell(g);
	Look.Outline(g,_touch,OverlayLook.Weight.Line2);
	foreach(var l in _lights)Look.Light(g,l,false);Look.Outline(g,_mute,OverlayLook.Weight.Small);
	Look.Outline(g,_back,OverlayLook.Weight.Small);Look.Outline(g,_start,OverlayLook.Weight.Small);
	Look.Glyph(g,null,_createPrint,1.3f,OverlayLook.Tone.Dim);
	Look.Glyph(g,null,_optionsPrint,1.3f,OverlayLook.Tone.Dim);
	Look.GroupWell(g,DPad,51);
	for(int i=0;i<_arms.Length;i++){Look.Outline(g,_arms[i],OverlayLook.Weight.Line);
		Look.Glyph(g,_armTris[i],null,0,OverlayLook.Tone.Dim);}
	Look.Well(g,Ls,StickWell);Look.Well(g,Rs,StickWell);Look.GroupWell(g,Face,62);
	for(int i=0;i<Faces.Length;i++){Look.Outline(g,_faces[i],OverlayLook.Weight.Line);
		Look.Glyph(g,null,_symbols[i],2,OverlayLook.Tone.Bright);}
	Look.GroupWell(g,Guide,FaceR);
	Look.Outline(g,_guide,OverlayLook.Weight.Line2);
	Look.Glyph(g,_guideMark,null,0,OverlayLook.Tone.Bright);
	// Must come last, once the triggers and shell it snapshots are on the surface.
	KeepTriggerPatches(_triggerBox,_lt,_rt);
}
public override void DrawDynamic(Graphics g,in PadSnapshot p,ReadOnlySpan<ulong> keys) {
	// A disconnected pad shows centred caps and the no-pad message instead of any input state.
	if (!p.Connected) {
		NoPad(g,Ls,Rs);return;
	}
	Triggers(g,p,_lt,_rt,_triggerBox);
	if(p.IsDown(GamepadButtons.LeftShoulder))Look.BumperDown(g,_l1Down);
	if(p.IsDown(GamepadButtons.RightShoulder))Look.BumperDown(g,_r1Down);
	// Both lights come on for any held button or for either trigger at or above TriggerPressed (30
	// of 255).
	if(p.Buttons!=0 || p.Lt>=TriggerPressed || p.Rt>=TriggerPressed)
		foreach(var l in _lights)Look.Light(g,l,true);
	for(int i=0;i<_arms.Length;i++) if(p.IsDown(ArmMasks[i])){Look.Pressed(g,_arms[i],Rim);
		Look.Glyph(g,_armTris[i],null,0,OverlayLook.Tone.Dim,true);}
	for(int i=0;i<Faces.Length;i++) if(p.IsDown(Faces[i].mask)){Look.Pressed(g,_faces[i]);
		Look.Ring(g,_faces[i]);Look.Glyph(g,null,_symbols[i],2,OverlayLook.Tone.Bright,true);}
	if(p.IsDown(GamepadButtons.Back))Look.Pressed(g,_back,Rim);
	if(p.IsDown(GamepadButtons.Start))Look.Pressed(g,_start,Rim);
	if(p.IsDown(GamepadButtons.Guide)){Look.Pressed(g,_guide);
		Look.Glyph(g,_guideMark,null,0,OverlayLook.Tone.Bright,true);}
	// The stick indexes 0 and 1 pick the trail buffer for each stick.
	Cap(g,Ls,p.Lx,p.Ly,p.IsDown(GamepadButtons.LeftThumb),0);
	Cap(g,Rs,p.Rx,p.Ry,p.IsDown(GamepadButtons.RightThumb),1);
}
public override void Dispose() {
	base.Dispose();
	// _triggerBox is a value type and needs no disposal; the arrays are flattened so every owned
	// path is disposed exactly once.
	foreach(var path in new[]{_body,_deck,_touch,_rt,_lt,_r1,_l1,_r1Down,_l1Down,_back,_start,
		_createPrint,_optionsPrint,_guide,_guideMark,_mute}.Concat(_lights).Concat(_arms).Concat(_armTris)
			.Concat(_faces).Concat(_symbols))path.Dispose();
}
}}

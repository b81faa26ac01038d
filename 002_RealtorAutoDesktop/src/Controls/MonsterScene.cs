/*
 * Draws an animated mascot sprite with a ground shadow and numbered skill effects, all in a fixed
 * coordinate space whose centre line is x = 180. The sprite sheets are loaded once, on the first
 * render, and each is cut into 16 frames keyed by colour and by whether the mascot is mature. On
 * each render the scale and rotation transforms are rebuilt from the current pose. The sprite is
 * drawn through those transforms, and Mouth maps points through the same two transforms, so its
 * result matches only the transforms of the latest render. Setting the public properties does not
 * redraw anything by itself; they take effect on the next render.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop.Controls;

public sealed class MonsterScene : FrameworkElement
{
    /// <summary>
    /// Animation clock that drives every cyclic effect and the evolving crossfade.
    /// </summary>
    public double Time { get; set; }
    public MonsterPose Pose { get; set; } = MonsterMotion.Sample("Idle", 0, "green");
    public string State { get; set; } = "Idle";
    public bool Mature { get; set; }
    /// <summary>
    /// When set, skips the evolving crossfade so the mature sheet shows at full opacity at once.
    /// </summary>
    public bool Reduced { get; set; }
    /// <summary>
    /// Selects the narrower layout: flight is refitted, mouth effects are clipped and the speed and
    /// radar positions move inward.
    /// </summary>
    public bool Sidebar { get; set; }
    /// <summary>
    /// Horizontal bounds that MouthEffectReach keeps mouth effects inside while in sidebar layout.
    /// </summary>
    private const double SidebarLeft = 36, SidebarRight = 324;
    /// <summary>
    /// These two transforms are left unfrozen because OnRender changes them on every pass and Mouth
    /// reads them back.
    /// </summary>
    private readonly ScaleTransform scale = new();
    private readonly RotateTransform rotation = new();
    /// <summary>
    /// Freezing makes the brush, pen or geometry immutable so one static instance can be shared by
    /// every render; the same object is returned.
    /// </summary>
    private static T Frozen<T>(T value) where T : Freezable { value.Freeze(); return value; }
    private static Brush Ink(byte r, byte g, byte b, byte alpha = 255) => Frozen(new SolidColorBrush(Color.FromArgb(alpha, r, g, b)));
    /// <summary>
    /// The sheets are loaded on first use, which is the first OnRender, and then reused by every
    /// instance.
    /// </summary>
    private static readonly Lazy<Dictionary<string, BitmapSource[]>> Frames = new(LoadFrames);
    private static readonly Brush Shadow = Ink(60, 130, 145, 38), Cyan = Ink(115, 220, 255, 200), Gold = Ink(255, 217, 72, 220), Orange = Ink(255, 104, 30, 210), White = Ink(255, 250, 212, 230), Purple = Ink(188, 156, 255, 185), Bubble = Ink(174, 228, 255, 65), Glow = Frozen(new RadialGradientBrush(new GradientStopCollection { new GradientStop(Color.FromArgb(175, 255, 247, 145), 0), new GradientStop(Color.FromArgb(95, 255, 190, 40), .55), new GradientStop(Colors.Transparent, 1) }));
    private static readonly Pen Edge = Frozen(new Pen(Cyan, 1.2)), HousePen = Frozen(new Pen(Ink(34, 122, 154, 255), 1.2)), SpeedPen = Frozen(new Pen(Ink(155, 225, 255, 165), 2.2)), GoldPen = Frozen(new Pen(Gold, 2.2)), PurplePen = Frozen(new Pen(Purple, 2));
    /// <summary>
    /// House is drawn on a 14-unit grid and scaled by size/14; Star is centred on the origin with a
    /// radius of about 1, so Shape's size acts as its radius.
    /// </summary>
    private static readonly Geometry House = Frozen(Geometry.Parse("M0,6 L7,0 14,6 M2,5 L2,14 12,14 12,5 M5,14 L5,9 9,9 9,14")), Bolt = Frozen(Geometry.Parse("M0,0 L23,-32 14,-32 41,-67 33,-43 49,-43 20,-8 27,-29 Z")), Star = Frozen(Geometry.Parse("M0,-1 L.24,-.32 .95,-.31 .38,.13 .59,.81 0,.4 -.59,.81 -.38,.13 -.95,-.31 -.24,-.32 Z"));

    private static Dictionary<string, BitmapSource[]> LoadFrames()
    {
        var result = new Dictionary<string, BitmapSource[]>();
        foreach (var color in MonsterMotion.Colors) foreach (var m in new[] { false, true })
        {
            var file = color + (m ? "-mature-v3.png" : "-motion-v2.png");
            // OnLoad decodes the whole image during EndInit so no stream is held open afterwards;
            // freezing lets the shared cells use it.
            var source = new BitmapImage(); source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad;
            source.UriSource = new Uri("pack://application:,,,/RealtorAuto;component/Assets/Mascots/" + file); source.EndInit(); source.Freeze();
            var cells = new BitmapSource[16];
            for (var frame = 0; frame < 16; frame++)
            {
                // Cell edges come from integer division of the full size, so remainders are spread
                // out and the cells tile without gaps, e.g. a width of 1023 gives column 1 from
                // 255 to 511, a width of 256.
                int column = frame % 4, row = frame / 4, left = column * source.PixelWidth / 4, top = row * source.PixelHeight / 4;
                cells[frame] = Frozen(new CroppedBitmap(source, new Int32Rect(left, top, (column + 1) * source.PixelWidth / 4 - left, (row + 1) * source.PixelHeight / 4 - top)));
            }
            // Keys are the colour alone or the colour plus "-mature"; OnRender looks up pose.Color
            // in both forms, so it must be one of MonsterMotion.Colors and the frame must be 0–15.
            result[color + (m ? "-mature" : "")] = cells;
        }
        return result;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Skill 5 in the sidebar is refitted so the flight stays inside the narrower area.
        var pose = Sidebar && Pose.Skill == 5 ? FitSidebarFlight(Pose) : Pose;
        var dragon = new Rect(100 + pose.X, 120 + pose.Y, 160, 160);
        // The shadow stays on the ground line (y = 282). Once the pose rises more than 15 above
        // rest, it shrinks to a fixed 42×4; otherwise it scales with BodyScale.
        dc.DrawEllipse(Shadow, null, new(180 + pose.X, 282), pose.Y < -15 ? 42 : 59 * pose.BodyScale, pose.Y < -15 ? 4 : 7);
        // Speed lines are drawn before the sprite so they appear behind it.
        if (pose.Skill is 5 or 6 or 12) DrawSpeed(dc, pose);
        // Scaling about the bottom centre keeps the feet grounded; a negative ScaleX mirrors the
        // sprite across its own centre line when Flip is set.
        scale.CenterX = dragon.X + 80; scale.CenterY = dragon.Bottom; scale.ScaleX = pose.BodyScale * pose.ScaleX * (pose.Flip ? -1 : 1); scale.ScaleY = pose.BodyScale * pose.ScaleY;
        // The pivot sits 80×BodyScale above the bottom, which is mid-height of the scaled sprite.
        rotation.CenterX = dragon.X + 80; rotation.CenterY = dragon.Bottom - 80 * pose.BodyScale; rotation.Angle = pose.Angle;
        // Aura skills 4 and 13 go behind the sprite; every other skill is drawn on top by the last
        // line.
        if (pose.Skill is 4 or 13) DrawSkill(dc, dragon, pose);
        // The crossfade weight is 0 for a young mascot and 1 for a mature one. While Evolving and
        // not Reduced it ramps from 0 to 1 as Time goes from 2.5 to 4, e.g. Time = 3.25 gives 0.5.
        var selective = !Mature ? 0 : State == "Evolving" && !Reduced ? Math.Clamp((Time - 2.5) / 1.5, 0, 1) : 1;
        // Rotation is pushed before scale, so each drawing is scaled first and then rotated, the
        // same order that Mouth applies.
        dc.PushOpacity(State is "Offline" ? .5 : 1); dc.PushTransform(rotation); dc.PushTransform(scale);
        // During a crossfade both sheets are drawn with complementary opacities.
        if (selective < 1) { dc.PushOpacity(1 - selective); dc.DrawImage(Frames.Value[pose.Color][pose.Frame], dragon); dc.Pop(); }
        if (selective > 0) { dc.PushOpacity(selective); dc.DrawImage(Frames.Value[pose.Color + "-mature"][pose.Frame], dragon); dc.Pop(); }
        // These three pops match the opacity, rotation and scale pushed above.
        dc.Pop(); dc.Pop(); dc.Pop();
        if (pose.Bubbles) DrawBubbles(dc, dragon, pose);
        if (pose.Skill > 0 && pose.Skill is not 4 and not 13) DrawSkill(dc, dragon, pose);
    }

    /// <summary>
    /// Halves the tilt, then measures the half-width of the tilted 160-wide box
    /// (80×BodyScale×(|cos|+|sin|)) and sets the right limit to 214 minus that half-width. X is
    /// rescaled so that an input of 22 lands on that limit, e.g. BodyScale 1, angle 0 gives a limit
    /// of 134, so an X of 11 becomes 67.
    /// </summary>
    private static MonsterPose FitSidebarFlight(MonsterPose pose)
    {
        var angle = pose.Angle * .5;
        var radians = angle * Math.PI / 180;
        var halfWidthAtAngle =
            80 * pose.BodyScale * (Math.Abs(Math.Cos(radians)) + Math.Abs(Math.Sin(radians)));
        var rightLimit = 360 - 144 - halfWidthAtAngle - 2;
        return pose with { Angle = angle, X = pose.X * Math.Max(0, rightLimit) / 22 };
    }

    /// <summary>
    /// The unscaled mouth point differs between the two sheets. It is mapped through scale and then
    /// rotation, so it follows flip and tilt as drawn in the current render.
    /// </summary>
    private Point Mouth(Rect r) => rotation.Transform(scale.Transform(new(r.X + (Mature ? 132 : 126), r.Y + (Mature ? 62 : 91))));

    /// <summary>
    /// Outside the sidebar the reach is unchanged. Inside it, the reach is cut so that the reach
    /// plus the effect's radius stays within the bounds, and it never goes below 0. For example,
    /// from = 300, direction +1, reach 40, radius 14 leaves 24 − 14 = 10.
    /// </summary>
    private double MouthEffectReach(double from, double direction, double reach, double radius)
    {
        if (!Sidebar) return reach;
        var free = direction > 0 ? SidebarRight - from : from - SidebarLeft;
        return Math.Min(reach, Math.Max(0, free - radius));
    }

    private void DrawBubbles(DrawingContext dc, Rect dragon, MonsterPose p)
    {
        var count = p.Skill == 10 ? 48 : 36;
        var mouth = Mouth(dragon);
        var direction = p.Flip ? -1 : 1;
        for (var i = 0; i < count; i++)
        {
            // Each bubble's life cycles from 0 to 1, offset by its index so the bubbles are
            // staggered rather than released together.
            var life = (Time * .6 + (double)i / count) % 1;
            var radius = 3.5 + i % 4 * 2.2 + life * 3;
            var reach = MouthEffectReach(mouth.X, direction, 40 + i % 5 * 6, 14);
            var x = mouth.X + direction * life * reach;
            var y = mouth.Y - life * (45 + i % 7 * 7) + 6 * Math.Sin(life * 6 + i);
            // Opacity follows sin(life·π), so each bubble fades in and out at the ends of its
            // cycle; the matching pop comes after the optional house.
            dc.PushOpacity(Math.Sin(life * Math.PI) * .87); dc.DrawEllipse(Bubble, Edge, new(x, y), radius, radius);
            // Every third bubble carries a house icon, scaled from its 14-unit grid to about the
            // bubble's radius and centred on it.
            if (i % 3 == 0) { var size = radius * 1.05; dc.PushTransform(new MatrixTransform(size / 14, 0, 0, size / 14, x - size / 2, y - size / 2)); dc.DrawGeometry(null, HousePen, House); dc.Pop(); }
            dc.Pop();
        }
    }

    private void DrawSpeed(DrawingContext dc, MonsterPose p)
    {
        var sign = p.Flip ? -1 : 1;
        var left = Sidebar ? 76.0 : 20;
        var right = Sidebar ? 284.0 : 340;
        for (var i = 0; i < 14; i++)
        {
            var progress = (Time * 4 + i * .113) % 1;
            // Streaks sweep across the band in the facing direction, and each tail points back
            // against the motion.
            var x = p.Flip ? right - progress * (right - left) : left + progress * (right - left);
            // Fourteen rows, 13 apart, starting at y = 78.
            var y = 78 + i * 13;
            dc.PushOpacity(Math.Sin(progress * Math.PI));
            dc.DrawLine(p.Skill == 12 ? GoldPen : SpeedPen, new(x, y), new(x - sign * (18 + i % 3 * 10), y));
            dc.Pop();
        }
    }

    private static void Shape(DrawingContext dc, Geometry shape, Brush brush, double x, double y, double size)
    {
        dc.PushTransform(new MatrixTransform(size, 0, 0, size, x, y));
        dc.DrawGeometry(brush, null, shape);
        dc.Pop();
    }

    private void DrawSkill(DrawingContext dc, Rect dragon, MonsterPose p)
    {
        var progress = p.SkillProgress;
        var mouth = Mouth(dragon);
        var center = new Point(180 + p.X, 165 + p.Y);
        // Effect opacity follows sin(π·progress) with a floor of 0.2, so the effect stays faintly
        // visible at the start and end of the skill.
        dc.PushOpacity(Math.Max(.2, Math.Sin(Math.PI * progress)));
        switch (p.Skill)
        {
            case 1 or 12:
                for (var i = 0; i < 3; i++) Shape(dc, Bolt, Gold, 95 + i * 72 + 3 * Math.Sin(Time * 13 + i), 145 + p.Y, .65);
                break;
            case 2:
                {
                    var radius = 10 + 12 * Math.Sin(progress * Math.PI);
                    // The fireball grows from radius 10 to 22 at mid-progress while travelling
                    // toward +x and rising; the reach subtracts radius + 1 so it stays in bounds
                    // in the sidebar.
                    var fire = new Point(mouth.X + progress * MouthEffectReach(mouth.X, 1, 60, radius + 1), mouth.Y - progress * 25);
                    // The four trail puffs are drawn from the farthest and smallest (i = 4)
                    // inward, so the nearer puffs overlap them.
                    for (var i = 4; i >= 1; i--) dc.DrawEllipse(Orange, null, new(fire.X - i * 8, fire.Y + i * 3), radius * (1 - i * .14), radius * (1 - i * .14));
                    dc.DrawEllipse(Orange, null, fire, radius, radius); dc.DrawEllipse(White, null, fire, radius * .55, radius * .55);
                    break;
                }
            case 3:
                {
                    var radar = new Point(Sidebar ? 249 : 263, 160);
                    // Three flattened rings, a third of a cycle apart, each expand from radius 18
                    // to 73.
                    for (var i = 0; i < 3; i++) { var radius = 18 + (progress + i / 3.0) % 1 * 55; dc.DrawEllipse(null, Edge, radar, radius, radius * .55); }
                    dc.DrawEllipse(Bubble, null, radar, 32, 32);
                    break;
                }
            case 4 or 13:
                dc.DrawEllipse(Glow, null, center, 130, 137);
                for (var i = 0; i < 20; i++)
                {
                    var angle = i * Math.PI / 10; var radius = 80 + 14 * Math.Sin(Time * 4 + i);
                    dc.DrawLine(GoldPen, new(center.X + Math.Cos(angle) * radius * .65, center.Y + Math.Sin(angle) * radius), new(center.X + Math.Cos(angle) * (radius + 17) * .8, center.Y + Math.Sin(angle) * (radius + 17)));
                    if (i % 2 == 0) Shape(dc, Star, White, center.X + Math.Cos(angle + Time) * 103, center.Y + Math.Sin(angle + Time) * 110, 3.5);
                }
                // Skill 13 adds a gold ring that widens with progress.
                if (p.Skill == 13) dc.DrawEllipse(null, GoldPen, center, 25 + progress * 105, 25 + progress * 110);
                break;
            case 5 or 6:
                for (var i = 0; i < 7; i++) dc.DrawEllipse(Bubble, null, new(90 + i * 23, 268 + 3 * Math.Sin(Time * 16 + i)), 12, 3);
                break;
            case 7 or 9:
                {
                    var reach = MouthEffectReach(mouth.X, 1, 77.7, 13);
                    for (var i = 0; i < 22; i++)
                    {
                        // The 22 blobs are spaced reach/21 apart, so the last one sits exactly at
                        // the reach.
                        var x = mouth.X + i * reach / 21;
                        var y = mouth.Y + Math.Sin(Time * 12 + i * .55) * (2 + i * .27);
                        var r = 5 + i * .32;
                        dc.DrawEllipse(p.Skill == 7 ? Orange : Cyan, null, new(x, y), r, r * .75);
                        dc.DrawEllipse(p.Skill == 7 ? White : Bubble, null, new(x, y), r * .5, r * .35);
                    }
                    break;
                }
            case 8:
                for (var i = 0; i < 9; i++)
                {
                    var age = (Time * 1.7 + i / 9.0) % 1;
                    // Nine stars fall from y = 24 to 238, each offset by a ninth of a cycle.
                    var x = (Sidebar ? 50 : 42) + i * 30 + age * 20; var y = 24 + age * 214;
                    dc.DrawLine(GoldPen, new(x - 12, y - 24), new(x, y)); Shape(dc, Star, White, x, y, 5 + i % 3);
                }
                break;
            case 10:
                for (var i = 0; i < 16; i++) dc.DrawEllipse(Bubble, Edge, new(center.X + Math.Cos(Time * 2 + i * Math.PI / 8) * 85, center.Y + Math.Sin(Time * 2 + i * Math.PI / 8) * 91), 7 + i % 3 * 3, 7 + i % 3 * 3);
                break;
            case 11:
                dc.DrawEllipse(null, PurplePen, center, 106, 116); dc.DrawEllipse(null, Edge, center, 112, 123);
                for (var i = 0; i < 10; i++) { var a = Time * .7 + i * Math.PI / 5; Shape(dc, Star, White, center.X + Math.Cos(a) * 108, center.Y + Math.Sin(a) * 118, 6); }
                break;
        }
        dc.Pop();
    }
}

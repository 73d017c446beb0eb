using StereoKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Sculpt.Room
{
    public sealed class RoomPlane
    {
        public string Uuid = "";
        public string Label = "";
        public PlaneKind Kind;
        public Pose Pose;          // plane frame = the anchor (origin at estimated centre)
        public bool Located;
        public Vec2[] Boundary = Array.Empty<Vec2>();   // plane-fit polygon ⊂ semantic extent
        public Vec2 Min, Max;      // semantic quad extent (for face walls: half-height × length)

        public Vec3 Normal => Pose.orientation * new Vec3(0, 0, 1);
        /// <summary>
        /// A threshold of 0.9 on the normal's y component accepts planes tilted up to about 25.8°
        /// from horizontal, facing up or down.
        /// </summary>
        public bool Horizontal => MathF.Abs(Normal.y) > 0.9f;

        // Top-face outline. Uses the real boundary when the runtime supplies one;
        // falls back to the estimated quad otherwise.
        public Vec2[] Outline => Boundary.Length >= 3
            ? Boundary
            : new[] { Min, new Vec2(Max.x, Min.y), Max, new Vec2(Min.x, Max.y) };

        /// <summary>
        /// Inverse of ToWorld; the z of the result is the height above the plane along its normal.
        /// </summary>
        public Vec3 ToLocal(Vec3 world) => Pose.orientation.Inverse * (world - Pose.position);
        public Vec3 ToWorld(Vec2 local, float lift = 0) => Pose.position + Pose.orientation * new Vec3(local.x, local.y, lift);

        // Semantic labels arrive comma-joined, possibly null-padded (runtime quirk).
        public static PlaneKind KindOf(string label)
        {
            // Returns the kind of the first recognised entry, so order in the label decides ties,
            // e.g. "TABLE,FLOOR" gives Table.
            foreach (var d in label.Split(',')) switch (d.Trim().TrimEnd('\0').ToUpperInvariant())
            {
                case "FLOOR": return PlaneKind.Floor;
                case "CEILING": return PlaneKind.Ceiling;
                case "WALL_FACE":
                case "INVISIBLE_WALL_FACE": return PlaneKind.Wall;
                case "DESK":
                case "TABLE": return PlaneKind.Table;
            }
            return PlaneKind.Other;
        }
    }

    /// <summary>A bolted-down scene volume (furniture): its pose plus a local box extent,
    /// so a game can place things ON top of it rather than around its box.</summary>
    public sealed class RoomVolume
    {
        public string Uuid = "";
        public string Label = "";
        public Pose Pose;              // container frame; Min/Max are local to it
        public bool Located;
        public Vec3 Min, Max;          // local box extent

        public Vec3 ToWorld(Vec3 local) => Pose.position + Pose.orientation * local;
    }

    /// <summary>Abstracts where the room and its anchors come from.</summary>
    public interface IRoomService
    {
        SceneState State { get; }
        bool CanScan { get; }   // false → platform mesh streaming unavailable; only anchors work
        bool AnchorsAvailable { get; }   // spatial-anchors storage granted
        string RoomId { get; }
        string MeshStatus => "";
        IReadOnlyList<string> DebugLines => Array.Empty<string>();   // enumeration diagnostics for HUD
        IReadOnlyList<RoomPlane> Planes { get; }
        IReadOnlyList<RoomVolume> Volumes => Array.Empty<RoomVolume>();
        RoomMap Map => null;
        void Start();            // load layout; request scene/anchor permissions (cancellable)
        void Refresh();          // re-read room data (after retry/cancel)
        bool RequestScan();      // ask OS to scan room now (no-op if unsupported); returns false if denied
        void Update();           // per-frame config/anchor maintenance
        void CreateAnchor(Pose world, Action<string> done);
        void LoadAnchors(IEnumerable<string> ids);   // ensure these anchor ids are being tracked
        AnchorState GetAnchor(string id, out Pose world);
        void EraseAnchor(string id);
        (Pose at, Vec3[] pts, int[] idx)? DebugMesh => null;   // reconstructed mesh, for HUD display
    }

    /// <summary>No room data (unsupported platform, or discovery not succeeded yet).</summary>
    public sealed class NoRoom : IRoomService
    {
        public SceneState State => SceneState.Unsupported;
        public bool CanScan => false;
        public bool AnchorsAvailable => false;
        public string RoomId => "";
        public IReadOnlyList<RoomPlane> Planes => Array.Empty<RoomPlane>();
        public void Start() { }
        public void Refresh() { }
        public bool RequestScan() => false;
        public void Update() { }
        /// <summary>
        /// The callback still runs, synchronously with null, so callers waiting on it are never
        /// left pending.
        /// </summary>
        public void CreateAnchor(Pose world, Action<string> done) => done(null);
        public void LoadAnchors(IEnumerable<string> ids) { }
        /// <summary>
        /// world is defaulted because out parameters must be assigned; callers should check the
        /// state before using it.
        /// </summary>
        public AnchorState GetAnchor(string id, out Pose world) { world = default; return AnchorState.NotFound; }
        public void EraseAnchor(string id) { }
    }

    /// <summary>Pure 2D geometry on a plane's boundary polygon.</summary>
    public static class RoomGeometry
    {
        public static bool Inside(Vec2[] poly, Vec2 p)
        {
            // Polygons with fewer than 3 points give false, since no edge can toggle the flag.
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                // Even-odd ray cast toward +x. The straddle test guarantees b.y != a.y, so the
                // division is safe; horizontal edges never toggle.
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        // Minimum distance from p to the polygon boundary
        public static float EdgeDistance(Vec2[] poly, Vec2 p)
        {
            float best = float.MaxValue;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                var a = poly[j]; var b = poly[i];
                float dx = b.x - a.x, dy = b.y - a.y, d2 = dx * dx + dy * dy;
                // A zero-length edge (repeated vertex) would divide by zero, so it is treated as
                // the point a; t is clamped to measure to the segment, not the infinite line.
                float t = d2 < 1e-9f ? 0 : Math.Clamp(((p.x - a.x) * dx + (p.y - a.y) * dy) / d2, 0, 1);
                float ex = a.x + dx * t - p.x, ey = a.y + dy * t - p.y;
                best = MathF.Min(best, MathF.Sqrt(ex * ex + ey * ey));
            }
            return best;
        }

        public static Vec2 Centroid(Vec2[] poly)
        {
            float sx = 0, sy = 0;
            foreach (var p in poly) { sx += p.x; sy += p.y; }
            // An empty polygon divides by zero and yields NaN components. This is the vertex
            // average, not the area centroid, so it can lie outside a concave polygon.
            return new Vec2(sx / poly.Length, sy / poly.Length);
        }

        // InsideBy: the polygon shrunk by `margin` - inside and at least margin from every edge.
        public static bool InsideBy(Vec2[] poly, Vec2 p, float margin) => Inside(poly, p) && EdgeDistance(poly, p) >= margin;

        // Nearest point on the ray p→centroid with InsideBy(margin): p itself if valid, else
        // the farthest pullback along the ray that is. Pullback keeps the drag toward the
        // centroid rather than along the edge.
        public static Vec2 PullInside(Vec2[] poly, Vec2 p, float margin)
        {
            if (InsideBy(poly, p, margin)) return p;
            var c = Centroid(poly);
            // When even the centroid fails the margin (thin or concave polygon, or a margin wider
            // than the shape), the centroid is returned as a best effort and the result is not
            // guaranteed inside.
            if (!InsideBy(poly, c, margin)) return c;
            float lo = 0, hi = 1;
            for (int k = 0; k < 24; k++)
            {
                float m = (lo + hi) / 2;
                var q = new Vec2(p.x + (c.x - p.x) * m, p.y + (c.y - p.y) * m);
                if (InsideBy(poly, q, margin)) hi = m; else lo = m;
            }
            // The loop keeps hi on the valid side, so the result satisfies InsideBy when the
            // pullback is monotone; 24 halvings narrow the step to about 6e-8 of the p→centroid
            // length.
            return new Vec2(p.x + (c.x - p.x) * hi, p.y + (c.y - p.y) * hi);
        }

        // Entry/exit times where the segment a→b crosses the polygon boundary, as [t0,t1] ⊂ [0,1]
        // ranges inside the polygon (for clipping a trajectory to a play surface)
        public static List<(float, float)> Clip(Vec2[] poly, Vec2 a, Vec2 b)
        {
            var ts = new List<float> { 0f, 1f };
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                var p = poly[j]; var q = poly[i];
                float rx = b.x - a.x, ry = b.y - a.y;
                float sx = q.x - p.x, sy = q.y - p.y;
                float den = rx * sy - ry * sx;
                // Parallel or degenerate edges have no single crossing time and are skipped.
                if (MathF.Abs(den) < 1e-9f) continue;
                float t = ((p.x - a.x) * sy - (p.y - a.y) * sx) / den;
                float u = ((p.x - a.x) * ry - (p.y - a.y) * rx) / den;
                // Strict 0 < t < 1 avoids duplicating the 0 and 1 endpoints already seeded; u is
                // inclusive so a crossing exactly at a vertex is still found.
                if (t > 0 && t < 1 && u >= 0 && u <= 1) ts.Add(t);
            }
            ts.Sort();
            var spans = new List<(float, float)>();
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                // Each span is kept only if its midpoint is inside, which sorts out entry/exit
                // pairs without tracking crossing direction; spans shorter than 1e-4 are dropped
                // as duplicate hits at shared vertices.
                float m = (ts[i] + ts[i + 1]) / 2;
                if (ts[i + 1] - ts[i] > 1e-4f && Inside(poly, new Vec2(a.x + (b.x - a.x) * m, a.y + (b.y - a.y) * m)))
                    spans.Add((ts[i], ts[i + 1]));
            }
            return spans;
        }
    }
}

using StereoKit;
using Sculpt.Room;
using static Sculpt.Music.Enhance;

namespace Sculpt.Music;

/// <summary>
/// Where a performer can stand: the free space in the scanned room, on the floor, on the
/// tops of objects, in front of walls and in the open air, every spot checked for how much
/// room it has round it and kept clear of the player and the kit.
/// Built off the scene thread (grid and distance checks over thousands of cells),
/// re-planned only when the scan, the player or the kit actually move; each track is
/// given its own spot out of the same list, so performers don't sit on top of each other.
/// </summary>
public sealed class RoomStages
{
    /// <summary>What a surface is: the floor, an object top, a wall, or the free air
    /// above the floor.</summary>
    public enum SurfaceKind { Floor, Top, Wall, Air }

    /// <summary>One surface a performer may stand on, rasterised into a grid of clearances.</summary>
    sealed class Surface
    {
        public Snap Plane;
        public SurfaceKind Kind;
        public float Cell;
        public int W, H;
        public Vec2 Min;
        public Vec3 O, Ex, Ey;          // the plane in the rig: origin and axes
        public float[] Clear = System.Array.Empty<float>();
    }
    /// <summary>One spot on a surface: a point in the scan's frame, how much room is
    /// round it, and which surface it is on.</summary>
    readonly record struct Place(Vec3 World, float Clear, int Surface);
    /// <summary>All the spots in the room, and how much floor the scan left free.</summary>
    sealed record Result(List<Surface> Surfaces, List<Place> Places, float Area, string Summary)
    {
        /// <summary>The room map these places came from, or null when the scan had only planes.</summary>
        public RoomMap Map;
        /// <summary>The floor outline in xz.</summary>
        public Vec2[] FloorXZ = System.Array.Empty<Vec2>();
        public float FloorY;
        /// <summary>The roof: 15 cm under a ceiling plane when the scan has one, otherwise
        /// 2.4 m above the floor.</summary>
        public float TopY;
    }

    /// <summary>A plane in the scan, with its own axes and its outline in them.</summary>
    sealed class Snap
    {
        public PlaneKind Kind;
        public Vec3 O, Ax, Ay, Az;
        public Vec3 ToWorld(Vec2 q) => O + Ax * q.x + Ay * q.y;
        public Vec3 ToLocal(Vec3 w)
        {
            var r = w - O;
            return new Vec3(Vec3.Dot(r, Ax), Vec3.Dot(r, Ay), Vec3.Dot(r, Az));
        }
        public string Uuid = "";
        public string Name = "";
        public Vec2[] Outline = System.Array.Empty<Vec2>();
    }

    /// <summary>An object in the scan: centre, axes and half sizes.</summary>
    sealed class Box
    {
        public Vec3 C;
        public IEnumerable<Vec3> Corners()
        {
            for (var i = 0; i < 8; i++)
                yield return C + Axes[0] * (Half[0] * ((i & 1) == 0 ? -1 : 1)) + Axes[1] * (Half[1] * ((i & 2) == 0 ? -1 : 1)) + Axes[2] * (Half[2] * ((i & 4) == 0 ? -1 : 1));
        }
        public float Bottom => Corners().Min(c => c.y);
        public float TopY => Corners().Max(c => c.y);
        /// <summary>The axis that points up or down, or -1 when none does.</summary>
        public int Vertical()
        {
            for (var a = 0; a < 3; a++) if (MathF.Abs(Axes[a].y) > 0.9f) return a;
            return -1;
        }
        public string Uuid = "";
        public string Name = "";
        public Vec3[] Axes = new Vec3[3];
        public float[] Half = new float[3];
    }

    public const float FloorCell = 0.15f, TopCell = 0.06f, WallCell = 0.15f;   // metres
    /// <summary>How close a spot may be to the player.</summary>
    public const float PlayerClear = 0.7f;
    /// <summary>How close a spot may be to the kit.</summary>
    public const float KitClear = 0.6f;
    public const float ObstacleMargin = 0.15f;
    /// <summary>The least room a floor spot needs round it.</summary>
    public const float FloorMinClear = 0.3f;
    public const float TopMinClear = 0.12f;
    public const float WallMinClear = 0.30f;       // room to stand up against
    public const float MaxRadius = 1f;
    /// <summary>The grid cell is coarsened so a plane never has more than this many cells per side.</summary>
    public const int MaxCells = 90;
    public const int MaxPlaces = 300;

    Task<Result> pending;
    int version;                       // bumped when a new plan lands or the rig moves
    int frame;
    Result built = new([], [], 0, "");
    readonly Dictionary<int, Vec3> previous = new();
    readonly Dictionary<int, Assigned> assigned = new();
    Result assignedFor;                // the plan the cached answers were taken from
    Vec3 rigO, rigX;                   // the rig's frame when they were taken
    Vec3 builtHead, builtKit;
    Matrix toWorld = Matrix.Identity, toRig = Matrix.Identity;
    Matrix worldToBuilt = Matrix.Identity, builtToWorld = Matrix.Identity;

    sealed class Assigned
    {
        public Vec3 Src;
        public float Pref;
        public int Version, Asked;
        public bool Ok;
        public Placement Pl;
        public Vec3 AtW;       // the spot it stands at, world, and how much room round it
        public float R;        // — what the rest move around
    }
    public int Assignments { get; private set; }   // full decisions, for the Hub's read
    public int ShiftRebuilds { get; private set; } // rebuilds on a moved scan
    public int Builds { get; private set; }        // build passes, shifted or not

    // The scan can move at run time: the headset re-anchors the floor as its confidence
    // grows. If the floor plane lands this far from where it was when the plan was built,
    // the plan is wrong: rebuild against the new frame. Only a real scan change rebuilds.
    public const float ShiftM = 0.05f, ShiftDeg = 1f;
    /// <summary>A shift must hold this long before the plan is thrown away: one odd scan
    /// frame should not rebuild on its own.</summary>
    public const double ShiftSettleSec = 0.5;
    /// <summary>And a second shift rebuild waits this long after the first, so the plan
    /// gets to settle and tracks get assigned.</summary>
    public const double ShiftMinGapSec = 3;
    double builtAt = double.NegativeInfinity;
    int builtCount = -1;
    bool builtFloorKnown;
    Vec3 builtFloorPos;
    Quat builtFloorRot = Quat.Identity;
    double shiftSince = double.NaN, lastShiftRebuild = double.NegativeInfinity;

    /// <summary>Tests/headless run the build inline instead of on a worker.</summary>
    public bool Synchronous;

    /// <summary>Off: the free spots no longer keep clear of the player and the instrument,
    /// and a moved scan does not re-plan. For the visiting session — a visitor's body is
    /// not either of those, so keeping the host's stage spots clear of them would shrink
    /// the host's own stage exactly when a visitor is there.</summary>
    public bool KeepClearOfYou = true;

    /// <summary>Set by <see cref="Invalidate"/>: the next <see cref="Update"/> re-plans.</summary>
    private bool rebuildWanted;

    /// <summary>A point of the plan's frame in the world as it is now.</summary>
    public Vec3 BuiltToWorldNow(Vec3 p) => builtToWorld.Transform(p);
    public bool Ready => built.Places.Count > 0;
    public int Places => built.Places.Count;
    public int Surfaces => built.Surfaces.Count;
    public float FreeFloorArea => built.Area;
    public string Summary => pending == null || built.Summary.Length != 0 ? built.Summary : "reading the room…";
    public int PlacesOf(SurfaceKind k) => built.Places.Count(p => built.Surfaces[p.Surface].Kind == k);

    public void Invalidate() { rebuildWanted = true; }

    /// <summary>Come up to date with the situation (rig pose, player and kit in the world) and
    /// re-plan if the scan moved. Cheap while it isn't changing.</summary>
    public void Update(IReadOnlyList<RoomPlane> planes, IReadOnlyList<RoomVolume> volumes, RoomMap map, Matrix rigToWorld, Vec3 headWorld, Vec3 kitWorld, double now)
    {
        toWorld = rigToWorld;
        toRig = rigToWorld.Inverse;
        if (pending is { IsCompleted: true })
        {
            if (pending.IsCompletedSuccessfully) built = pending.Result;
            else { Log.Warn("RoomStages: " + pending.Exception?.InnerException); built = new([], [], 0, "couldn't read the room"); }
            pending = null;
        }
        var count = 0;
        foreach (var p in planes) if (p.Located) count++;
        foreach (var v in volumes) if (v.Located) count++;
        // Only a map object that is not the one the last plan was started from re-plans, and never
        // while a build is still running; the same map handed in again costs nothing.
        var resample = pending == null && !ReferenceEquals(map, builtMap);
        if (resample) builtMap = map;
        // The scan is measured against itself: the floor plane's pose in the world moving
        // by more than ShiftM or turning by more than ShiftDeg since the last plan.
        float deg = ShiftDeg * System.MathF.PI / 180;
        RoomPlane floorPlane = null;
        foreach (var p in planes) if (p.Located && p.Kind == PlaneKind.Floor && p.Label != "MESH_SURFACE") { floorPlane = p; break; }
        bool shifted = false;
        if (floorPlane != null && builtFloorKnown)
        {
            var q = floorPlane.Pose.orientation;
            // The absolute dot product of two unit quaternions is the cosine of half the angle
            // between them, and q and -q count as the same turn. Comparing it with cos(1°) rather
            // than cos(0.5°) lets the floor turn up to about 2° before it counts as moved.
            float align = System.MathF.Abs(q.x * builtFloorRot.x + q.y * builtFloorRot.y + q.z * builtFloorRot.z + q.w * builtFloorRot.w);
            if (KeepClearOfYou && (Dist(floorPlane.Pose.position, builtFloorPos) > ShiftM || align < System.MathF.Cos(deg)))
            {
                // Only once the shift has held for a while, and not straight after the
                // last shift rebuild.
                if (double.IsNaN(shiftSince)) shiftSince = now;
                // A shift that has held for 0.5 s still waits until 3 s have passed since the last
                // shift rebuild. shiftSince stays set in the meantime, so the rebuild happens as
                // soon as the gap is up.
                shifted = now - shiftSince >= ShiftSettleSec && now - lastShiftRebuild >= ShiftMinGapSec;
            }
            else shiftSince = double.NaN;
        }
        // Head and kit feed the plan: if they moved far since the last plan, the spots are
        // stale. Ignored when the player and the instrument are not kept clear of the stage.
        var situationChanged = KeepClearOfYou && (HDist(headWorld, builtHead) > 0.75f || HDist(kitWorld, builtKit) > 0.3f);
        // Only one build runs at a time. While one is pending, changes pile up and are judged
        // again once it lands, because builtCount, builtHead and builtKit keep their old values
        // until then.
        if (pending == null && (resample || shifted || count != builtCount || situationChanged || rebuildWanted))
        {
            rebuildWanted = false;
            if (shifted)
            {
                lastShiftRebuild = now;
                ShiftRebuilds++;
                Log.Info($"RoomStages: the room scan moved ({Dist(floorPlane.Pose.position, builtFloorPos):0.00} m): reading the room again");
            }
            // Cleared on every rebuild, whatever set it off, so a shift seen before this plan has
            // to hold again against the new plan's floor pose.
            shiftSince = double.NaN;
            // The floor's pose this plan is built against.
            builtFloorKnown = floorPlane != null;
            if (floorPlane != null) { builtFloorPos = floorPlane.Pose.position; builtFloorRot = floorPlane.Pose.orientation; }
            // Snapshot on the scene thread; the grids and the distance checks run off it.
            var snaps = new List<Snap>();
            // Mesh-surface planes are left out here and in the floor search above, so only the
            // labelled planes become surfaces.
            foreach (var p in planes)
                if (p.Located && p.Label != "MESH_SURFACE")
                {
                    var q = p.Pose.orientation;
                    snaps.Add(new () { Uuid = p.Uuid, Name = NameOf(p.Label, p.Kind), Kind = p.Kind, O = p.Pose.position,
                        Ax = q * new Vec3(1, 0, 0), Ay = q * new Vec3(0, 1, 0), Az = q * new Vec3(0, 0, 1),
                        Outline = (Vec2[])p.Outline.Clone() });
                }
            var boxes = new List<Box>();
            foreach (var v in volumes)
                if (v.Located)
                {
                    var q = v.Pose.orientation;
                    var size = v.Max - v.Min;
                    // Centre in the world, the volume's own rotated axes, half its size.
                    boxes.Add(new () { Uuid = v.Uuid, Name = NameOf(v.Label, PlaneKind.Other),
                        C = v.ToWorld((v.Min + v.Max) * 0.5f),
                        Axes = [q * new Vec3(1, 0, 0), q * new Vec3(0, 1, 0), q * new Vec3(0, 0, 1)],
                        Half = [System.MathF.Abs(size.x) / 2, System.MathF.Abs(size.y) / 2, System.MathF.Abs(size.z) / 2] });
                }
            var head = headWorld;
            var kit = kitWorld;
            var mp = map;
            Builds++;
            // In Synchronous mode the plan lands at once; otherwise the old plan stays in use
            // until the task completes in a later Update.
            if (Synchronous) built = Build(snaps, boxes, head, kit, mp);
            else pending = Task.Run(() => Build(snaps, boxes, head, kit, mp));
            builtCount = count;
            builtAt = now;
            builtHead = headWorld;
            builtKit = kitWorld;
        }

        // When a moved scan does not re-plan (the visiting session), the plan is carried
        // along by how far the floor has moved since it was built.
        if (!KeepClearOfYou && floorPlane != null && builtFloorKnown)
        {
            // The transform from the plan's frame to the world: undo the floor pose the plan was
            // built at, then apply the floor pose now. In the world frame a vector is
            // row-multiplied, so the left factor is applied first.
            builtToWorld = new Pose(builtFloorPos, builtFloorRot).ToMatrix().Inverse * floorPlane.Pose.ToMatrix();
            worldToBuilt = builtToWorld.Inverse;
        }
        else
        {
            // With re-planning on, a moved scan rebuilds the plan in the new frame, so no carrying
            // is needed.
            worldToBuilt = Matrix.Identity;
            builtToWorld = Matrix.Identity;
        }
        // The surfaces carried into the rig; a new plan or a moved rig makes the cached
        // answers stale.
        {
            // A surface's frame in the rig is worked out again every frame, because the rig moves
            // and a carried plan moves with the floor. Free reads these fields.
            foreach (var s in built.Surfaces) { s.O = toRig.Transform(builtToWorld.Transform(s.Plane.O)); s.Ex = toRig.TransformNormal(builtToWorld.TransformNormal(s.Plane.Ax)); s.Ey = toRig.TransformNormal(builtToWorld.TransformNormal(s.Plane.Ay)); }
            // A new Result object bumps version, and every cached Assigned answer goes stale on
            // its next StageFor.
            if (built != assignedFor) { assignedFor = built; version++; }
            var rigNow = rigToWorld.Transform(Vec3.Zero);
            var rigXNow = rigToWorld.TransformNormal(Vec3.Right);
            // The rig counts as moved when its origin shifts more than 5 cm, or when its x axis
            // tips by more than about 1.1°: a chord of 0.02 on a unit vector.
            if (Dist(rigNow, rigO) > ShiftM || Dist(rigXNow, rigX) > 0.02f) { rigO = rigNow; rigX = rigXNow; version++; }
        }
        frame++;
    }

    static string NameOf(string label, PlaneKind kind)
    {
        // Labels carry flags after the first comma.
        var n = label.Split(',')[0].Trim().TrimEnd('\0').ToLowerInvariant().Replace('_', ' ');
        // An empty label, or one that is only a comma, takes the plane kind's name, for example
        // "floor" or "other".
        return n.Length > 0 ? n : kind.ToString().ToLowerInvariant();
    }

    /// <summary>The room map the last plan was started from.</summary>
    RoomMap builtMap;

    static Result Build(List<Snap> planes, List<Box> boxes, Vec3 head, Vec3 kit, RoomMap map)
    {
        var surfaces = new List<Surface>();
        var places = new List<Place>();
        // The floor is the first near-horizontal floor plane; without one, the map's
        // own bounds and height.
        Snap floor = planes.FirstOrDefault(p => p.Kind == PlaneKind.Floor && MathF.Abs(p.Az.y) > 0.9f);
        if (floor == null && map is { W: > 0 })
        {
            var minx = map.MinX; var maxx = map.MinX + map.W * map.Cell;
            var minz = map.MinZ; var maxz = map.MinZ + map.H * map.Cell;
            // The map's frame turns into a plane frame with Ay = -z. Outline y is therefore -z,
            // which is why the z bounds are negated and swapped.
            floor = new Snap { Name = "floor", Kind = PlaneKind.Floor, O = new Vec3(0, map.FloorY, 0),
                Ax = new Vec3(1, 0, 0), Ay = new Vec3(0, 0, -1), Az = new Vec3(0, 1, 0),
                Outline = [new Vec2(minx, -maxz), new Vec2(maxx, -maxz), new Vec2(maxx, -minz), new Vec2(minx, -minz)] };
        }
        if (floor == null)
        {
            return new (surfaces, places, 0, planes.Count == 0 && boxes.Count == 0 ? "the room scan has nothing in it yet" : "no floor in the room scan");
        }
        // The grids and Footprint expect the floor's normal to point up. Flipping both Az and Ay
        // keeps Ax × Ay = Az.
        if (floor.Az.y < 0) { floor.Az = -floor.Az; floor.Ay = -floor.Ay; floor.Outline = floor.Outline.Select(v => new Vec2(v.x, -v.y)).ToArray(); }   // keep the builder's handedness
        var floorY = floor.O.y;

        // Footprints in the floor's plane: the horizontal planes' outlines and the boxes'.
        var regionSnaps = new HashSet<string>(planes.Select(p => p.Uuid));
        // The near-horizontal planes that are neither floor nor ceiling, such as tables. They
        // give footprints and tops; upright walls come from PlaneKind.Wall further down.
        var flatPlanes = planes.Where(p => p.Kind is not (PlaneKind.Floor or PlaneKind.Ceiling) && MathF.Abs(p.Az.y) > 0.9f).ToList();
        var footprints = new List<Vec2[]>();
        foreach (var p in flatPlanes) footprints.Add(p.Outline.Select(o => Flat(floor.ToLocal(p.ToWorld(o)))).ToArray());
        foreach (var b in boxes) footprints.Add(Footprint(b, floor));

        var floorCell = FloorCell;
        var floorOutline = floor.Outline;

        // --- floor: free = inside, and clear of the objects, your player and instrument.
        // With a map, the map's own floor clearance stands in for the footprints. ---
        var mp = map;
        var fo = floorOutline;
        var wholeFloor = Grid(floor, SurfaceKind.Floor, floorCell, (q, w) =>
        {
            if (!RoomGeometry.Inside(fo, q)) return 0;
            var d = RoomGeometry.EdgeDistance(fo, q);
            // The map's floor clearance is pulled in by 5 cm. ShiftM is reused here only as a
            // length.
            if (mp != null) d = Math.Min(d, mp.FloorClearAt(w) - ShiftM);
            else foreach (var fp in footprints)
            {
                if (RoomGeometry.Inside(fp, q)) return 0;
                // Footprint edges are kept ObstacleMargin (15 cm) further off.
                d = Math.Min(d, RoomGeometry.EdgeDistance(fp, q) - ObstacleMargin);
            }
            d = Math.Min(d, HDist(w, head) - PlayerClear);
            d = Math.Min(d, HDist(w, kit) - KitClear);
            // Negative clearances become 0, so 0 means blocked everywhere, and Free and AddPlaces
            // rely on that.
            return Math.Max(d, 0);
        });
        var area = 0f;
        // Free floor area counts whole cells. For example, 200 free cells of 0.15 m give 200 ×
        // 0.0225 = 4.5 m². A coarsened cell changes this size.
        foreach (var c in wholeFloor.Clear) if (c > 0) area += wholeFloor.Cell * wholeFloor.Cell;
        surfaces.Add(wholeFloor);
        AddPlaces(places, wholeFloor, 0, FloorMinClear);

        // --- tops: the top of each map region, named after the plane or object it matches,
        //      else each horizontal plane, and without a map each object box's top too. ---
        var tops = new List<Snap>();
        var mapOf = new Dictionary<Snap, int>();
        if (map != null)
            foreach (var r in map.Tops)
            {
                var name = "flat surface";
                foreach (var pl in flatPlanes)
                    if (MathF.Abs(pl.O.y - r.Height) < 0.08f && RoomGeometry.Inside(pl.Outline, Flat(pl.ToLocal(r.Best)))) name = pl.Name;
                foreach (var b in boxes)
                    if (MathF.Abs(b.TopY - r.Height) < 0.10f && RoomGeometry.Inside(Footprint(b, new Snap { O = new Vec3(0, r.Height, 0), Ax = new Vec3(1, 0, 0), Ay = new Vec3(0, 0, -1), Az = new Vec3(0, 1, 0) }), new Vec2(r.Best.x, -r.Best.z)))
                        name = b.Name;
                var topSnap = new Snap { Uuid = "map", Name = name, Kind = PlaneKind.Other,
                    O = new Vec3(0, r.Height, 0), Ax = new Vec3(1, 0, 0), Ay = new Vec3(0, 0, -1), Az = new Vec3(0, 1, 0),
                    Outline = [new Vec2(r.MinX, -r.MaxZ), new Vec2(r.MaxX, -r.MaxZ), new Vec2(r.MaxX, -r.MinZ), new Vec2(r.MinX, -r.MinZ)] };
                tops.Add(topSnap); mapOf[topSnap] = r.Id;
            }
        else
            foreach (var p in flatPlanes)
            {
                var q = p;
                // A plane facing down is mirrored to face up. Ay and Az are flipped together so
                // the frame keeps its handedness, and the outline's y is flipped to match.
                if (q.Az.y < 0) q = new () { Uuid = p.Uuid, Name = p.Name, Kind = p.Kind, O = p.O, Ax = p.Ax, Ay = -p.Ay, Az = -p.Az,
                    Outline = p.Outline.Select(v => new Vec2(v.x, -v.y)).ToArray() };   // facing up
                tops.Add(q);
            }
        if (map == null)
            foreach (var b in boxes)
                if (!regionSnaps.Contains(b.Uuid))
                {
                    var v = b.Vertical();
                    if (v < 0) continue;
                    var n = b.Axes[v].y > 0 ? b.Axes[v] : -b.Axes[v];
                    var a1 = (v + 1) % 3; var a2 = (v + 2) % 3;
                    var u = b.Axes[a1]; var w = b.Axes[a2];
                    if (Vec3.Cross(u, w).y < 0) w = -w;
                    var hu = b.Half[a1]; var hw = b.Half[a2];
                    // Both half sizes must be at least 12 cm, so the top is at least 24 cm across
                    // on each side.
                    if (hu < TopMinClear || hw < TopMinClear) continue;          // nothing you could stand a prop on
                    tops.Add(new () { Uuid = b.Uuid, Name = b.Name, Kind = PlaneKind.Other, O = b.C + n * b.Half[v], Ax = u, Ay = w, Az = n,
                        Outline = [new Vec2(-hu, -hw), new Vec2(hu, -hw), new Vec2(hu, hw), new Vec2(-hu, hw)] });
                }

        var regionTops = 0;
        foreach (var pl in tops)
        {
            // Only tops within reach: 20 cm to 1.6 m above the floor.
            var above = pl.O.y - floorY;
            if (above < 0.2f || above > 1.6f) continue;
            var outline = pl.Outline;
            // Objects standing on this top are kept clear of, unless the map already did.
            var on = new List<Vec2[]>();
            foreach (var b in boxes)
                if (b.Uuid != pl.Uuid && MathF.Abs(b.Bottom - pl.O.y) < 0.15f) on.Add(Footprint(b, pl));
            var fromMap = mapOf.TryGetValue(pl, out var region);
            var s = Grid(pl, SurfaceKind.Top, TopCell, (q, w) =>
            {
                if (!RoomGeometry.Inside(outline, q)) return 0;
                // A map region's own clearance replaces both the outline edge distance and the
                // objects standing on it.
                var d = fromMap ? mp.ClearAt(w, region) : RoomGeometry.EdgeDistance(outline, q);
                if (!fromMap) foreach (var inner in on)
                    {
                        if (RoomGeometry.Inside(inner, q)) return 0;
                        d = Math.Min(d, RoomGeometry.EdgeDistance(inner, q) - ShiftM);
                    }
                d = Math.Min(d, HDist(w, kit) - KitClear);
                // The player clearance is only 40 cm here instead of PlayerClear, since tops are
                // within reach height.
                d = Math.Min(d, HDist(w, head) - 0.4f);
                return Math.Max(d, 0);
            });
            surfaces.Add(s);
            var before = places.Count;
            AddPlaces(places, s, surfaces.Count - 1, TopMinClear);
            if (places.Count > before) regionTops++;
        }
        int regionWalls = 0;

        // --- walls: the wall planes, and the faces of objects at least 30 cm tall that
        //      face the player, between 35 cm and 2.4 m above the floor, clear of what
        //      stands in front of them. ---
        var mapWalls = new List<Snap>();
        // Only the PlaneKind.Wall planes go in here. Object faces are added to the same list next.
        foreach (var p in planes) if (p.Kind == PlaneKind.Wall) mapWalls.Add(p);
        foreach (var b in boxes)
        {
            var v = b.Vertical();
            if (v >= 0 && b.Half[v] * 2 >= 0.3f)        // 30 cm is really wall
            {
                var vUp = b.Axes[v].y > 0 ? b.Axes[v] : -b.Axes[v];
                for (var i = 0; i < 4; i++)
                {
                    var a = i < 2 ? (v + 1) % 3 : (v + 2) % 3;        // the face's normal axis
                    var along = i < 2 ? (v + 2) % 3 : (v + 1) % 3;    // the axis along the face
                    var n = b.Axes[a] * (i % 2 == 0 ? 1 : -1);
                    var c = b.C + n * b.Half[a];
                    // The face normal n points out from the box, so the face is kept only when the
                    // head is on the side it faces.
                    if (Vec3.Dot(n, head - c) <= 0) continue;   // facing away from the player
                    if (2 * b.Half[along] < 0.4f) continue;     // a strip, not a wall
                    var en = b.Axes[along];
                    // The face's x axis is set so that en × up points along n, matching Ax × Ay =
                    // Az.
                    if (Vec3.Dot(Vec3.Cross(en, vUp), n) < 0) en = -en;   // keep the plane's handedness
                    float hLength = b.Half[along], hHeight = b.Half[v];
                    mapWalls.Add(new () { Uuid = b.Uuid, Name = b.Name, Kind = PlaneKind.Other, O = c, Ax = en, Ay = vUp, Az = n,
                        Outline = [new Vec2(-hLength, -hHeight), new Vec2(hLength, -hHeight), new Vec2(hLength, hHeight), new Vec2(-hLength, hHeight)] });
                }
            }
        }
        // The test |Az.y| < 0.3 picks the upright planes that are not walls.
        var uprightPlanes = planes.Where(p => p.Kind == PlaneKind.Other && MathF.Abs(p.Az.y) < 0.3f).ToList();
        foreach (var v in mapWalls)
        {
            // Facing away from the player isn't a place to stand.
            if (Vec3.Dot(v.Az, head - v.O) < 0) continue;
            var rects = new List<(float x0, float y0, float x1, float y1)>();
            // Every box except the wall's own object leaves a keep-out shadow on the wall, taken
            // from its corners.
            foreach (var b in boxes) if (b.Uuid != v.Uuid) Keepout(b.Corners());
            foreach (var p in flatPlanes) Keepout(p.Outline.Select(p.ToWorld));
            foreach (var p in uprightPlanes) Keepout(p.Outline.Select(p.ToWorld), 0.15f);   // other upright planes: only when close
            void Keepout(IEnumerable<Vec3> pts, float maxDepth = PlayerClear)
            {
                var x0 = float.MaxValue; var y0 = float.MaxValue; var x1 = float.MinValue; var y1 = float.MinValue; var d = float.MaxValue;
                foreach (var c in pts)
                {
                    var c2 = v.ToLocal(c);
                    x0 = Math.Min(x0, c2.x); y0 = Math.Min(y0, c2.y); x1 = Math.Max(x1, c2.x); y1 = Math.Max(y1, c2.y);
                    d = Math.Min(d, c2.z);
                }
                // Only things between 10 cm behind the plane and maxDepth in front of it count.
                // The default is PlayerClear (0.7 m); upright planes only count within 15 cm.
                if (d < maxDepth && d > -0.1f)                // in front of the wall, not behind it
                    rects.Add((x0 - 0.1f, y0 - 0.1f, x1 + 0.1f, y1 + 0.1f));   // a body reaches past a corner
            }
            var s = Grid(v, SurfaceKind.Wall, WallCell, (q, w) =>
            {
                // Wall spots only count between 35 cm and 2.4 m above the floor, and the clearance
                // shrinks toward both limits.
                if (w.y < floorY + 0.35f || w.y > floorY + 2.4f || !RoomGeometry.Inside(v.Outline, q)) return 0;
                var d = Math.Min(RoomGeometry.EdgeDistance(v.Outline, q), Math.Min(w.y - (floorY + 0.35f), floorY + 2.4f - w.y));
                foreach (var (x0, y0, x1, y1) in rects)
                {
                    // Inside a keep-out rectangle: no room; otherwise the distance to it
                    // bounds the clearance.
                    var ex = Math.Max(Math.Max(x0 - q.x, q.x - x1), 0);
                    var ey = Math.Max(Math.Max(y0 - q.y, q.y - y1), 0);
                    if (ex <= 0 && ey <= 0) return 0;
                    d = Math.Min(d, MathF.Sqrt(ex * ex + ey * ey));
                }
                // The map is probed at 18, 35 and 55 cm out from the wall; anything occupied there
                // leaves no room to stand.
                if (mp != null && ((mp.Occupied(w + v.Az * 0.18f)) || mp.Occupied(w + v.Az * 0.35f) || mp.Occupied(w + v.Az * 0.55f))) return 0;
                d = Math.Min(d, HDist(w, head) - PlayerClear);
                return Math.Max(d, 0);
            });
            surfaces.Add(s);
            var before = places.Count;
            AddPlaces(places, s, surfaces.Count - 1, WallMinClear);
            if (places.Count > before) regionWalls++;
        }

        // --- air: the map's open spaces above the floor, away from the player and the kit.
        //      They share one Air surface over the floor. ---
        int sm = 0;
        if (map != null && map.Spaces.Count > 0)
        {
            surfaces.Add(new Surface { Plane = floor, Kind = SurfaceKind.Air });
            var airIndex = surfaces.Count - 1;
            foreach (var s in map.Spaces)
            {
                // An air spot needs 90 cm from the head in the horizontal, but only 0.7 m
                // straight-line from the kit.
                if (HDist(s.Centre, head) < 0.9f || Dist(s.Centre, kit) < PlayerClear) continue;
                places.Add(new (s.Centre, s.Radius, airIndex));
                sm++;
            }
        }

        if (places.Count > MaxPlaces)
        {
            // Too many: keep the clearest spots first, not a sweep from the grid's corner.
            places.Sort((a, b) => b.Clear.CompareTo(a.Clear));
            places.RemoveRange(MaxPlaces, places.Count - MaxPlaces);
        }
        var summary = $"{(map != null ? "from the room mesh: " : "")}floor {area:0.0} m² clear, {regionTops} tops, {regionWalls} walls and fronts{(map != null ? $", {sm} spaces in the air" : "")} ({boxes.Count} objects in the scan) → {places.Count} places";
        if (places.Count == 0) summary = $"no clear areas big enough ({boxes.Count} objects, {planes.Count} surfaces in the scan{(map != null ? ", room mesh read" : ", no room mesh")})";
        var topYReal = floorY + 2.4f;
        // The roof is the lowest ceiling plane less 15 cm, and never higher than 2.4 m above the
        // floor.
        foreach (var ceiling in planes) if (ceiling.Kind == PlaneKind.Ceiling) topYReal = Math.Min(topYReal, ceiling.O.y - 0.15f);
        return new (surfaces, places, area, summary)
        { Map = map, FloorY = floorY, TopY = topYReal,
          FloorXZ = floor.Outline.Select(q => { var w = floor.ToWorld(q); return new Vec2(w.x, w.z); }).ToArray() };
    }

    /// <summary>The in-plane part of a plane-local point.</summary>
    static Vec2 Flat(Vec3 v) => new (v.x, v.y);

    /// <summary>A box's footprint in <paramref name="on"/>'s frame: the face across its
    /// vertical axis, or every corner's extents when no axis is near vertical.</summary>
    static Vec2[] Footprint(Box b, Snap on)
    {
        var v = b.Vertical();
        if (v < 0)
        {
            var cs = b.Corners().Select(on.ToLocal).ToList();
            var x0 = cs.Min(c => c.x); var x1 = cs.Max(c => c.x);
            var y0 = cs.Min(c => c.y); var y1 = cs.Max(c => c.y);
            return [new Vec2(x0, y0), new Vec2(x1, y0), new Vec2(x1, y1), new Vec2(x0, y1)];
        }
        var h = (v + 1) % 3; var k = (v + 2) % 3;
        var du = b.Axes[h] * b.Half[h]; var dv = b.Axes[k] * b.Half[k];
        return [Flat(on.ToLocal(b.C - du - dv)), Flat(on.ToLocal(b.C + du - dv)), Flat(on.ToLocal(b.C + du + dv)), Flat(on.ToLocal(b.C - du + dv))];
    }

    static Surface Grid(Snap plane, SurfaceKind kind, float cell, Func<Vec2, Vec3, float> clearance)
    {
        // Coarsen the cell so no side has more than MaxCells cells.
        var lo = plane.Outline[0]; var hi = plane.Outline[0];
        foreach (var p in plane.Outline) { lo = new (Math.Min(lo.x, p.x), Math.Min(lo.y, p.y)); hi = new (Math.Max(hi.x, p.x), Math.Max(hi.y, p.y)); }
        // The cell never shrinks and grows to at least span/90. For example, a 18 m wide plane
        // gets 0.2 m cells instead of 0.15 m.
        cell = Math.Max(cell, Math.Max(hi.x - lo.x, hi.y - lo.y) / MaxCells);
        // Each side has at least one cell, so a degenerate outline still gives a 1×1 grid.
        var w = Math.Max(1, (int)MathF.Ceiling((hi.x - lo.x) / cell));
        var h = Math.Max(1, (int)MathF.Ceiling((hi.y - lo.y) / cell));
        var s = new Surface { Plane = plane, Kind = kind, Cell = cell, W = w, H = h, Min = lo, Clear = new float[w * h] };
        for (var j = 0; j < h; j++) for (var i = 0; i < w; i++)
        {
            var q = new Vec2(lo.x + (i + 0.5f) * cell, lo.y + (j + 0.5f) * cell);
            s.Clear[j * w + i] = clearance(q, plane.ToWorld(q));
        }
        return s;
    }

    static void AddPlaces(List<Place> places, Surface s, int index, float min)
    {
        int Count() => places.Count;
        var start = Count();
        for (var j = 0; j < s.H; j++)
            for (var i = 0; i < s.W; i++)
            {
                var d = s.Clear[j * s.W + i];
                if (d < min) continue;
                // Local maximum of clearance, so spots fall on the middle of free space.
                var peak = true;
                for (var dj = -1; dj <= 1 && peak; dj++)
                    for (var di = -1; di <= 1; di++)
                    {
                        var ii = i + di; var jj = j + dj;
                        // Neighbours off the grid do not block a peak. Ties also stay peaks, so a
                        // flat plateau can give many candidates, and the duplicate check thins
                        // them out.
                        if ((di | dj) == 0 || ii < 0 || jj < 0 || ii >= s.W || jj >= s.H) continue;
                        if (s.Clear[jj * s.W + ii] > d) { peak = false; break; }
                    }
                if (!peak) continue;
                var world = s.Plane.ToWorld(new Vec2(s.Min.x + (i + 0.5f) * s.Cell, s.Min.y + (j + 0.5f) * s.Cell));
                var dup = false;                          // within half its own clearance (at least 25 cm)
                // Duplicates are checked only against spots from this surface, starting at start.
                // For example, a spot with 0.8 m clearance is dropped when it lies within 0.4 m of
                // an earlier one.
                for (var k = start; k < Count() && !dup; k++) dup = Dist(places[k].World, world) < Math.Max(0.25f, d * 0.5f);
                if (!dup) places.Add(new (world, d, index));
            }
    }

    /// <summary>Is the rig-frame point over free space on this surface in the plan
    /// <i>currently</i> built? A rebuild may have taken a spot away since it was decided.</summary>
    public bool Free(int surface, Vec3 rigPoint)
    {
        var surfaces = built.Surfaces;
        // An out-of-range index, including -1 for a floating spot, is never trimmed.
        if (surface < 0 || surface >= surfaces.Count) return true;   // unknown surface: nothing to trim
        var s = surfaces[surface];
        if (s.Kind == SurfaceKind.Air) return true;
        var rel = rigPoint - s.O;
        var x = Vec3.Dot(rel, s.Ex); var z = Vec3.Dot(rel, s.Ey);
        // Rounding down by cell size is the same rounding Grid used for cell centres, so a point
        // maps to the cell it lies in.
        var i = (int)MathF.Floor((x - s.Min.x) / s.Cell);
        var j = (int)MathF.Floor((z - s.Min.y) / s.Cell);
        if (i < 0 || j < 0 || i >= s.W || j >= s.H) return false;    // outside the plane's footprint
        // Needs just over 1 cm of clearance. The grid's exact zeros are blocked, and near-zero
        // values are treated as blocked too.
        return s.Clear[j * s.W + i] > 0.01f;
    }

    /// <summary>
    /// Where this source should sit right now in the room's frame: a performer's
    /// <see cref="Placement"/>, or false when there is no spot to give.
    /// </summary>
    public bool StageFor(int trackId, Vec3 srcRig, Vec3 headRig, float prefersWall, out Placement st)
    {
        // The cached answer is reused while version is unchanged, the source has moved less than
        // 10 cm, and the wall preference has changed by less than 0.05.
        if (assigned.TryGetValue(trackId, out var a) && a.Version == version
            && Dist(a.Src, srcRig) < 0.1f && MathF.Abs(a.Pref - prefersWall) < ShiftM)
        {
            // The same track, the same place, the same situation: the same answer again.
            a.Asked = frame;
            st = a.Pl;
            return a.Ok;
        }
        // An existing entry is updated in place, so the spot it held last time (AtW) is still
        // there for Assign's staying bonus.
        if (a == null) a = new Assigned();
        a.Src = srcRig; a.Pref = prefersWall;
        a.Version = version; a.Asked = frame;
        a.Ok = Assign(trackId, srcRig, headRig, prefersWall, out var pl, out var atW, out var r);
        a.Pl = pl; a.AtW = atW; a.R = r;
        assigned[trackId] = a;
        Assignments++;
        st = a.Pl;
        return a.Ok;
    }

    /// <summary>
    /// The best spot for a track: in front of the player and toward the source, at about
    /// its elevation, with room round it, on a wall or in the air as much as the track
    /// prefers walls, away from the spots other tracks hold, and near its own last spot.
    /// With no spot in front of the player, a floating one on the line to the source.
    /// </summary>
    private bool Assign(int trackId, Vec3 srcRig, Vec3 headRig, float prefersWall, out Placement st, out Vec3 atW, out float atR)
    {
        st = Placement.Around(srcRig);
        atW = Vec3.Zero; atR = 0;
        var b = built;
        var places = b.Places;
        if (places.Count == 0) return false;
        var src = toWorld.Transform(srcRig);
        var head = toWorld.Transform(headRig);
        var toSrc = src - head;
        var flat = new Vec3(toSrc.x, 0, toSrc.z);
        var flatLen = Len(flat);
        var dist = Len(toSrc);
        // A source straight above or below the head has no direction in front of the player, so no
        // spot is given.
        if (flatLen < 1e-3f) return false;
        flat /= flatLen;
        var elevation = MathF.Atan2(toSrc.y, flatLen);
        // The spots the other tracks stand at right now.
        var taken = new List<(Vec3 At, float R)>();
        foreach (var kv in assigned)
            if (kv.Key != trackId && kv.Value.Ok && kv.Value.Version == version && frame - kv.Value.Asked < 120)
                taken.Add((kv.Value.AtW, kv.Value.R));
        var had = assigned.TryGetValue(trackId, out var mine) && mine.Ok;
        var best = -1;
        var bestScore = float.MinValue;
        for (var i = 0; i < places.Count; i++)
        {
            var pl = places[i];
            var kind = b.Surfaces[pl.Surface].Kind;
            var plW = builtToWorld.Transform(pl.World);
            var rel = plW - head;
            rel.y = 0;
            var hd = Len(rel);
            if (hd < KitClear) continue;
            var facing = Vec3.Dot(flat, rel / hd);
            // Only spots within 60° of the horizontal direction to the source count.
            if (facing < 0.5f) continue;
            var plElevation = MathF.Atan2(plW.y - head.y, hd);
            var room = Math.Min(pl.Clear, 1f);
            // Facing outweighs everything else. For example, a spot straight ahead scores 5 for
            // facing, while one at 60° scores 2.5. Clearance above 1 m adds no more.
            var score = 5f * facing - 0.8f * MathF.Abs(elevation - plElevation) + 0.8f * room;
            var upright = kind is SurfaceKind.Wall or SurfaceKind.Air;
            // KitClear is used here as a weight of 0.6. With prefersWall 1, walls and air get
            // +0.6, and with 0, floor and tops get +0.6; air always pays 0.3.
            score += (upright ? KitClear * prefersWall : KitClear * (1 - prefersWall)) - (kind == SurfaceKind.Air ? 0.3f : 0);
            foreach (var (at, r) in taken)
            {
                var overlap = room + r - Dist(at, plW);
                // The overlap with another track's disc is divided by the two radii added
                // together, so the penalty is never more than 0.8.
                if (overlap > 0) score -= 0.8f * overlap / (room + r);
            }
            if (had && Dist(mine.AtW, plW) < 0.3f) score += 0.3f;   // stay where it stood
            if (score > bestScore) { bestScore = score; best = i; }
        }
        var up = new Vec3(0, 1, 0);
        var upR = Norm(toRig.TransformNormal(up));
        // No spot qualified, so the performer floats on the line to the source instead.
        if (best < 0) return Float(b, src, head, dist, headRig, upR, out st, out atW, out atR);
        var place = places[best];
        var surface = b.Surfaces[place.Surface];
        var radius = Math.Min(place.Clear, 1f);
        var placeW = builtToWorld.Transform(place.World);
        atW = placeW; atR = radius;
        // The stage shrinks when the spot is nearer than the source, and never below 0.3. For
        // example, a spot 1.5 m away for a source 3 m away gives 0.5.
        var scale = Math.Clamp(Len(placeW - head) / Math.Max(dist, 0.5f), 0.3f, 1f);
        scale = Math.Min(scale, Math.Max(0.3f, radius / 0.8f));
        // Surface anchors are raised 5 mm along the plane's normal, off the plane.
        var n = builtToWorld.TransformNormal(surface.Plane.Az);
        var anchor = toRig.Transform(surface.Kind == SurfaceKind.Air ? placeW : placeW + n * 0.005f);
        st.OnSurface = true;
        st.Surface = place.Surface;
        st.Radius = radius;
        st.Name = surface.Plane.Name;
        st.Anchor = anchor;
        if (surface.Kind == SurfaceKind.Air)
        {
            var air = radius * 0.8f;
            scale = Math.Min(scale, Math.Max(0.3f, air / PlayerClear));
            Floating(ref st, anchor, headRig, upR, scale, "the air");
            SetBound(ref st, placeW, new Vec3(1, 0, 0), up, new Vec3(0, 0, 1), new Vec3(air, air, air));
        }
        else if (surface.Kind == SurfaceKind.Wall)
        {
            // Upright against the wall, as deep as the room in front of it allows.
            // Measured out from the wall between 15 cm and 80 cm, and at least 37.5 cm, the 2.5 ×
            // start floor.
            var depth = FreeAlong(b, place.World, surface.Plane.Az, 0.15f, 0.8f);
            var nR = Norm(toRig.TransformNormal(n));
            st.Horizontal = false;
            st.N = nR;
            st.Toward = nR;
            st.Up = upR;
            st.Side = Norm(Vec3.Cross(upR, nR));
            st.PA = st.Side;
            st.PB = upR;
            scale = Math.Min(scale, Math.Max(0.3f, depth / 0.5f));
            // The origin stands off the wall by half the free depth, at most 20 cm, and sits half
            // a scaled unit lower.
            st.Origin = anchor + nR * Math.Min(0.2f, depth * 0.5f) - upR * (0.5f * scale);
            st.Depth = Math.Clamp(depth / 1.4f, 0.15f, 0.35f);
            SetBound(ref st, placeW + n * (depth / 2), Norm(Vec3.Cross(up, n)), up, n, new Vec3(radius, radius, depth / 2));
        }
        else
        {
            // Flat on the floor or the top, facing the player, as tall as the room above allows.
            var height = FreeAlong(b, place.World, up, 0.15f, 1.4f);
            var toH = headRig - anchor;
            // Only the horizontal part of the direction to the head is kept, so the stage faces
            // the player without tipping.
            toH -= upR * Vec3.Dot(toH, upR);
            var side = Norm(Vec3.Cross(upR, toH));
            st.Horizontal = true;
            st.N = upR;
            st.Up = upR;
            st.Side = side;
            st.Toward = Norm(Vec3.Cross(side, upR));
            st.PA = side;
            st.PB = st.Toward;
            st.Origin = anchor;
            st.Depth = 1f;
            scale = Math.Min(scale, Math.Max(0.3f, height / 1.4f));
            SetBound(ref st, placeW + up * (height / 2), new Vec3(1, 0, 0), up, new Vec3(0, 0, 1), new Vec3(radius, height / 2, radius));
        }
        st.Scale = scale;
        return true;
    }

    /// <summary>Whether the plan has a room to judge by: a map or a floor outline.</summary>
    public bool KnowsRoom => built.Map != null || built.FloorXZ.Length >= 3;
    public RoomMap Map => built.Map;
    public float FloorWorldY => builtToWorld.Transform(new Vec3(0, built.FloorY, 0)).y;
    public float TopWorldY => builtToWorld.Transform(new Vec3(0, built.TopY, 0)).y;

    /// <summary>Is a world point inside the room's free space, at least
    /// <paramref name="aboveFloor"/> over the floor?</summary>
    public bool InsideWorld(Vec3 w, float aboveFloor = 0.2f) => Inside(built, worldToBuilt.Transform(w), aboveFloor);

    /// <summary>Is a world point where a head can be: over the floor outline (or the map's
    /// free area) and under the roof.</summary>
    public bool HeadInside(Vec3 w)
    {
        var b = built;
        w = worldToBuilt.Transform(w);
        // A head is allowed up to 30 cm above the roof line.
        if (w.y < b.FloorY || w.y > b.TopY + 0.3f) return false;
        if (b.FloorXZ.Length >= 3) return RoomGeometry.Inside(b.FloorXZ, new Vec2(w.x, w.z));
        var m = b.Map;
        return m == null || w.x >= m.MinX && w.x <= m.MinX + m.W * m.Cell && w.z >= m.MinZ && w.z <= m.MinZ + m.H * m.Cell && !m.Occupied(w);
    }

    public Matrix RigToWorld => toWorld;
    public Matrix WorldToRig => toRig;
    /// <summary>Changes whenever a new plan lands.</summary>
    public object RoomKey => built;

    /// <summary>
    /// The source pulled back inside the room along the line from the player: where the
    /// room ends before the source (plus <paramref name="reach"/>), it is put back in
    /// front of that, at a height the room allows, and <paramref name="scale"/> says how
    /// much room is left round it.
    /// </summary>
    public Vec3 InsideRoom(Vec3 srcRig, Vec3 headRig, float reach, out float scale)
    {
        scale = 1;
        var b = built;
        if (b.Map == null && b.FloorXZ.Length < 3) return srcRig;
        var src = toWorld.Transform(srcRig);
        var head = toWorld.Transform(headRig);
        var toSrc = src - head;
        var dist = Len(toSrc);
        if (dist < 0.3f) return srcRig;
        var n = toSrc / dist;
        var open = 0f;
        var max = dist + reach;
        for (var d = 0.3f; d <= max; d += 0.1f)
        {
            // Stepped in 10 cm from 30 cm out, stopping at the first point that is not free. Later
            // free stretches behind a blocked point are never reached.
            if (!Inside(b, worldToBuilt.Transform(head + n * d))) break;
            open = d;
        }
        if (open == 0) return srcRig;
        var floorY = FloorWorldY;
        var topY = TopWorldY;
        // The source is left where it is when the whole line is free and it sits between 30 cm
        // above the floor and the roof.
        if (open >= max - 0.1f && src.y >= floorY + 0.3f && src.y <= topY) return srcRig;
        // For example, 2.3 m open gives (2.3 − 0.3) × 0.45 = 0.9 m, which is then capped at reach.
        var room = Math.Clamp((open - 0.3f) * 0.45f, 0.15f, reach);
        var along = Math.Max(0.5f, Math.Min(dist, open - room));
        var p = head + n * along;
        var lo = floorY + 0.3f + room;
        var hi = topY - room;
        // When the room is too low for the margins, the point goes to the middle of the height
        // between floor and roof.
        p.y = hi > lo ? Math.Clamp(p.y, lo, hi) : (floorY + topY) / 2;
        scale = Math.Clamp(room / reach, 0.2f, 1f);
        return toRig.Transform(p);
    }

    /// <summary>
    /// No spot in front of the player: a floating one on the line from the player to the
    /// source, as far as the room is free along it, sized to the room there.
    /// </summary>
    private bool Float(Result b, Vec3 src, Vec3 head,
        float dist, Vec3 headRig, Vec3 upR, out Placement st, out Vec3 atW, out float atR)
    {
        st = default; atW = Vec3.Zero; atR = 0;
        var n = (src - head) / Math.Max(dist, 1e-3f);
        // How far along the line from the player to the source the room is still free,
        // in 10 cm steps, up to the source's distance.
        var open = 0f;                       // how far along the line is still room
        for (var d = 0.3f; d <= dist; d += 0.1f)
        {
            if (!Inside(b, worldToBuilt.Transform(head + n * d))) break;
            open = d;
        }
        // Room round the performer from what is free along the line, and stood back
        // from where the room ends.
        var d2 = Math.Clamp((open - 0.3f) * 0.4f, 0.15f, KitClear);
        var reach = Math.Max(0.8f, open - d2);
        // When less than 0.9 m is open, the distance is 0.7 × open and at least 0.5 m, even if
        // that passes the open stretch.
        if (open < 0.9f) reach = Math.Max(0.5f, open * PlayerClear);
        var p = head + n * reach;
        // Held at least 40 cm plus the radius above the floor, and the radius below the roof.
        p.y = Math.Clamp(p.y, FloorWorldY + 0.4f + d2, TopWorldY - d2);
        // Where the performer now stands, and how much stage round it — registered so
        // the others see this spot as taken.
        atW = p; atR = d2;
        var scale = Math.Clamp(Math.Min(reach / Math.Max(dist, 0.5f), d2 / PlayerClear), 0.25f, 1f);
        var pr = toRig.Transform(p);
        st = Placement.Around(toRig.Transform(src));
        st.OnSurface = true; st.Surface = -1;
        st.Radius = d2;
        st.Anchor = pr;
        Floating(ref st, pr, headRig, upR, scale, "in front of the wall");
        SetBound(ref st, p, new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1), new Vec3(d2, d2, d2));
        st.Scale = scale;
        return true;
    }

    /// <summary>
    /// An upright stage at <paramref name="anchor"/> facing the player, with no plane under it.
    /// </summary>
    private static void Floating(ref Placement st, Vec3 anchor, Vec3 headRig, Vec3 upR, float scale, string name)
    {
        var toH = headRig - anchor;
        toH -= upR * Vec3.Dot(toH, upR);
        var sideR = Norm(Vec3.Cross(upR, toH));
        st.Horizontal = false;
        st.Floating = true;
        st.Up = upR; st.Side = sideR;
        st.Toward = Norm(Vec3.Cross(sideR, upR));
        st.N = st.Toward; st.PA = sideR; st.PB = upR;
        // The origin is set KitClear × scale below the anchor. KitClear is used only as a length.
        st.Origin = anchor - upR * (KitClear * scale);
        st.Depth = 1f;
        st.Name = name;
    }

    /// <summary>Bound the performer's body to a world box, carried into the rig.</summary>
    private void SetBound(ref Placement st, Vec3 centreW, Vec3 xW, Vec3 yW, Vec3 zW, Vec3 half)
    {
        st.Bounded = true;
        st.BC = toRig.Transform(centreW);
        st.BX = Norm(toRig.TransformNormal(xW));
        st.BY = Norm(toRig.TransformNormal(yW));
        st.BZ = Norm(toRig.TransformNormal(zW));
        st.BH = half;
    }

    static bool Inside(Result b, Vec3 w, float aboveFloor = 0.2f)
    {
        if (w.y < b.FloorY + aboveFloor || w.y > b.TopY) return false;
        if (b.FloorXZ.Length >= 3 && !RoomGeometry.Inside(b.FloorXZ, new (w.x, w.z))) return false;
        return b.Map == null || !b.Map.Occupied(w);
    }

    /// <summary>Free distance from <paramref name="from"/> along <paramref name="dir"/>, in
    /// 10 cm steps from <paramref name="start"/> up to <paramref name="max"/>; never less
    /// than 2.5 times the start.</summary>
    static float FreeAlong(Result b, Vec3 from, Vec3 dir, float start, float max)
    {
        var d = start;
        // aboveFloor of -0.05 lets the probe start right on a floor or top without counting the
        // surface itself as blocked.
        for (; d <= max; d += 0.1f) if (!Inside(b, from + dir * d, aboveFloor: -0.05f)) break;
        // The last free step is d − 0.1. If the first step is already blocked, this gives 2.5 ×
        // start instead of zero.
        return Math.Max(start * 2.5f, d - 0.1f);
    }
    static float Len(Vec3 v) => MathF.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
    static float Dist(Vec3 a, Vec3 b) => Len(a - b);
    static float HDist(Vec3 a, Vec3 b) { var dx = a.x - b.x; var dz = a.z - b.z; return MathF.Sqrt(dx * dx + dz * dz); }
    /// <summary>
    /// A near-zero vector falls back to +z instead of dividing by zero.
    /// </summary>
    static Vec3 Norm(Vec3 v) { var l = Len(v); return l > 1e-6f ? v / l : new (0, 0, 1); }
}

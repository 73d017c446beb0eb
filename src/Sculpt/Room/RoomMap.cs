using StereoKit;
using System;
using System.Collections.Generic;

namespace Sculpt.Room;

/// <summary>
/// The room's occupancy map: the scanned room mesh rasterised into cubic cells over the floor, in
/// the world frame it was built in (the grid runs along x and z, y is up). It answers what is free
/// on the floor, the flat tops of things and the open spaces in the air.
/// </summary>
public sealed class RoomMap
{
    /// <summary>Mesh points this close above the floor are the floor itself.</summary>
    public const float FloorSkin = 0.05f;
    /// <summary>Anything lower than this above the floor is in the way of the floor.</summary>
    public const float BodyHeight = 2f;
    /// <summary>Neighbouring cells whose tops differ by no more than this belong to the same top.</summary>
    public const float TopStep = 0.03f;
    /// <summary>The open air a top needs over it.</summary>
    public const float TopClear = 0.2f;
    public const int MinTopCells = 4;
    public const float MinSpaceRadius = 0.3f;
    public const int MaxSpaces = 24;

    /// <summary>Cells along x (W) and along z (H).</summary>
    public readonly int W, H;
    /// <summary>The cells' size, and the grid's corner.</summary>
    public readonly float Cell, MinX, MinZ;
    public readonly float FloorY;
    /// <summary>Flat tops of things (tables, shelves, seats), each a region of cells.</summary>
    public IReadOnlyList<Top> Tops => tops;
    /// <summary>Open spaces in the air, each the largest ball of free room about its centre.</summary>
    public IReadOnlyList<Space> Spaces => spaces;

    /// <summary>A flat top: its height, its clearest point, and the box of its cells.</summary>
    public readonly record struct Top(int Id, float Height, Vec3 Best, float MinX, float MaxX, float MinZ, float MaxZ);
    public readonly record struct Space(Vec3 Centre, float Radius);

    static readonly (int, int)[] Sides = { (1, 0), (-1, 0), (0, 1), (0, -1) };

    /// <summary>Layers of cells above the floor.</summary>
    readonly int layers;
    /// <summary>By cell, index (z * layers + k) * W + x; layer k spans FloorY + k * Cell upwards.</summary>
    readonly bool[] solid;
    /// <summary>By column, index z * W + x: the scan has something there (else it is outside the room).</summary>
    readonly bool[] seen;
    /// <summary>By column: something stands in the way on the floor there.</summary>
    readonly bool[] blocked;
    /// <summary>By column: the top it belongs to, or -1.</summary>
    readonly int[] top;
    /// <summary>By column: the nearest column that differs, in blocked or in top (-1 for none).</summary>
    readonly int[] floorNear, topNear;
    readonly List<Top> tops = new();
    readonly List<Space> spaces = new();

    /// <summary>Builds the map from the room mesh's triangles, given in world space.</summary>
    public RoomMap(Vec3[] pts, int[] idx, float cell = 0.1f)
    {
        Cell = cell;
        if (pts.Length == 0 || idx.Length < 3)
        {
            solid = seen = blocked = Array.Empty<bool>();
            floorNear = topNear = top = Array.Empty<int>();
            return;
        }
        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
        foreach (var p in pts)
        {
            minX = MathF.Min(minX, p.x); minY = MathF.Min(minY, p.y); minZ = MathF.Min(minZ, p.z);
            maxX = MathF.Max(maxX, p.x); maxY = MathF.Max(maxY, p.y); maxZ = MathF.Max(maxZ, p.z);
        }
        MinX = minX; MinZ = minZ;
        W = Math.Max(1, (int)MathF.Ceiling((maxX - minX) / cell));
        H = Math.Max(1, (int)MathF.Ceiling((maxZ - minZ) / cell));

        // The floor is the height with the most flat mesh area in the lowest half metre.
        const float bin = 0.02f;
        var area = new float[(int)(0.5f / bin) + 1];
        for (int t = 0; t + 2 < idx.Length; t += 3)
        {
            var (a, b, c) = (pts[idx[t]], pts[idx[t + 1]], pts[idx[t + 2]]);
            var (flat, size) = Flatness(a, b, c);
            int i = (int)(((a.y + b.y + c.y) / 3 - minY) / bin);
            if (flat && i < area.Length) area[i] += size;
        }
        int most = 0;
        for (int i = 1; i < area.Length; i++) if (area[i] > area[most]) most = i;
        FloorY = area[most] > 0 ? minY + (most + 0.5f) * bin : minY;
        layers = Math.Max(1, (int)MathF.Ceiling((maxY - FloorY) / cell));

        solid = new bool[W * H * layers];
        seen = new bool[W * H];
        var topY = new float[W * H];
        Array.Fill(topY, float.NaN);
        for (int t = 0; t + 2 < idx.Length; t += 3)
        {
            var (a, b, c) = (pts[idx[t]], pts[idx[t + 1]], pts[idx[t + 2]]);
            var (flat, _) = Flatness(a, b, c);
            // Samples at most half a cell apart, so every cell the triangle passes through gets one.
            float edge = MathF.Max(Dist(a, b), MathF.Max(Dist(b, c), Dist(c, a)));
            int n = Math.Max(1, (int)MathF.Ceiling(edge / (cell * 0.5f)));
            for (int i = 0; i <= n; i++)
                for (int j = 0; i + j <= n; j++)
                {
                    float u = (float)i / n, v = (float)j / n;
                    Mark(a + (b - a) * u + (c - a) * v, flat, topY);
                }
        }

        // The floor: a column is in the way when something stands in it below BodyHeight, or the
        // scan never saw it.
        int body = Math.Min(layers, (int)MathF.Ceiling(BodyHeight / cell));
        blocked = new bool[W * H];
        var floorLabel = new int[W * H];
        for (int col = 0; col < W * H; col++)
        {
            bool inWay = !seen[col];
            for (int k = 0; k < body && !inWay; k++) inWay = solid[Index(col, k)];
            blocked[col] = inWay;
            floorLabel[col] = inWay ? 1 : 0;
        }
        floorNear = Nearest(floorLabel, W, 1, H);

        // The tops: columns whose highest flat surface below BodyHeight has open air over it,
        // joined with neighbours at nearly the same height.
        var candidate = new bool[W * H];
        for (int col = 0; col < W * H; col++)
        {
            if (float.IsNaN(topY[col])) continue;
            int k0 = Layer(topY[col]), k1 = Math.Min(layers - 1, Layer(topY[col] + TopClear));
            bool open = true;
            for (int k = k0 + 1; k <= k1 && open; k++) open = !solid[Index(col, k)];
            candidate[col] = open;
        }
        top = new int[W * H];
        Array.Fill(top, -1);
        var members = new List<int>();
        for (int seed = 0; seed < W * H; seed++)
        {
            if (!candidate[seed] || top[seed] != -1) continue;
            int id = tops.Count;
            members.Clear();
            members.Add(seed);
            top[seed] = id;
            for (int m = 0; m < members.Count; m++)
            {
                int col = members[m], x = col % W, z = col / W;
                foreach (var (dx, dz) in Sides)
                {
                    int nx = x + dx, nz = z + dz;
                    if (nx < 0 || nx >= W || nz < 0 || nz >= H) continue;
                    int next = nz * W + nx;
                    if (!candidate[next] || top[next] != -1) continue;
                    if (MathF.Abs(topY[next] - topY[col]) > TopStep || MathF.Abs(topY[next] - topY[seed]) > 2 * TopStep) continue;
                    top[next] = id;
                    members.Add(next);
                }
            }
            if (members.Count < MinTopCells)
            {
                // Too small to be a top; its cells stay out of every top.
                foreach (var col in members) { top[col] = -2; }
                continue;
            }
            float sum = 0, x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            foreach (var col in members)
            {
                sum += topY[col];
                x0 = MathF.Min(x0, MinX + col % W * cell); x1 = MathF.Max(x1, MinX + (col % W + 1) * cell);
                z0 = MathF.Min(z0, MinZ + col / W * cell); z1 = MathF.Max(z1, MinZ + (col / W + 1) * cell);
            }
            tops.Add(new Top(id, sum / members.Count, default, x0, x1, z0, z1));
        }
        for (int col = 0; col < W * H; col++) if (top[col] == -2) top[col] = -1;
        topNear = Nearest(top, W, 1, H);
        for (int i = 0; i < tops.Count; i++)
        {
            // The clearest cell of each top is its best point.
            float best = -1; Vec3 at = default;
            for (int col = 0; col < W * H; col++)
            {
                if (top[col] != i) continue;
                var c = Centre(col, tops[i].Height);
                float clear = Clearance(c, col, topNear);
                if (clear > best) { best = clear; at = c; }
            }
            tops[i] = tops[i] with { Best = at };
        }

        // The air: free cells of seen columns, each as far as the nearest thing, the floor, the
        // map's edge or its top; the clearest become spaces, none inside an earlier one.
        var airLabel = new int[solid.Length];
        for (int v = 0; v < solid.Length; v++)
            airLabel[v] = solid[v] || !seen[v / (W * layers) * W + v % W] ? 1 : 0;
        var airNear = Nearest(airLabel, W, layers, H);
        var room = new List<(float Clear, Vec3 At)>();
        for (int v = 0; v < solid.Length; v++)
        {
            if (airLabel[v] != 0) continue;
            var c = new Vec3(MinX + (v % W + 0.5f) * cell, FloorY + (v / W % layers + 0.5f) * cell, MinZ + (v / (W * layers) + 0.5f) * cell);
            float clear = MathF.Min(MathF.Min(c.x - MinX, MinX + W * cell - c.x), MathF.Min(c.z - MinZ, MinZ + H * cell - c.z));
            clear = MathF.Min(clear, MathF.Min(c.y - FloorY, FloorY + layers * cell - c.y));
            if (airNear[v] >= 0)
            {
                int f = airNear[v];
                var fc = new Vec3(MinX + (f % W + 0.5f) * cell, FloorY + (f / W % layers + 0.5f) * cell, MinZ + (f / (W * layers) + 0.5f) * cell);
                clear = MathF.Min(clear, Dist(c, fc) - cell / 2);
            }
            if (clear >= MinSpaceRadius) room.Add((clear, c));
        }
        room.Sort((p, q) => q.Clear.CompareTo(p.Clear));
        foreach (var (clear, at) in room)
        {
            if (spaces.Count >= MaxSpaces) break;
            bool inside = false;
            foreach (var s in spaces) inside |= Dist(at, s.Centre) < s.Radius;
            if (!inside) spaces.Add(new Space(at, clear));
        }
    }

    /// <summary>Is the point in something, under the floor, or over a part the scan never saw?
    /// Beyond the grid nothing is known, and it is not.</summary>
    public bool Occupied(Vec3 world)
    {
        int col = ColumnAt(world);
        if (col < 0) return false;
        if (!seen[col] || world.y < FloorY) return true;
        int k = Layer(world.y);
        return k < layers && solid[Index(col, k)];
    }

    /// <summary>How far the point is, across the floor, from anything standing in the way (0 when
    /// in the way, or beyond the grid).</summary>
    public float FloorClearAt(Vec3 world)
    {
        int col = ColumnAt(world);
        if (col < 0 || blocked[col]) return 0;
        return Clearance(world, col, floorNear);
    }

    /// <summary>How far the point is, across the top, from the top's edge (0 when it is not over
    /// that top).</summary>
    public float ClearAt(Vec3 world, int region)
    {
        int col = ColumnAt(world);
        if (col < 0 || top[col] != region) return 0;
        return Clearance(world, col, topNear);
    }

    /// <summary>Across x and z: the distance to the nearest cell of another kind, or to the grid's
    /// edge when that is nearer.</summary>
    float Clearance(Vec3 w, int col, int[] near)
    {
        float clear = MathF.Min(MathF.Min(w.x - MinX, MinX + W * Cell - w.x), MathF.Min(w.z - MinZ, MinZ + H * Cell - w.z));
        int f = near[col];
        if (f >= 0)
        {
            var c = Centre(f, w.y);
            float dx = w.x - c.x, dz = w.z - c.z;
            clear = MathF.Min(clear, MathF.Sqrt(dx * dx + dz * dz) - Cell / 2);
        }
        return MathF.Max(clear, 0);
    }

    void Mark(Vec3 p, bool flat, float[] topY)
    {
        int x = Math.Clamp((int)MathF.Floor((p.x - MinX) / Cell), 0, W - 1);
        int z = Math.Clamp((int)MathF.Floor((p.z - MinZ) / Cell), 0, H - 1);
        int col = z * W + x;
        seen[col] = true;
        if (p.y < FloorY + FloorSkin) return;
        solid[Index(col, Math.Min(Layer(p.y), layers - 1))] = true;
        if (flat && p.y <= FloorY + BodyHeight && !(topY[col] >= p.y)) topY[col] = p.y;
    }

    int ColumnAt(Vec3 w)
    {
        int x = (int)MathF.Floor((w.x - MinX) / Cell), z = (int)MathF.Floor((w.z - MinZ) / Cell);
        return x < 0 || x >= W || z < 0 || z >= H ? -1 : z * W + x;
    }

    int Layer(float y) => (int)MathF.Floor((y - FloorY) / Cell);
    int Index(int col, int k) => (col / W * layers + k) * W + col % W;
    Vec3 Centre(int col, float y) => new Vec3(MinX + (col % W + 0.5f) * Cell, y, MinZ + (col / W + 0.5f) * Cell);

    static float Dist(Vec3 a, Vec3 b)
    {
        float x = a.x - b.x, y = a.y - b.y, z = a.z - b.z;
        return MathF.Sqrt(x * x + y * y + z * z);
    }

    /// <summary>Whether a triangle lies flat (its normal within about 25° of vertical), and its area.</summary>
    static (bool Flat, float Area) Flatness(Vec3 a, Vec3 b, Vec3 c)
    {
        float ux = b.x - a.x, uy = b.y - a.y, uz = b.z - a.z, vx = c.x - a.x, vy = c.y - a.y, vz = c.z - a.z;
        float nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
        float len = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
        return (len > 0 && MathF.Abs(ny) > 0.9f * len, len / 2);
    }

    /// <summary>
    /// For each cell of an nx × ny × nz grid (index (z * ny + y) * nx + x), the nearest cell whose
    /// label differs from its own, or -1 when there is none. Two sweeps pass the nearest one found
    /// on to the neighbours, which is close to exact for distances within a room.
    /// </summary>
    static int[] Nearest(int[] label, int nx, int ny, int nz)
    {
        var near = new int[label.Length];
        var best = new float[label.Length];
        Array.Fill(near, -1);
        Array.Fill(best, float.MaxValue);
        for (int pass = 0; pass < 2; pass++)
            for (int n = 0; n < label.Length; n++)
            {
                int c = pass == 0 ? n : label.Length - 1 - n;
                int x = c % nx, y = c / nx % ny, z = c / (nx * ny);
                for (int dz = -1; dz <= 1; dz++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            // Only the neighbours this sweep has already been through.
                            int o = (dz * ny + dy) * nx + dx;
                            if (pass == 0 ? o >= 0 : o <= 0) continue;
                            if (x + dx < 0 || x + dx >= nx || y + dy < 0 || y + dy >= ny || z + dz < 0 || z + dz >= nz) continue;
                            int m = c + o;
                            int f = label[m] != label[c] ? m : near[m];
                            if (f < 0) continue;
                            int fx = f % nx - x, fy = f / nx % ny - y, fz = f / (nx * ny) - z;
                            float d2 = fx * fx + fy * fy + fz * fz;
                            if (d2 < best[c]) { best[c] = d2; near[c] = f; }
                        }
            }
        return near;
    }
}

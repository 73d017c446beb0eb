/*
 * Tests placing tracks in a scanned room. A fixed room of planes and one table volume is fed
 * synchronously to RoomStages. EmitterPlaces.Update then gives each track a surface toward its
 * source, and TryGet reads that surface at a chosen time. The tests cover which surface is picked
 * and the fall back to virtual surfaces without a room or in mist. They also cover timed fades
 * with a cap on moves per frame, and the delay before a head outside the room counts.
 */
using Sculpt;
using Sculpt.Music;
using Sculpt.Room;
using StereoKit;
using Xunit;

namespace Tests;

/// <summary>A 4 m square room scanned as planes and volumes: a floor at y = 0, two walls (ahead at z = −2, left at x = −2) and a
/// table at the right front, seen from a head standing in the middle.</summary>
[Collection("Visuals")]
public sealed class VisRoomTests
{
    static readonly Vec3 Head = new(0, 1.6f, 0);
    /// <summary>
    /// x = −√½, w = √½ is a −90° turn about x, which takes local +z to world +y.
    /// </summary>
    static readonly Quat FaceUp = new() { x = -MathF.Sqrt(0.5f), w = MathF.Sqrt(0.5f) };   // the plane's +z turned up

    /// <summary>
    /// Extents are half sizes about the pose centre, so each wall is 4 m wide and 2.5 m tall, and
    /// its centre at y = 1.25 puts its foot on the floor.
    /// </summary>
    static RoomPlane Plane(string label, PlaneKind kind, Vec3 at, Quat q, float halfX, float halfY) =>
        new() { Label = label, Kind = kind, Located = true, Pose = new Pose(at, q), Min = new Vec2(-halfX, -halfY), Max = new Vec2(halfX, halfY) };

    static readonly RoomPlane[] Planes =
    [
        Plane("FLOOR", PlaneKind.Floor, Vec3.Zero, FaceUp, 2, 2),
        Plane("WALL_FACE", PlaneKind.Wall, new Vec3(0, 1.25f, -2), Quat.LookDir(0, 0, -1), 2, 1.25f),
        Plane("WALL_FACE", PlaneKind.Wall, new Vec3(-2, 1.25f, 0), Quat.LookDir(-1, 0, 0), 2, 1.25f),
        Plane("TABLE", PlaneKind.Table, new Vec3(1.2f, 0.75f, -0.5f), FaceUp, 0.4f, 0.3f),
    ];

    /// <summary>
    /// The volume's origin is on the floor and Max.y is 0.75, so the box top meets the TABLE plane.
    /// </summary>
    static readonly RoomVolume[] Volumes =
        [new() { Label = "TABLE", Located = true, Pose = new Pose(new Vec3(1.2f, 0, -0.5f), Quat.Identity), Min = new Vec3(-0.4f, 0, -0.3f), Max = new Vec3(0.4f, 0.75f, 0.3f) }];

    /// <summary>Sounds ahead at head height, low ahead, and down into the table.</summary>
    static readonly Vec3[] Sources = [new(0, 1.6f, -2), new(0.3f, 0, -0.8f), new(1.2f, 0.3f, -0.5f)];

    static RoomStages Stages(bool room = true)
    {
        var stages = new RoomStages { Synchronous = true };
        // With room false, empty arrays go in, so nothing can be staged.
        stages.Update(room ? Planes : [], room ? Volumes : [], null, Matrix.Identity, Head, Head, 0);
        return stages;
    }

    /// <summary>
    /// Throwing instead of returning default makes an unplaced track fail the test by name.
    /// </summary>
    static EmitterSurface At(EmitterPlaces places, int i, double now) => places.TryGet(i, now, out var s) ? s : throw new Exception("not placed");

    [Fact]
    public void EachTrackIsPlacedOnTheWallFloorOrTableItsSoundIsToward()
    {
        var places = new EmitterPlaces();
        var gpu = new GpuLines(16);

        // Three tracks are placed at time 0, and track i's source is Sources[i].
        places.Update(Stages(), Planes, Volumes, Head, false, -1.5f, 3, i => Sources[i], 0, gpu);

        var (wall, floor, table) = (At(places, 0, 0), At(places, 1, 0), At(places, 2, 0));
        // Source 0 lies on the wall at z = −2, whose normal +z points back at the head.
        Assert.Equal((SurfaceType.Wall, 1f), (wall.Type, wall.N.z));
        Assert.InRange(wall.At.z, -2f, -1.9f);
        Assert.Equal((SurfaceType.Floor, 1f), (floor.Type, floor.N.y));
        Assert.InRange(floor.At.y, 0f, 0.05f);
        // Source 2 at y = 0.3 lies inside the table volume.
        Assert.Equal(SurfaceType.Table, table.Type);
        Assert.All(new[] { 0, 1, 2 }, i => Assert.True(gpu.PathLength(i) > 0.2f, "each track's ring is the pool's path"));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void WithoutARoomOrInTheMistATrackStandsOnAVirtualSurfaceAtItsSource(bool room, bool mist)
    {
        var places = new EmitterPlaces();

        // The cases are no room with no mist, and a room with mist, so mist overrides a present
        // room.
        places.Update(Stages(room), room ? Planes : [], room ? Volumes : [], Head, mist, -1.5f, 1, i => Sources[i], 0, new GpuLines(16));

        var s = At(places, 0, 0);
        Assert.Equal((SurfaceType.Virtual, Sources[0]), (s.Type, s.At));
        // Source 0 is 2 m straight ahead of the head, so facing the head means a normal along +z.
        Assert.Equal(1f, s.N.z, 3);   // facing the head
    }

    [Fact]
    public void AMovedSoundFadesToItsNewPlaceAndAtMostTwoPlacedTracksMoveInAFrame()
    {
        var places = new EmitterPlaces();
        var stages = Stages();
        // Every source shifts 0.5 m along x.
        var moved = Sources.Select(s => s + new Vec3(0.5f, 0, 0)).ToArray();
        places.Update(stages, Planes, Volumes, Head, false, -1.5f, 3, i => Sources[i], 0, null!);
        var was = Enumerable.Range(0, 3).Select(i => At(places, i, 0).At).ToArray();

        places.Update(stages, Planes, Volumes, Head, false, -1.5f, 3, i => moved[i], 1, null!);

        // At the update time itself, the fade has not started.
        Assert.Equal(was[0], At(places, 0, 1).At);
        // 0.15 s later, track 0 is partway along its move.
        Assert.InRange(At(places, 0, 1.15).At.x, was[0].x + 0.1f, was[0].x + 0.4f);
        // By 1.31 the fade is done, since the place equals the one at t = 9.
        Assert.Equal(At(places, 0, 9).At, At(places, 0, 1.31).At);
        Assert.InRange(At(places, 0, 9).At.x, was[0].x + 0.45f, was[0].x + 0.5f);
        // Track 2 has not moved yet, because only two tracks may move in the 1.0 frame.
        Assert.Equal(was[2], At(places, 2, 1.3).At);    // left for the next frame
        // The next frame at 1.1 moves the track that waited.
        places.Update(stages, Planes, Volumes, Head, false, -1.5f, 3, i => moved[i], 1.1, null!);
        Assert.NotEqual(was[2], At(places, 2, 1.5).At);
    }

    [Fact]
    public void AHeadOutsideTheRoomMakesTheTracksVirtualOnlyOnceItHasStayedOutHalfASecond()
    {
        var places = new EmitterPlaces();
        var stages = Stages();
        // The floor ends at x = 2, so x = 2.1 stands outside the room.
        var (inside, outside) = (new Vec3(1.8f, 1.6f, 0), new Vec3(2.1f, 1.6f, 0));   // a step through the right wall
        places.Update(stages, Planes, Volumes, inside, false, -1.5f, 1, i => Sources[i], 0, null!);

        places.Update(stages, Planes, Volumes, outside, false, -1.5f, 1, i => Sources[i], 1, null!);
        places.Update(stages, Planes, Volumes, outside, false, -1.5f, 1, i => Sources[i], 1.3, null!);
        // Out for 0.3 s, the track is still on the wall.
        Assert.Equal(SurfaceType.Wall, At(places, 0, 1.3).Type);
        // At 1.5 the head has been out 0.5 s, which is enough.
        places.Update(stages, Planes, Volumes, outside, false, -1.5f, 1, i => Sources[i], 1.5, null!);

        Assert.True(places.RoomDisagrees);
        Assert.Equal(SurfaceType.Virtual, At(places, 0, 2).Type);
    }

    [Fact]
    public void TheRoomHasStagesOnItsFloorTableAndWallsAndEachTrackIsGivenTheOneTowardItsSound()
    {
        var stages = Stages();

        Assert.True(stages.PlacesOf(RoomStages.SurfaceKind.Floor) > 0);
        // Exactly one top stage exists, from the single table.
        Assert.Equal(1, stages.PlacesOf(RoomStages.SurfaceKind.Top));
        Assert.True(stages.PlacesOf(RoomStages.SurfaceKind.Wall) > 0);
        Assert.True(stages.StageFor(0, Sources[0], Head, 0.5f, out var wall));
        // This sound sits just above the table top at 0.75.
        Assert.True(stages.StageFor(2, new Vec3(1.2f, 0.8f, -0.5f), Head, 0.5f, out var table));
        Assert.Equal(("wall face", false), (wall.Name, wall.Horizontal));
        Assert.InRange(wall.Anchor.z, -2.01f, -1.99f);
        Assert.Equal(("table", true), (table.Name, table.Horizontal));
        // The anchor is 0.755, which is 5 mm above the table top.
        Assert.Equal(0.755f, table.Anchor.y, 3);
    }

    [Fact]
    public void NoStageIsGivenWithoutARoomOrForASoundStraightOverhead()
    {
        Assert.False(Stages(room: false).StageFor(0, Sources[0], Head, 0.5f, out _));
        // A sound 1 m straight above the head gets no stage even with a room.
        Assert.False(Stages().StageFor(0, Head + new Vec3(0, 1, 0), Head, 0.5f, out _));
    }
}

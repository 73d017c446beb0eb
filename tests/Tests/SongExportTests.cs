using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using Sculpt.Music;
using Xunit;

namespace Tests;

/// <summary>A bar of two sounds, one to the left ringing past its end and one ahead, and its first-order export, made once for the export tests.</summary>
public sealed class SongExportSetup : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("song-export-").FullName;
    public readonly SongFile.SongData Data;
    public readonly Lazy<float[][]> FirstOrder;

    public SongExportSetup()
    {
        Data = SongExport.Copy(Bar(0.25f));   // quiet enough that the limiter is not needed at unity gain
        FirstOrder = new(() => SongExportTests.Read(SongExport.Render(Data, Path.Combine(Dir, "foa.wav"),
            new SongExport.Options(As: SongExport.Format.Ambisonic, FirstOrder: true)).Path));
    }

    public static Song Bar(float volume)
    {
        var song = Song.Default(SongTests.Hum(57), "Left");
        song.Chain.RemoveRange(1, song.Chain.Count - 1);
        song.Bpm = 120;
        var ahead = Song.NewInstrument(SongTests.Hum(64), "Ahead", null);
        song.Channels.Add(ahead.Channel);
        song.Align();
        var lanes = song.Chain[0].Tracks;
        (lanes[1].Bars, lanes[1].Place, lanes[2].Bars, lanes[2].Place) = (1, new Vector3(-1, 0, 0), 1, new Vector3(0, 0, -1));
        lanes[1].Volume = lanes[2].Volume = volume;
        lanes[1].Notes.AddRange([new Note { Beat = 0, Midi = 57, Length = 1 }, new Note { Beat = 3.5, Midi = 60, Length = 1 }]);
        lanes[2].Notes.Add(new Note { Beat = 1, Midi = 64, Length = 2 });
        return song;
    }

    public void Dispose() => Directory.Delete(Dir, true);
}

/// <summary>What a song becomes: stereo and ambisonic WAVs, stems, and the 360 video.</summary>
public sealed class SongExportTests(SongExportSetup setup) : IClassFixture<SongExportSetup>
{
    const int Rate = 48000;
    string At(string name) => Path.Combine(setup.Dir, name);

    /// <summary>The channels of a 24-bit WAV as the exports write it (a 44-byte header).</summary>
    public static float[][] Read(string path)
    {
        var b = File.ReadAllBytes(path);
        int channels = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(22)), frames = (b.Length - 44) / 3 / channels;
        Assert.Equal((Rate, 24), (BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(24)), (int)BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(34))));
        return [.. Enumerable.Range(0, channels).Select(c => Enumerable.Range(0, frames).Select(i =>
        {
            int at = 44 + 3 * (i * channels + c);
            return (b[at] | b[at + 1] << 8 | (sbyte)b[at + 2] << 16) / 8388608f;
        }).ToArray())];
    }

    static double Energy(float[] x) => x.Sum(v => (double)v * v);

    [Fact]
    public void AStereoExportIsNormalisedToMinus14LufsWithAStemPerSoundThatAddUpToIt()
    {
        var r = SongExport.Render(setup.Data, At("mix.wav"), new SongExport.Options(Normalise: true, Stems: true));

        var mix = Read(r.Path);
        Assert.Equal(2, mix.Length);
        Assert.Equal(r.Seconds * Rate, mix[0].Length, 0);
        Assert.InRange(r.Seconds, 2.5, 3);   // the bar at 120 BPM and the last note ringing on
        var meter = new LoudnessMeter(2);
        meter.Add(mix, mix[0].Length);
        Assert.InRange(meter.Integrated(), LoudnessMeter.TargetLufs - 0.2, LoudnessMeter.TargetLufs + 0.2);

        Assert.Equal(["01 1 Left.wav", "02 2 Ahead.wav"], r.Stems!.Select(Path.GetFileName));   // the muted click has none
        var stems = r.Stems!.Select(Read).ToArray();
        Assert.All(stems, stem => Assert.Equal(mix[0].Length, stem[0].Length));
        for (int c = 0; c < 2; c++)   // the stems are not limited: where the mix's peaks are, it is a little lower
            for (int i = 0; i < mix[c].Length; i++)
            {
                float sum = stems[0][c][i] + stems[1][c][i];
                Assert.True(Math.Abs(mix[c][i] - sum) <= 0.05 * Math.Abs(sum) + 1e-5, $"{mix[c][i]} is not {sum} at {i}");
            }
        Assert.True(Energy(stems[0][0]) > 10 * Energy(stems[0][1]), "the sound on the left is on the left");
    }

    [Fact]
    public void AmbisonicExportsAreFirstOrThirdOrderWithEachSoundWhereItWasPlaced()
    {
        var third = Read(SongExport.Render(setup.Data, At("toa.wav"), new SongExport.Options(As: SongExport.Format.Ambisonic)).Path);
        var first = setup.FirstOrder.Value;

        Assert.Equal((4, 16), (first.Length, third.Length));
        Assert.Equal(first, third[..4]);
        // AmbiX (ACN, SN3D): W, Y (left), Z (up), X (ahead). One sound left and one ahead, both a metre away, make W = Y + X.
        var (w, y, z, x) = (first[0], first[1], first[2], first[3]);
        Assert.True(Energy(w) > 0 && Energy(y) > 0.1 * Energy(w) && Energy(x) > 0.1 * Energy(w));
        for (int i = 0; i < w.Length; i++) Assert.Equal(w[i], y[i] + x[i], 1e-4);
        Assert.True(Energy(z) < 1e-6 * Energy(w));
    }

    /// <summary>The boxes one level inside bytes [from, to): type, where the body starts, and its end.</summary>
    static List<(string Type, int Body, int End)> Boxes(byte[] b, int from, int to)
    {
        var list = new List<(string, int, int)>();
        for (int at = from; at < to;)
        {
            int size = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(at));
            list.Add((Encoding.ASCII.GetString(b, at + 4, 4), at + 8, at + size));
            at += size;
        }
        return list;
    }

    /// <summary>The box at the end of a path of types, e.g. "mdia/minf/stbl".</summary>
    static (string Type, int Body, int End) Box(byte[] b, (string, int Body, int End) inside, string path) =>
        path.Split('/').Aggregate(inside, (box, type) => Boxes(b, box.Body, box.End).First(x => x.Type == type));

    static int BE32(byte[] b, int at) => BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(at));

    [Fact]
    public void AVideoExportIsA360MovieWithTheFirstOrderSoundAsItsTrack()
    {
        var r = SongExport.RenderVideo(setup.Data, At("song.mov"), new SongExport.Options(), "Song", width: 64, height: 32);

        var b = File.ReadAllBytes(r.Path);
        var top = Boxes(b, 0, b.Length);
        Assert.Equal(["ftyp", "mdat", "moov"], top.Select(x => x.Type));
        var moov = Boxes(b, top[2].Body, top[2].End);
        Assert.Equal(["mvhd", "trak", "trak"], moov.Select(x => x.Type));
        Assert.Equal((int)Math.Round(r.Seconds * 1000), BE32(b, moov[0].Body + 16));   // in the movie's milliseconds

        var (video, sound) = (moov[1], moov[2]);
        var tkhd = Box(b, video, "tkhd");
        Assert.Equal((64 << 16, 32 << 16), (BE32(b, tkhd.End - 8), BE32(b, tkhd.End - 4)));
        var uuid = Box(b, video, "uuid");
        Assert.Equal(Convert.FromHexString("ffcc8263f8554a938814587a02521fdd"), b[uuid.Body..(uuid.Body + 16)]);
        Assert.Contains("<GSpherical:ProjectionType>equirectangular<", Encoding.UTF8.GetString(b, uuid.Body + 16, uuid.End - uuid.Body - 16));
        Assert.Equal("avc1", Boxes(b, Box(b, video, "mdia/minf/stbl/stsd").Body + 8, Box(b, video, "mdia/minf/stbl/stsd").End)[0].Type);

        var mdhd = Box(b, sound, "mdia/mdhd");
        var foa = setup.FirstOrder.Value;
        Assert.Equal((Rate, foa[0].Length), (BE32(b, mdhd.Body + 12), BE32(b, mdhd.Body + 16)));
        var stbl = Box(b, sound, "mdia/minf/stbl");
        var stsd = Box(b, stbl, "stsd");
        var sowt = Boxes(b, stsd.Body + 8, stsd.End)[0];
        Assert.Equal("sowt", sowt.Type);
        var sa3d = Boxes(b, sowt.Body + 28, sowt.End).Single(x => x.Type == "SA3D");
        Assert.Equal(4, BE32(b, sa3d.Body + 8));   // four ambisonic channels
        // The sound, in chunks of a second, is the first-order export with its samples cut to 16 bits.
        var stco = Box(b, stbl, "stco");
        for (int i = 0; i < foa[0].Length; i += 7)
            for (int c = 0; c < 4; c++)
            {
                int at = BE32(b, stco.Body + 8 + 4 * (i / Rate)) + 8 * (i % Rate) + 2 * c;
                Assert.Equal(foa[c][i], BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(at)) / 32768f, 1.0 / 32768 + 1e-6);
            }
    }
}

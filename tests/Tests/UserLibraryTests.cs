/*
 * Tests UserLibrary's save, load, import, rename, move and delete against a temporary root. The
 * constructor installs that root in the static RootOverride, and Dispose clears it and removes the
 * directory. Every test writes into the default folder, Mine, and reads back through Sounds,
 * Folders or Load to see what each operation left. Hum makes a flat two-point sound of a given
 * length with root 57, so a loaded sound's length and root show which copy was read.
 */
using ObtaRen.Model;
using Sculpt;
using Xunit;

namespace Tests;

/// <summary>The user's sound library, kept in a temporary root. UserLibrary's root is static, so every test of it is here.</summary>
public sealed class UserLibraryTests : IDisposable
{
    const string Mine = UserLibrary.DefaultFolder;
    /// <summary>
    /// A new uniquely named directory for each instance, so each test starts with an empty library.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("library-").FullName;

    public UserLibraryTests() => UserLibrary.RootOverride = root;

    public void Dispose()
    {
        // The property is declared non-nullable, so null is passed with the null-forgiving
        // operator.
        UserLibrary.RootOverride = null!;
        Directory.Delete(root, true);
    }

    static Sound Hum(double sec = 0.5) => new()
    {
        RootMidi = 57, DurationSec = sec,
        Layers = [new Layer { Points = [new Point { Time = 0, LoudnessDb = -12 }, new Point { Time = sec, LoudnessDb = -12 }] }],
    };

    [Fact]
    public void ASavedSoundLoadsBackWithItsRootAndResolution()
    {
        // Save stores root 55 and resolution 35 beside the sound and returns the stored name.
        Assert.Equal("Hum", UserLibrary.Save(Mine, "Hum", Hum(0.7), 55, 35f));

        Assert.Equal(["Hum"], UserLibrary.Sounds(Mine));
        // The resolution comes back through the out parameter, not on Sculpted.
        Sculpted loaded = UserLibrary.Load(Mine, "Hum", out float? resolution);
        // Root 55 is the saved one, not the sound's own 57.
        Assert.Equal((55, 35f), (loaded.DetectedRootMidi, resolution));
        Assert.Equal(0.7, loaded.Sound.DurationSec);
        Assert.Equal(2, Assert.Single(loaded.Sound.Layers).Points.Count);
    }

    [Fact]
    public void AnImportNeverOverwritesASound()
    {
        UserLibrary.Save(Mine, "Hum", Hum(0.7), 55);

        // A name already taken gets a number suffix, 2 and then 3, instead of replacing the file.
        Assert.Equal("Hum 2", UserLibrary.ImportJson(Mine, "Hum", UserLibrary.ToJson(new UserLibrary.Entry(Hum(), 50, 20f))));
        Assert.Equal("Hum 3", UserLibrary.ImportJson(Mine, "Hum", Pipeline.SoundJson(Hum())));   // a bare sound, as exported

        // The original Hum keeps its 0.7 s length after both imports.
        Assert.Equal(0.7, UserLibrary.Load(Mine, "Hum").Sound.DurationSec);
        Assert.Equal(50, UserLibrary.Load(Mine, "Hum 2").DetectedRootMidi);
        Assert.Equal(57, UserLibrary.Load(Mine, "Hum 3").DetectedRootMidi);   // a bare sound's own root
    }

    [Fact]
    public void RenameRenamesASoundButNotOntoAnotherOrToNothing()
    {
        UserLibrary.Save(Mine, "A", Hum(), 57);
        UserLibrary.Save(Mine, "B", Hum(), 57);

        // Null means the rename succeeded; a failed rename returns the message to show.
        Assert.Null(UserLibrary.Rename(Mine, "A", "C"));
        Assert.Equal(["B", "C"], UserLibrary.Sounds(Mine));
        Assert.Equal($"There is already a sound called B in {Mine}.", UserLibrary.Rename(Mine, "C", "B"));
        Assert.Equal("Type a name first.", UserLibrary.Rename(Mine, "C", " "));
        // Both failed renames left the names as they were.
        Assert.Equal(["B", "C"], UserLibrary.Sounds(Mine));
    }

    [Fact]
    public void MoveTakesASoundToAnotherFolder()
    {
        UserLibrary.Save(Mine, "A", Hum(), 57);

        // Move returns true, and the destination folder exists afterwards.
        Assert.True(UserLibrary.Move(Mine, "A", "Drums"));

        // Folders lists the default folder first, then Drums.
        Assert.Equal([Mine, "Drums"], UserLibrary.Folders());
        Assert.Empty(UserLibrary.Sounds(Mine));
        Assert.Equal(["A"], UserLibrary.Sounds("Drums"));
    }

    [Fact]
    public void DeleteRemovesTheSound()
    {
        UserLibrary.Save(Mine, "A", Hum(), 57);
        UserLibrary.Save(Mine, "B", Hum(), 57);

        Assert.True(UserLibrary.Delete(Mine, "A"));

        Assert.Equal(["B"], UserLibrary.Sounds(Mine));
    }

    [Theory]
    [InlineData("RIFF....WAVEfmt ")]            // not JSON at all
    [InlineData("{\"Tempo\": 120, \"Tracks\": []}")]   // JSON, but no sound in it
    public void AnImportThatIsNotASoundIsRefusedAndNothingIsKept(string text)
    {
        // ImportJson throws InvalidDataException for text that is not JSON and for JSON of another
        // shape alike.
        Assert.Throws<InvalidDataException>(() => UserLibrary.ImportJson(Mine, "Song", text));
        // Nothing is written before it throws.
        Assert.Empty(UserLibrary.Sounds(Mine));
    }
}

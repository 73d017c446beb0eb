namespace Sculpt.Music;

/// <summary>
/// The songs built into the app, each as the JSON of a song file (<see cref="SongFile"/>). Their
/// channels name library sounds (<see cref="MidiSong.SoundPrefix"/>), which
/// <see cref="MidiSong.FillSounds"/> loads once the song is read.
/// </summary>
public static class SampleSongs
{
    public sealed record Sample(string Name, string Json);

    public static readonly IReadOnlyList<Sample> All =
    [
        // Two bars of a plain tone over a click that is off.
        new("Hello", """
            {"Version":1,"Bpm":96,"KeyRoot":0,"Scale":"MajorPentatonic","Snap":true,"SnapBeats":0.5,
             "MeterTop":4,"MeterBottom":4,"FadeInSec":0,"FadeOutSec":0,"Sounds":{},
             "Tracks":[
              {"IsClick":true,"Name":"Click","SoundName":"","SoundId":null,"Octave":4,"Mute":true,"Solo":false,
               "Volume":0.6,"Place":[0,-0.95,-1],"Bars":1,"Notes":[
                {"Beat":0,"Midi":84,"Velocity":1,"Length":0},{"Beat":1,"Midi":72,"Velocity":0.7,"Length":0},
                {"Beat":2,"Midi":72,"Velocity":0.7,"Length":0},{"Beat":3,"Midi":72,"Velocity":0.7,"Length":0}]},
              {"IsClick":false,"Name":"Tone","SoundName":"midi:basic Tone","SoundId":null,"Octave":4,"Mute":false,
               "Solo":false,"Volume":0.8,"Place":[0,0,-1.2]}],
             "Sections":[{"Name":"Main","Colour":0,"Lanes":[{"Bars":2,"Notes":[
               {"Beat":0,"Midi":60,"Velocity":0.8,"Length":1},{"Beat":1,"Midi":62,"Velocity":0.8,"Length":1},
               {"Beat":2,"Midi":64,"Velocity":0.8,"Length":1},{"Beat":3,"Midi":67,"Velocity":0.8,"Length":1},
               {"Beat":4,"Midi":69,"Velocity":0.8,"Length":1},{"Beat":5,"Midi":67,"Velocity":0.8,"Length":1},
               {"Beat":6,"Midi":64,"Velocity":0.8,"Length":2}]}]}],
             "Chain":[0],"Edit":0,"PitchShortNotes":true}
            """),
    ];
}

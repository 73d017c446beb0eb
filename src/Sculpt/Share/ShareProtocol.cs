/*
 * Shared constants, folder kinds, JSON wire records and input sanitizers for a LAN protocol
 * between a PC and a headset. Each kind maps to a folder name and an extension list, which Allowed
 * checks against. SafeRelative and SafeFileName clean client-supplied paths and names. NewCode and
 * NewToken draw pairing values from a cryptographic random source.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sculpt.Share;

public static class ShareProtocol {
	public const string App = "JalviLia";
	public const int Version = 1;
	public const int HttpPort = 47800;
	public const int DiscoveryPort = 47801;
	public const string TokenHeader = "X-ElmeZo-Token";
	/// <summary>Refuse files larger than this instead of filling a disk or helmet.</summary>
	public const long MaxFileBytes = 4L * 1024 * 1024 * 1024;
	/// <summary>
	/// ToJson and FromJson both use these options, so peers must exchange camelCase names and enums
	/// as strings.
	/// </summary>
	public static readonly JsonSerializerOptions Json = new() {
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		Converters = { new JsonStringEnumConverter() }
	};

	/// <summary>One shared PC folder.</summary>
	public enum Kind { Samples, Songs, Sounds, Exports, Renders, Debug, Midi }

	public static string FolderName( Kind k ) => k.ToString();
	/// <summary>
	/// TryParse ignores case and also accepts numeric strings like "99", so IsDefined rejects
	/// values outside the enum.
	/// </summary>
	public static bool TryKind( string s, out Kind k ) => Enum.TryParse( s, true, out k ) && Enum.IsDefined( k );
	/// <summary>
	/// Exports, Renders and any other kind fall through to the default list.
	/// </summary>
	public static IReadOnlyList<string> Extensions( Kind k ) => k switch {
		Kind.Samples => new[] { ".wav" },
		Kind.Songs => new[] { ".json" },
		Kind.Sounds => new[] { ".json", ".wav" },
		Kind.Debug => new[] { ".txt", ".wav", ".json" },
		Kind.Midi => new[] { ".mid", ".midi" },
		_ => new[] { ".wav", ".mp3", ".mov", ".mp4", ".json" },
	};
	/// <summary>
	/// The extension is lowercased first, so "A.WAV" passes for Samples. A name with no extension
	/// yields "", which no list contains.
	/// </summary>
	public static bool Allowed( Kind k, string name ) => Extensions( k ).Contains( Path.GetExtension( name ).ToLowerInvariant() );

	// --- wire messages ---
	/// <summary>PC announcing itself on the LAN.</summary>
	public sealed record Beacon( string App, int V, string Id, string Name, int Port );
	/// <summary>HMD probing one address to see if something answers.</summary>
	public sealed record Hello( string App, int V, string Id, string Name );
	public sealed record PairRequest( string Code, string Device );
	public sealed record PairReply( string Token, string Id, string Name );
	public sealed record Entry( string Name, bool Folder, long Size, double Seconds, DateTime Modified );
	public sealed record Listing( string Kind, string Path, List<Entry> Items );
	public sealed record Saved( string Name );
	public sealed record JobState( string Id, string Title, string State, double Fraction, string Step, string File, string Error, double Seconds = 0 );
	public sealed record Problem( string Error );
	public sealed record MidiSongReply( string Name, string Song, string Summary );

	public static string ToJson<T>( T v ) => JsonSerializer.Serialize( v, Json );
	public static T? FromJson<T>( string s ) => JsonSerializer.Deserialize<T>( s, Json );

	/// <summary>Client-supplied path, kept inside the kind's folder. Null if it tries to escape.</summary>
	public static string? SafeRelative( string? path ) {
		path ??= "";
		// Backslashes become slashes and empty segments are dropped, so "a\\\\b/" becomes "a/b". A
		// null or empty path yields "", the kind's root.
		string[] parts = path.Replace( '\\', '/' ).Split( '/', StringSplitOptions.RemoveEmptyEntries );
		// One bad segment rejects the whole path: dot segments, a colon, blank text, reserved
		// characters or control characters.
		foreach ( string p in parts )
			if ( p is "." or ".." || p.Contains( ':' ) || p.Trim().Length == 0 || p.IndexOfAny( "<>\"|?*\0".ToCharArray() ) >= 0 || p.Any( c => c < 32 ) )
				return null;
		return string.Join( '/', parts );
	}

	/// <summary>Just the file name from a client-supplied name, scrubbed of anything Windows rejects.</summary>
	public static string SafeFileName( string name ) {
		// Only the last segment survives, so "x\\y/z.wav" becomes "z.wav".
		name = Path.GetFileName( name.Replace( '\\', '/' ).Split( '/' ).Last() );
		HashSet<char> bad = new( "<>:\"/\\|?*" );
		// Example: "a?b. " becomes "a_b. ", then Trim gives "a_b." and TrimEnd gives "a_b".
		string clean = new string( name.Select( c => c < 32 || bad.Contains( c ) ? '_' : c ).ToArray() ).Trim().TrimEnd( '.' );
		// An empty result becomes "file". Longer names are cut to 120 characters.
		return clean.Length == 0 ? "file" : clean.Length > 120 ? clean[..120] : clean;
	}

	/// <summary>
	/// The upper bound is exclusive, giving 0000 to 9999, with zero padding such as 42 becoming
	/// "0042".
	/// </summary>
	public static string NewCode() => RandomNumberGenerator.GetInt32( 0, 10000 ).ToString( "0000" );
	/// <summary>
	/// 16 random bytes give 32 uppercase hex characters.
	/// </summary>
	public static string NewToken() => Convert.ToHexString( RandomNumberGenerator.GetBytes( 16 ) );
}

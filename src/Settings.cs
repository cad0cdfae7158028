using System.Text;

namespace AccessibleTelnet;

public sealed class AppSettings {
	public string SpeakWith { get; set; } = "Automatic";
	public bool StopSpeechOnSend { get; set; } = true;
	public bool SkipLinesWithoutWords { get; set; } = true;
	public int ScreenWidth { get; set; } = 120;
	public bool InterruptOnNewText { get; set; } = false;
	// "Latin-1" or "UTF-8".
	public string CharacterSet { get; set; } = "UTF-8";
	public int WindowsVoiceRate { get; set; } = 0;
	public string TypingMode { get; set; } = "Automatic";
	public bool TellServerScreenReader { get; set; } = true;
	public int HistoryLines { get; set; } = 5000;
	public bool ConfirmClose { get; set; } = true;
	public string LastHost { get; set; } = "";
	public int LastPort { get; set; } = 23;

	/// <summary>The character set to decode with. UTF-8 falls back to CP437
	/// on bytes that do not decode.</summary>
	public Encoding GetEncoding() => CharacterSet == "Latin-1"
		? Encoding.GetEncoding(28591)
		: Encoding.GetEncoding(65001, EncoderFallback.ReplacementFallback, new Cp437Fallback());

	private static string FilePath =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"AccessibleTelnet", "settings.json");

	public static AppSettings Load() {
		// Any failure to read or parse the file gives defaults, so broken settings never stop the
		// program from starting.
		try {
			string path = FilePath;
			if (File.Exists(path))
				return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
		} catch { }
		return new AppSettings();
	}

	/// <summary>A copy that can be edited without touching the original.
	/// Built through the same JSON a saved file uses, so a value that will
	/// not survive a save cannot look applied in a copy either.</summary>
	public AppSettings Clone() =>
		System.Text.Json.JsonSerializer.Deserialize<AppSettings>(
			System.Text.Json.JsonSerializer.Serialize(this))!;

	/// <summary>Copies every setting from another instance into this one, for
	/// when the dialog is accepted. Takes over every property as it stands, so
	/// a setting added later is copied without anything to update here.</summary>
	public void CopyFrom(AppSettings other) {
		// Only public instance properties are visited, and only those with both a getter and a
		// setter are copied.
		foreach (var prop in typeof(AppSettings).GetProperties()) {
			if (prop.CanRead && prop.CanWrite)
				prop.SetValue(this, prop.GetValue(other));
		}
	}

	public void Save() {
		// Write failures are swallowed, so settings that cannot be saved last only for this
		// session.
		try {
			string path = FilePath;
			// CreateDirectory does nothing when the folder already exists.
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(this,
				new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
		} catch { }
	}
}

/// <summary>Decodes bytes that are not valid UTF-8 as CP437.</summary>
public sealed class Cp437Fallback : DecoderFallback {
	private static readonly Encoding Cp437 = Encoding.GetEncoding(437);
	public override int MaxCharCount => 4;
	// Set once any byte has needed this fallback.
	public bool Used { get; private set; }

	public override DecoderFallbackBuffer CreateFallbackBuffer() => new Buffer(this);

	private sealed class Buffer : DecoderFallbackBuffer {
		private readonly Cp437Fallback owner;
		/// <summary>
		/// Holds the characters for the current invalid run. Fallback overwrites it and resets the
		/// position each time.
		/// </summary>
		private string chars;
		private int position;

		public Buffer(Cp437Fallback owner) { this.owner = owner; chars = ""; }

		public override bool Fallback(byte[] bytesUnknown, int index) {
			owner.Used = true;
			// CP437 is single-byte, so each undecodable byte becomes exactly one character. Three
			// bad bytes give three characters.
			chars = Cp437.GetString(bytesUnknown);
			position = 0;
			// Returning false tells the decoder that this fallback produced nothing.
			return chars.Length > 0;
		}
		public override char GetNextChar() =>
			position < chars.Length ? chars[position++] : '\0';
		public override bool MovePrevious() {
			if (position == 0) return false;
			position--;
			return true;
		}
		public override int Remaining => chars.Length - position;
	}
}

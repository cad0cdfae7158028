using System.Text;

namespace AccessibleTelnet;

/// <summary>Strips ANSI escape sequences from a stream of server output.
/// Handles sequences that arrive across multiple reads.</summary>
public sealed class AnsiStripper {
	private enum State { Text, Escape, EscapeOneMore, Csi, OscString, OscEscape }
	private State state = State.Text;
	// True when the output so far ends in a line break, and in a line break or
	// a space. BBS software often draws borders with cursor positioning instead
	// of space characters, so a cursor move across a gap has to count as one or
	// screen reader readout runs the border into the words around it.
	private bool lastWasBreak = true;
	private bool lastWasSpace = true;

	public string Process(string input) {
		string result = Strip(input);
		if (result.Length > 0) {
			// The final character is remembered across calls so that a break or gap at the very
			// start of the next read is neither lost nor doubled.
			lastWasBreak = result[^1] == '\n';
			lastWasSpace = result[^1] == '\n' || result[^1] == ' ';
		}
		return result;
	}

	// True for box drawing and block characters.
	private static bool IsDrawing(char c) => c >= '\u2500' && c <= '\u25FF';

	private string Strip(string input) {
		StringBuilder sb = new(input.Length);
		// Parser state lives on the instance, so an escape sequence split between two reads is
		// still consumed whole.
		foreach (char c in input) {
			switch (state) {
				case State.Text:
					if (c == '\x1b') { state = State.Escape; continue; }
					if (c == '\x9b') { state = State.Csi; continue; }
					if (c == '\n' || c == '\t') { sb.Append(c); continue; }
					if (c == '\b') {
						// Backspace removes the character before it, but never
						// goes back past the start of the line.
						if (sb.Length > 0 && sb[^1] != '\n') sb.Length--;
						continue;
					}
					// Carriage returns and every other control character are dropped, so CRLF line
					// ends come out as a single '\n'.
					if (c < ' ' || c == '\x7f') continue;
					if (IsDrawing(c)) {
						// A run of box drawing characters reads as noise, so it
						// counts as a single space.
						if ((sb.Length == 0 ? !lastWasSpace : sb[^1] is not ('\n' or ' '))) {
							sb.Append(' ');
						}
						continue;
					}
					sb.Append(c);
					break;
				case State.Escape:
					state = c switch {
						'[' => State.Csi,
						'P' or 'X' or ']' or '^' or '_' => State.OscString,
						// DEC test sequences and charset designations take one more
						// character, so it has to be read off rather than put through.
						'#' or '%' or '(' or ')' or '*' or '+' => State.EscapeOneMore,
						_ => State.Text
					};
					break;
				case State.EscapeOneMore:
					state = State.Text;
					break;
				case State.Csi:
					// Parameter and intermediate bytes are swallowed until a final byte in
					// '@'..'~' ends the sequence. For example, "\x1b[1;31m" ends at 'm'.
					if (c is >= '@' and <= '~') {
						state = State.Text;
						// Cursor addressing is how BBS software takes a screen
						// apart. Each positioning sequence lands on its own
						// line, so the pieces read out in the right place.
						if (c is 'H' or 'f' or 'J') {
							if (sb.Length > 0 && sb[^1] != '\n') sb.Append('\n');
							else if (sb.Length == 0 && !lastWasBreak) sb.Append('\n');
						} else if (c == 'C' && (sb.Length == 0 ? !lastWasSpace : sb[^1] is not ('\n' or ' '))) {
							sb.Append(' ');
						}
					}
					break;
				case State.OscString:
					// A string sequence ends at BEL or at ESC followed by a backslash.
					if (c == '\x07') state = State.Text;
					else if (c == '\x1b') state = State.OscEscape;
					break;
				case State.OscEscape:
					// An ESC that is not followed by a backslash belongs to the string, so reading
					// goes on inside it.
					state = c == '\\' ? State.Text : State.OscString;
					break;
			}
		}
		return sb.ToString();
	}
}

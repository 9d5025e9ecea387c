/*
 * Builds readable text for MIDI commands. The text combines a name looked up by command type, a
 * value part that depends on the type, and optional flags for channel and send/receive behaviour.
 * Format gives the full line, and FormatTypeAndValue leaves out the flags. Byte arrays can be
 * shown as space-separated hex with BytesToHex, and ParseHexBinary reads that form back. The label
 * strings are fixed in the constructor, and the showSendRecv flag decides whether send/load tags
 * are shown.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SelbeVel
{
	/// <summary>
	/// Builds display text for MIDI commands.
	/// </summary>
	public class MidiFormatter
	{
		public List<string>	_commandArray;
		public string		_patchStr;
		public string		_numberStr;
		public string		_valueStr;
		public string		_sendStr;
		public string		_loadStr;
		public string		_channelStr;
		public string		_buttonStr;
		private string		_seconds;
		private bool		_showSendRecv	= false;

		public MidiFormatter (bool showSendRecv) {
			// The order matters because cmd.Type is used directly as an index into this list, so 7
			// is "Batch Command".
			_commandArray = new List<string>(){
				"Patch Select",
				"Control Change",
				"Program Change",
				"System Exclusive",
				"Number",
				"Note Off",
				"Note On",
				"Batch Command",
				"Pause",
				"Song Select",
				"MIDI Start",
				"MIDI Continue",
				"MIDI Stop",
				"Toggle timing clock (Uses Metronome Tempo)"
			};

			_patchStr = "(Patch)";
			_numberStr = "Number";
			_valueStr = "Value";
			_sendStr = "Send on Load";
			_loadStr = "Load on Receive";
			_channelStr = "Channel";
			_seconds = "Seconds";
			_buttonStr = "Button {0}";

			_showSendRecv = showSendRecv;
		}

		public string Format (MidiCommand cmd) {
			// A batch command shows only its name and flags, with no value part.
			if (cmd.Type == 7) { // Batch Command
				string flags = GetFlagsString(cmd);
				if (flags.Length > 0)
					return GetTypeString(cmd) + " - " + flags;
				return GetTypeString(cmd);
			}

			string type = GetTypeString(cmd);

			string val = GetValueString(cmd);
			string flags2 = GetFlagsString(cmd);

			// Example: a Control Change with MSB 7 and Value 100 gives "Control Change - 7
			// (Number) 100 (Value)", and the flags are then appended directly after it.
			if (val.Length > 0)
				type = type + " - " + val;

			return type + flags2;
		}

		public string FormatTypeAndValue (MidiCommand cmd) {
			if (cmd.Type == 7) { // Batch Command
				return GetTypeString(cmd);
			}

			string type = GetTypeString(cmd);

			string val = GetValueString(cmd);
			if (val.Length > 0)
				type = type + " - " + val;

			return type;
		}

		protected string GetTypeString (MidiCommand cmd) {
			// Assumes Type is within 0–13; any other value throws.
			return _commandArray [cmd.Type];
		}

		public string GetValueString (MidiCommand cmd) {
			int type = cmd.Type;
			if (type == 0) { // Patch Select
				return cmd.MSB + " (MSB), " + cmd.LSB + " (LSB), " + cmd.Value + " (" + _valueStr + ")";
			} else if (type == 1) { // Control Change
				return cmd.MSB + " (" + _numberStr + ") " + cmd.Value + " (" + _valueStr + ")";
			} else if ((type == MidiCommand.MIDI_SEND_PROGRAM_CHANGE) || (type == MidiCommand.MIDI_SEND_NOTE_OFF_INDEX) || (type == MidiCommand.MIDI_SEND_NOTE_ON_INDEX)) {
				return cmd.Value + " (" + _valueStr + ")";
			} else if (type == MidiCommand.MIDI_SEND_PAUSE_INDEX) {
				// CustomField holds milliseconds, so 1500 gives "1.5 Seconds".
				float seconds = (float)cmd.CustomField / 1000.0f;
				return (seconds) + " " + _seconds;
			} else if (type == MidiCommand.MIDI_SEND_SYSEX_INDEX) {
				if (cmd.SysBytes == null)
					return "";

				if (MidiConfig.MidiDeviceType == 2 && // Genos
				    MidiCommand.BeginsWith(cmd.SysBytes, MidiCommand.GenosRegistrationResponse)) {
					int len = cmd.SysBytes.Length;
					StringBuilder sb = new StringBuilder (len);
					byte[] bytes = cmd.SysBytes;
					// Reads the bytes after the response prefix plus three more bytes, and stops
					// before the last two, showing each byte as a character.
					for (int i = MidiCommand.GenosRegistrationResponse.Length + 3; i < (len - 2); ++i)
						sb.Append ((char)bytes [i]);
					return sb.ToString();
				} else if (MidiConfig.AllowGenos &&
				    (MidiCommand.BeginsWith (cmd.SysBytes, MidiCommand.GenosButtonResponse) ||
				        MidiCommand.BeginsWith (cmd.SysBytes, MidiCommand.GenosSendButtonMessageStart))) {
					
						byte[] bytes = cmd.SysBytes;
						// Treats the second-to-last byte as a zero-based button number and shows
						// it one-based, so a byte of 4 gives "Button 5".
						return string.Format (_buttonStr, SelbeVel.CommonUtils.SafeParseInt (bytes [bytes.Length - 2].ToString (), -1) + 1);
				} else {
					try {
						return BytesToHex (cmd.SysBytes);
					} catch (Exception ) {
						return "";
					}
				}
			} else if (type == MidiCommand.MIDI_SEND_NUMBER_INDEX) {
				int v = cmd.CustomField;
				return (v).ToString();
			}

			return "";
		}

		public static string BytesToHex (byte[] bytes) {
			string str = "";
			try {
				// BitConverter gives "0A-FF", and replacing the dashes gives "0A FF"; any
				// exception leaves an empty string.
				str = System.BitConverter.ToString(bytes).Replace("-", " ");
			} catch (Exception ) { }
			return str;
		}

		protected string GetFlagsString (MidiCommand cmd) {
			StringBuilder str = new StringBuilder ();

			if (MidiConfig.SupportMultipleMidiChannels) {
				str.Append (", ");
				// Channel is stored zero-based and shown one-based.
				str.Append (cmd.Channel + 1);
				str.Append (" (");
				str.Append (_channelStr);
				str.Append (')');
			}
			if (_showSendRecv) {
				// At most one bracketed tag is added, and it names both flags when both are set.
				if (cmd.SendOnLoad && cmd.LoadOnRecv) {
					str.Append (" [");
					str.Append (_sendStr);
					str.Append ('/');
					str.Append (_loadStr);
					str.Append (']');
				} else if (cmd.SendOnLoad) {
					str.Append (" [");
					str.Append (_sendStr);
					str.Append (']');
				} else if (cmd.LoadOnRecv) {
					str.Append (" [");
					str.Append (_loadStr);
					str.Append (']');
				}
			}
			return str.ToString ();
		}

		public static byte[] ParseHexBinary (string val) {
			// Tokens longer than two characters are cut into pairs. Example: "F07E 1" becomes
			// "F0", "7E", "1", which gives the bytes F0, 7E, 01, and "ABC" becomes "AB", "C".
			// Empty input gives an empty array.
			string[] splits = val.Split (new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			List<string> split = new List<string>();
			foreach (string s in splits) {
				string v = s;
				for (; v.Length > 2; v = v.Substring(2))
					split.Add(v.Substring(0, 2));
				split.Add(v);
			}

			byte[] bytes = new byte[split.Count];

			int i = 0;
			// A token that fails to parse makes the whole value invalid, and null is returned.
			foreach (string s in split) {
				try {
					byte b = System.Byte.Parse(s, System.Globalization.NumberStyles.AllowHexSpecifier);
					bytes [i++] = b;
				} catch (Exception ) {
					return null;
				}
			}

			return bytes;
		}

		protected static string hexArray = "0123456789ABCDEF";
	}
}

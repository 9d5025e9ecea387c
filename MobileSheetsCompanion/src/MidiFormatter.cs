/*
 * Turns a MidiCommand into a one-line display string. The string is built from a type name, a
 * value part that depends on the type, and flags text. The type name is the command's label when
 * it has one, otherwise a resource string for the type. Format joins type, value and flags, while
 * FormatTypeAndValue joins type, value and channel without send/load markers. Static helpers turn
 * a byte array into space-separated hex and parse such text back into bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using SelbeVel;

namespace MobileSheetsCompanion
{
    public class MidiFormatter
    {
        /// <summary>
        /// When true, GetFlagsString adds bracketed send-on-load / load-on-receive markers.
        /// </summary>
        private bool _showSendRecv;

        protected static string hexArray = "0123456789ABCDEF";

        public MidiFormatter(bool showSendRecv)
        {
            _showSendRecv = showSendRecv;
        }

        public string Format(MidiCommand cmd)
        {
            StringBuilder sb = new StringBuilder();
            // A batch command has no value part: the type is followed by " - " and the flags only
            // when the flags text is not empty.
            if (cmd.Type == MidiCommand.TYPE_COMMANDS)
            {
                // Type and Commands.
                string flags = GetFlagsString(cmd);
                if (flags.Length > 0)
                    sb.Append(GetTypeString(cmd)).Append(" - ").Append(flags);
                else
                    sb.Append(GetTypeString(cmd));
            }
            else
            {
                // Type and value.
                string type = GetTypeString(cmd);
                // For other types the value follows " - " only when it is not empty, and the flags
                // are appended directly because they begin with their own ", " or " [" separator.
                // With multiple channels on, control change 7 / value 100 on channel index 0 gives
                // "<type> - 7 (Number) 100 (Value), 1 (Channel)".
                string value = GetValueString(cmd);
                string flags = GetFlagsString(cmd);
                if (value.Length > 0)
                    sb.Append(type).Append(" - ").Append(value);
                else
                    sb.Append(type);
                sb.Append(flags);
            }
            return sb.ToString();
        }

        public string FormatTypeAndValue(MidiCommand cmd)
        {
            if (cmd.Type == MidiCommand.TYPE_COMMANDS)
            {
                if (MidiConfig.SupportMultipleMidiChannels)
                {
                    // Channel is stored zero-based and shown one-based, so a stored 9 reads
                    // "Channel 10".
                    return GetTypeString(cmd) + ", Channel " + (cmd.Channel + 1);
                }

                return GetTypeString(cmd);
            }
            else
            {
                string s = GetTypeString(cmd);
                string n = GetValueString(cmd);
                if (n.Length > 0)
                    s += " - " + n;

                if (MidiConfig.SupportMultipleMidiChannels)
                {
                    s += ", Channel " + (cmd.Channel + 1);
                }

                return s;
            }
        }

        protected string GetTypeString(MidiCommand cmd)
        {
            // A non-empty label replaces the built-in type name completely.
            if (cmd.Label.Length > 0)
                return cmd.Label;

            switch (cmd.Type)
            {
                case MidiCommand.TYPE_PATCH:
                    return SelbeVel.Properties.Resources.MidiPatchSelect;
                case MidiCommand.TYPE_CTRLCHNG:
                    return SelbeVel.Properties.Resources.MidiControlChange;
                case MidiCommand.TYPE_PRGRMCHNG:
                    return SelbeVel.Properties.Resources.MidiProgramChange;
                case MidiCommand.TYPE_SYSEX:
                    return SelbeVel.Properties.Resources.MidiSystemEx;
                case MidiCommand.TYPE_NUMBER:
                    return SelbeVel.Properties.Resources.MidiNumber;
                case MidiCommand.TYPE_NOTE_OFF:
                    return SelbeVel.Properties.Resources.MidiNoteOff;
                case MidiCommand.TYPE_NOTE_ON:
                    return SelbeVel.Properties.Resources.MidiNoteOn;
                case MidiCommand.TYPE_COMMANDS:
                    return SelbeVel.Properties.Resources.MidiBatchCommand;
                case MidiCommand.TYPE_PAUSE:
                    return SelbeVel.Properties.Resources.MidiPause;
                case MidiCommand.TYPE_SONG_SELECT:
                    return SelbeVel.Properties.Resources.MidiSongSelect;
                case MidiCommand.TYPE_START:
                    return SelbeVel.Properties.Resources.MidiStart;
                case MidiCommand.TYPE_CONTINUE:
                    return SelbeVel.Properties.Resources.MidiContinue;
                case MidiCommand.TYPE_STOP:
                    return SelbeVel.Properties.Resources.MidiStop;
                case MidiCommand.TYPE_TIMING_CLOCK_ON:
                    return SelbeVel.Properties.Resources.MidiTimingClockOn;
                case MidiCommand.TYPE_TIMING_CLOCK_OFF:
                    return SelbeVel.Properties.Resources.MidiTimingClockOff;
                // Any type not listed falls back to the Program Change name.
                default:
                    return SelbeVel.Properties.Resources.MidiProgramChange;
            }
        }

        protected string GetValueString(MidiCommand cmd)
        {           
            const string ValueStr = "Value";
            const string NumberStr = "Number";

            switch (cmd.Type)
            {
                case MidiCommand.TYPE_PATCH:
                    // For example MSB 0, LSB 32 and Value 5 give "0 (MSB), 32 (LSB), 5 (Value)".
                    return cmd.MSB + " (MSB), " + cmd.LSB + " (LSB), " + cmd.Value + " (" + ValueStr + ")";
                case MidiCommand.TYPE_CTRLCHNG:
                    // Control change shows its MSB field as the controller number.
                    return cmd.MSB + " (" + NumberStr + ") " + cmd.Value + " (" + ValueStr + ")";
                case MidiCommand.TYPE_PRGRMCHNG:
                case MidiCommand.TYPE_NOTE_OFF:
                case MidiCommand.TYPE_NOTE_ON:
                case MidiCommand.TYPE_SONG_SELECT:
                    return cmd.Value + " (" + ValueStr + ")";
                case MidiCommand.TYPE_COMMANDS:
                    return ""; // Done elsewhere.
                case MidiCommand.TYPE_PAUSE:
                    // CustomField is in milliseconds: 1500 becomes 1.5 and shows as "1.5 Seconds".
                    // float.ToString uses the current culture's decimal separator.
                    float sec = cmd.CustomField / 1000.0f;
                    return sec.ToString() + " Seconds";
                case MidiCommand.TYPE_SYSEX:
                    if (cmd.SysBytes == null)
                        return "";
                    else if (MidiConfig.AllowGenos && MidiCommand.BeginsWith(cmd.SysBytes, MidiCommand.GenosRegistrationResponse))
                    {
                        int len = cmd.SysBytes.Length;
                        StringBuilder sb = new StringBuilder(len);
                        byte[] data = cmd.SysBytes;
                        // Skips the registration prefix plus 3 more bytes and the final 2 bytes,
                        // and casts each byte in between to a char. A message no longer than that
                        // range yields an empty string.
                        for(int i = MidiCommand.GenosRegistrationResponse.Length + 3; i < len - 2; i++)
                        {
                            sb.Append((char)data[i]);
                        }
                        // Return string.
                        return sb.ToString();
                    }
                    // Check for button messages...
                    else if(MidiConfig.AllowGenos && 
                        (MidiCommand.BeginsWith(cmd.SysBytes, MidiCommand.GenosButtonResponse)
                        || MidiCommand.BeginsWith(cmd.SysBytes, MidiCommand.GenosSendButtonMessageStart)))
                    {
                        byte[] data = cmd.SysBytes;
                        // The second-to-last byte is turned into its decimal text and parsed back,
                        // then shown one-based: a byte value of 4 reads "Button 5".
                        int buttonNum = CommonUtils.SafeParseInt(data[data.Length-2].ToString(), -1);
                        return string.Format("Button {0}", buttonNum + 1);
                    }
                    else
                    {
                        try
                        {
                            // Any other SysEx message is shown as hex; a failure there shows an
                            // empty value.
                            return BytesToHex(cmd.SysBytes);
                        }
                        catch (Exception)
                        {
                            return "";
                        }
                    }
                case MidiCommand.TYPE_NUMBER:
                    // A number command shows its CustomField unchanged.
                    return "" + cmd.CustomField;
                default:
                    // Types with no payload, such as start and stop, are shown by their type name
                    // alone.
                    return ""; // Includes start and stop (none needed).
            }
        }

        public static string BytesToHex(byte[] bytes)
        {
            string hex = "";
            try
            {
                // BitConverter gives "F0-43-10", which becomes "F0 43 10". Any exception, for
                // example from a null array, leaves the result as "".
                hex = BitConverter.ToString(bytes).Replace("-", " ");
            }
            catch (Exception)
            {
                // Do nothing.
            }

            return hex;
        }

        protected string GetFlagsString(MidiCommand cmd)
        {
            StringBuilder sb = new StringBuilder();

            // Adds ", N (Channel)" with N one-based, for example ", 1 (Channel)" for channel index
            // 0.
            if (MidiConfig.SupportMultipleMidiChannels)
            {
                const string ChannelStr = "Channel";
                sb.Append(", ");
                sb.Append(cmd.Channel + 1);
                sb.Append(" (");
                sb.Append(ChannelStr);
                sb.Append(')');
            }
            if (_showSendRecv)
            {
                const string sendOnLoadStr = "Send on Load";
                const string loadOnRecvStr = "Load on Recv";
                // Both flags set gives " [Send on Load/Load on Recv]"; neither set adds nothing.
                if (cmd.SendOnLoad && cmd.LoadOnRecv)
                {
                    sb.Append(" [");
                    sb.Append(sendOnLoadStr);
                    sb.Append('/');
                    sb.Append(loadOnRecvStr);
                    sb.Append(']');
                }
                else if (cmd.SendOnLoad)
                {
                    sb.Append(" [");
                    sb.Append(sendOnLoadStr);
                    sb.Append(']');
                }
                else if (cmd.LoadOnRecv)
                {
                    sb.Append(" [");
                    sb.Append(loadOnRecvStr);
                    sb.Append(']');
                }
            }
            return sb.ToString();
        }

        public static byte[] ParseHexBinary(string val)
        {
            // Splits on spaces and drops empty entries, so runs of spaces are allowed. Each token
            // is then cut into two-character pieces from the left, and an odd last character stays
            // as its own piece. For example "F04 3" gives "F0", "4", "3", which parse to F0, 04,
            // 03. Empty or all-space input yields an empty array.
            string[] bytesStr = val.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> reformatBytes = new List<string>();
            foreach (string str in bytesStr)
            {
                string newStr = str;
                while(newStr.Length > 2)
                {
                    reformatBytes.Add(newStr.Substring(0, 2));
                    newStr = newStr.Substring(2);
                }
                reformatBytes.Add(newStr);
            }

            // Sized before parsing; a pair that fails to parse makes the whole value invalid, and
            // null is returned.
            byte[] bytes = new byte[reformatBytes.Count];

            int i = 0;
            foreach (string str in reformatBytes)
            {
                try
                {
                    // AllowHexSpecifier accepts bare hex digits without a "0x" prefix.
                    byte b = Byte.Parse(str, System.Globalization.NumberStyles.AllowHexSpecifier);
                    bytes[i++] = b;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            return bytes;
        }
    }
}

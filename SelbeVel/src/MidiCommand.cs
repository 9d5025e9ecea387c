/*
 * Describes one MIDI command that can be stored and recognised, and matches incoming MIDI against
 * it. Channel messages go through IsMatch(type, channel, msb, value, port) and raw SysEx bytes
 * through IsMatch(bytes, port). Multi-message commands (patch select, the Korg number, batches)
 * keep a stage or child index in the object between calls, so messages must be fed in arrival
 * order to the same object and IsCompleted read afterwards; ResetStage and ResetIndex clear that
 * progress. Clone and Set copy a stored definition, and AreEqual compares two definitions by the
 * fields their type uses.
 */
using System;
using System.Collections.Generic;

namespace SelbeVel
{
    public class MidiCommand
    {
        /// <summary>
        /// The channel-message IsMatch treats incoming types below COMMAND_TYPE_BATCH_COMMAND (7)
        /// as channel messages that must arrive on the receive channel.
        /// </summary>
        public const int COMMAND_TYPE_PATCH_SELECT = 0;
        public const int COMMAND_TYPE_CONTROL_CHANGE = 1;
        public const int COMMAND_TYPE_PROGRAM_CHANGE = 2;
        public const int COMMAND_TYPE_SYSTEM_EXCLUSIVE = 3;
        public const int COMMAND_TYPE_KORG = 4;
        public const int COMMAND_TYPE_NOTE_OFF = 5;
        public const int COMMAND_TYPE_NOTE_ON = 6;
        public const int COMMAND_TYPE_BATCH_COMMAND = 7;
        public const int COMMAND_TYPE_PAUSE = 8;
        public const int COMMAND_TYPE_SONG_SELECT = 9;
        public const int COMMAND_TYPE_MIDI_START = 10;
        public const int COMMAND_TYPE_MIDI_CONTINUE = 11;
        public const int COMMAND_TYPE_MIDI_STOP = 12;
        public const int COMMAND_TYPE_TIMING_CLOCK_ON = 13;
        public const int COMMAND_TYPE_TIMING_CLOCK_OFF = 14;

        // Other names for the command types, used by the formatters and the command dialogs. They
        // are aliases only; the COMMAND_TYPE_* numbers above are what the database stores.
        public const int COMMAND_TYPE_SYSEX = COMMAND_TYPE_SYSTEM_EXCLUSIVE;
        public const int COMMAND_TYPE_BATCH = COMMAND_TYPE_BATCH_COMMAND;

        public const int TYPE_PATCH_SELECT = COMMAND_TYPE_PATCH_SELECT;
        public const int TYPE_PATCH = COMMAND_TYPE_PATCH_SELECT;
        public const int TYPE_CONTROL_CHANGE = COMMAND_TYPE_CONTROL_CHANGE;
        public const int TYPE_CTRLCHNG = COMMAND_TYPE_CONTROL_CHANGE;
        public const int TYPE_PROG_CHANGE = COMMAND_TYPE_PROGRAM_CHANGE;
        public const int TYPE_PRGRMCHNG = COMMAND_TYPE_PROGRAM_CHANGE;
        public const int TYPE_SYSEX = COMMAND_TYPE_SYSTEM_EXCLUSIVE;
        // Type 4 is the Korg "number" command (its value is in CustomField).
        public const int TYPE_KORG = COMMAND_TYPE_KORG;
        public const int TYPE_NUMBER = COMMAND_TYPE_KORG;
        public const int TYPE_NOTE_OFF = COMMAND_TYPE_NOTE_OFF;
        public const int TYPE_NOTE_ON = COMMAND_TYPE_NOTE_ON;
        public const int TYPE_BATCH = COMMAND_TYPE_BATCH_COMMAND;
        public const int TYPE_COMMANDS = COMMAND_TYPE_BATCH_COMMAND;
        public const int TYPE_PAUSE = COMMAND_TYPE_PAUSE;
        public const int TYPE_SONG_SELECT = COMMAND_TYPE_SONG_SELECT;
        public const int TYPE_START = COMMAND_TYPE_MIDI_START;
        public const int TYPE_CONTINUE = COMMAND_TYPE_MIDI_CONTINUE;
        public const int TYPE_STOP = COMMAND_TYPE_MIDI_STOP;
        public const int TYPE_TIMING_CLOCK_ON = COMMAND_TYPE_TIMING_CLOCK_ON;
        public const int TYPE_TIMING_CLOCK_OFF = COMMAND_TYPE_TIMING_CLOCK_OFF;

        // Positions in the "send" command list (MidiFormatter._commandArray), which follows the
        // command type numbers.
        public const int MIDI_SEND_PROGRAM_CHANGE = COMMAND_TYPE_PROGRAM_CHANGE;
        public const int MIDI_SEND_SYSEX_INDEX = COMMAND_TYPE_SYSTEM_EXCLUSIVE;
        public const int MIDI_SEND_NUMBER_INDEX = COMMAND_TYPE_KORG;
        public const int MIDI_SEND_NOTE_OFF_INDEX = COMMAND_TYPE_NOTE_OFF;
        public const int MIDI_SEND_NOTE_ON_INDEX = COMMAND_TYPE_NOTE_ON;
        public const int MIDI_SEND_PAUSE_INDEX = COMMAND_TYPE_PAUSE;

        private int _id = -1;
        private int _type;
        private int _cable;
        private int _channel;
        private int _msb;
        private int _lsb;
        private int _value;
        /// <summary>
        /// Filled only by the SysEx constructor, Set, Clone and the SysBytes setter; the byte
        /// IsMatch refuses a SysEx command while this is null.
        /// </summary>
        private byte[] _sysBytes;
        private bool _sendOnLoad = true;
        private bool _loadOnRecv = false;
        private int _customField;
        /// <summary>
        /// Matching progress, not part of the definition: _matchingStage counts how many messages
        /// of a patch-select or Korg sequence have fitted so far, _completeMatch backs IsCompleted,
        /// and _curIndex is the next batch child to test. A Clone starts these at zero and Set
        /// leaves them as they are.
        /// </summary>
        private int _matchingStage = 0;
        private bool _completeMatch = false;
        private int _curIndex = 0;

        public List<MidiCommand> Commands { get; set; }
        public string Label { get; set; } = "";

        /// <summary>
        /// For patch select, these choose which parts belong to the command: bank MSB (CC 0), bank
        /// LSB (CC 32) and the program change value, expected in that order.
        /// </summary>
        public bool SendMsb { get; set; } = true;
        public bool SendLsb { get; set; } = true;
        public bool SendValue { get; set; } = true;
        /// <summary>
        /// An empty port on either side turns off port filtering in IsMatch.
        /// </summary>
        public string InputPort { get; set; } = "";
        public string OutputPort { get; set; } = "";

        /// <summary>
        /// Sets neither SysBytes nor Commands, which is why Clone fills them in afterwards.
        /// </summary>
        public MidiCommand(string label, int id, int commandType, int cable, int channel, int msb, int lsb, int value, int custom,
            bool sendOnLoad, bool loadOnRecv, bool sendMsb, bool sendLsb, bool sendValue, string inputPort, string outputPort)
        {
            Label = label;
            _id = id;
            _type = commandType;
            _cable = cable;
            _channel = channel;
            _msb = msb;
            _lsb = lsb;
            _value = value;
            _customField = custom;
            _sendOnLoad = sendOnLoad;
            _loadOnRecv = loadOnRecv;
            SendMsb = sendMsb;
            SendLsb = sendLsb;
            SendValue = sendValue;
            InputPort = inputPort;
            OutputPort = outputPort;
        }

        /// <summary>
        /// The type is fixed to SysEx and the three Send flags keep their default of true.
        /// </summary>
        public MidiCommand(string label, int id, int cable, int channel, byte[] sysBytes, bool sendOnLoad, bool loadOnRecv, string inputPort, string outputPort)
        {
            Label = label;
            _id = id;
            _type = COMMAND_TYPE_SYSTEM_EXCLUSIVE;
            _cable = cable;
            _channel = channel;
            _sysBytes = sysBytes;
            _sendOnLoad = sendOnLoad;
            _loadOnRecv = loadOnRecv;
            InputPort = inputPort;
            OutputPort = outputPort;
        }

        /// <summary>
        /// The list is stored by reference, so later changes to it change the batch; batch matching
        /// reads Commands.Count, so it must not be null.
        /// </summary>
        public MidiCommand(string label, int id, int cable, int channel, List<MidiCommand> cmds, bool sendOnLoad, bool loadOnRecv, string inputPort, string outputPort)
        {
            Label = label;
            _id = id;
            _cable = cable;
            _channel = channel;
            Commands = cmds;
            _type = MidiCommand.COMMAND_TYPE_BATCH_COMMAND;
            _sendOnLoad = sendOnLoad;
            _loadOnRecv = loadOnRecv;
            InputPort = inputPort;
            OutputPort = outputPort;
        }

        /// <summary>
        /// For single-message types a true result also sets IsCompleted. For patch select and the
        /// Korg number, true only means the message fitted the next step, and IsCompleted turns
        /// true on the last step. A message that does not fit returns false and, in most branches,
        /// resets the stage.
        /// </summary>
        public bool IsMatch(int type, int channel, int msb, int value, string inputPort)
        {
            // Incoming types such as song select or start skip this channel check.
            if (type < MidiCommand.COMMAND_TYPE_BATCH_COMMAND && MidiConfig.MidiRecvChannel != channel)
            {
                return false;
            }

            if (inputPort.Length > 0 && InputPort.Length > 0 && !InputPort.Equals(inputPort))
            {
                return false;
            }

            // A batch is matched through its children, so its own type is not compared with the
            // incoming one.
            if (_type == MidiCommand.COMMAND_TYPE_BATCH_COMMAND)
            {
                return IsBatchCommandMatch(type, channel, msb, value, inputPort);
            }

            // Patch select and the Korg number are built from control and program changes, so
            // every incoming type reaches them; all other commands need the same type.
            if (_type == MidiCommand.COMMAND_TYPE_PATCH_SELECT ||
                _type == MidiCommand.COMMAND_TYPE_KORG ||
                _type == type)
            {
                switch (_type)
                {
                    case MidiCommand.COMMAND_TYPE_PATCH_SELECT:
                        // Example with all Send flags true, _msb 1, _lsb 2, _value 5: CC 0 value 1
                        // moves stage 0 to 1 and returns true, CC 32 value 2 moves it to 2, and
                        // program change 5 completes the match. A CC at stage 2, or with another
                        // controller or value, falls through to ResetStage at the end.
                        if (type == MidiCommand.COMMAND_TYPE_CONTROL_CHANGE)
                        {
                            // With neither bank part wanted, no control change can belong to this
                            // command.
                            if (!SendMsb && !SendLsb)
                            {
                                ResetStage();
                                return false;
                            }

                            if (_matchingStage == 0)
                            {
                                // First check for matching MSB if needed
                                if (SendMsb)
                                {
                                    if (msb == 0 && value == _msb)
                                    {
                                        _matchingStage++;
                                        if (!SendLsb && !SendValue)
                                        {
                                            _matchingStage = 0;
                                            _completeMatch = true;
                                        }
                                        return true;
                                    }
                                }
                                // If not matching on the msb, and LSB is only set, check for LSB match instead
                                else if (msb == 32 && value == _lsb)
                                {
                                    _matchingStage++;
                                    if (!SendValue)
                                    {
                                        _matchingStage = 0;
                                        _completeMatch = true;
                                    }
                                    return true;
                                }
                            }
                            else if (_matchingStage == 1)
                            {
                                // Without an LSB part, a second control change cannot be part of
                                // the sequence.
                                if (!SendLsb)
                                {
                                    ResetStage();
                                    return false;
                                }
                                // Check for LSB match next
                                if (msb == 32 && value == _lsb)
                                {
                                    _matchingStage++;
                                    if (!SendValue)
                                    {
                                        _matchingStage = 0;
                                        _completeMatch = true;
                                    }
                                    return true;
                                }
                            }

                            ResetStage();
                            return false;
                        }
                        else if (type == MidiCommand.COMMAND_TYPE_PROGRAM_CHANGE)
                        {
                            // The program change is accepted only after the wanted bank parts: at
                            // stage 0 none may be wanted, at stage 1 at most one; with both wanted
                            // it must come at stage 2.
                            if ((_matchingStage == 0 && (SendMsb || SendLsb)) ||
                                (_matchingStage == 1 && SendMsb && SendLsb))
                            {
                                ResetStage();
                                return false;
                            }
                            if (value == _value)
                            {
                                _matchingStage = 0;
                                _completeMatch = true;
                                return true;
                            }
                        }
                        ResetStage();
                        break;
                    case MidiCommand.COMMAND_TYPE_KORG:
                        if (type == MidiCommand.COMMAND_TYPE_CONTROL_CHANGE)
                        {
                            // The Korg number arrives as four control changes in order: controller
                            // 0x63 with 0x02, 0x62 with 0x40, then 0x06 and 0x26 carrying
                            // CustomField / 100 and CustomField % 100. For CustomField 345 the
                            // last two values are 3 and 45. The fourth fitting message sets
                            // IsCompleted and wraps the stage to 0.
                            if ((_matchingStage == 0 && msb == 0x63 && value == 0x02) ||
                                (_matchingStage == 1 && msb == 0x62 && value == 0x40) ||
                                (_matchingStage == 2 && msb == 0x06 && value == _customField / 100) ||
                                (_matchingStage == 3 && msb == 0x26 && value == _customField % 100))
                            {
                                _matchingStage++;
                                if (_matchingStage == 4)
                                {
                                    _matchingStage = 0;
                                    _completeMatch = true;
                                }
                                return true;
                            }
                        }
                        ResetStage();
                        break;
                    // Matches on controller number (msb) and value.
                    case MidiCommand.COMMAND_TYPE_CONTROL_CHANGE:
                        if (_msb == msb && _value == value)
                        {
                            _matchingStage = 0;
                            _completeMatch = true;
                            return true;
                        }
                        break;
                    case MidiCommand.COMMAND_TYPE_PROGRAM_CHANGE:
                    case MidiCommand.COMMAND_TYPE_NOTE_OFF:
                    case MidiCommand.COMMAND_TYPE_NOTE_ON:
                    case MidiCommand.COMMAND_TYPE_SONG_SELECT:
                        if (_value == value)
                        {
                            _matchingStage = 0;
                            _completeMatch = true;
                            return true;
                        }
                        break;
                    // These carry no data, so the type alone is a match.
                    case MidiCommand.COMMAND_TYPE_MIDI_START:
                    case MidiCommand.COMMAND_TYPE_MIDI_CONTINUE:
                    case MidiCommand.COMMAND_TYPE_MIDI_STOP:
                        _matchingStage = 0;
                        _completeMatch = true;
                        return true;
                    // Other types, such as pause, SysEx and timing clock, never match a channel
                    // message here.
                    default:
                        ResetStage();
                        return false;
                }
            }
            
            // Reached when the types differ or a single-message command's data did not fit; those
            // paths leave the stage as it is.
            return false;
        }

        /// <summary>
        /// Walks Commands in order, keeping _curIndex between calls. While a multi-message child is
        /// part way through, the batch returns false and stays on it; when the child completes it
        /// is reset and the index moves on, and after the last child the index wraps to 0,
        /// IsCompleted turns true and true is returned. Example with children [CC 7 = 100, program
        /// change 3]: CC 7 = 100 moves to index 1 and returns false, then program change 3 returns
        /// true.
        /// </summary>
        public bool IsBatchCommandMatch(int type, int channel, int msb, int value, string portName)
        {
            // An empty batch never matches.
            if (Commands.Count == 0)
            {
                return false;
            }

            MidiCommand cmd = Commands[_curIndex];
            // The child also applies its own InputPort filter.
            if (cmd.IsMatch(type, channel, msb, value, portName))
            {
                if (cmd.IsCompleted)
                {
                    cmd.ResetStage();
                    _curIndex++;
                    if (_curIndex == Commands.Count)
                    {
                        _curIndex = 0;
                        _completeMatch = true;
                        return true;
                    }
                }
            }
            else
            {
                // The message that broke the sequence is not retried against the first child.
                _curIndex = 0;
                _completeMatch = false;
            }
            return false;
        }

        /// <summary>
        /// A SysEx command completes in one step when CommonUtils.IsEqualTo accepts its stored
        /// bytes against the incoming ones; a batch is walked by IsBatchCommandMatch.
        /// </summary>
        public bool IsMatch(byte[] bytes, string inputPort)
        {
            // SysEx matching needs stored bytes; a batch is matched through its children instead.
            if ((_type != COMMAND_TYPE_SYSTEM_EXCLUSIVE && _type != COMMAND_TYPE_BATCH_COMMAND) ||
                (_type == COMMAND_TYPE_SYSTEM_EXCLUSIVE && _sysBytes == null))
                return false;

            if (inputPort.Length > 0 && InputPort.Length > 0 && !InputPort.Equals(inputPort))
            {
                return false;
            }

            if (_type == COMMAND_TYPE_BATCH_COMMAND)
            {
                return IsBatchCommandMatch(bytes, inputPort);
            }

            if (CommonUtils.IsEqualTo(_sysBytes, bytes))
            {
                _matchingStage = 0;
                _completeMatch = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same walk as the channel-message overload, but children are tested with the byte IsMatch
        /// and an empty port, so only the batch's InputPort filters. A child that is neither SysEx
        /// nor batch always fails and sends the walk back to the first child.
        /// </summary>
        public bool IsBatchCommandMatch(byte[] bytes, string portName)
        {
            if (Commands.Count == 0)
            {
                return false;
            }

            if (portName.Length > 0 && InputPort.Length > 0 && !InputPort.Equals(portName))
            {
                return false;
            }

            MidiCommand cmd = Commands[_curIndex];
            if (cmd.IsMatch(bytes, ""))
            {
                if (cmd.IsCompleted)
                {
                    cmd.ResetStage();
                    _curIndex++;
                    if (_curIndex == Commands.Count)
                    {
                        _curIndex = 0;
                        _completeMatch = true;
                        return true;
                    }
                }
            }
            else
            {
                _curIndex = 0;
                _completeMatch = false;
            }
            return false;
        }

        /// <summary>
        /// Clears only this command's stage and position; the children's stages are left alone.
        /// </summary>
        public void ResetIndex()
        {
            _curIndex = 0;
            ResetStage();
        }

        public void ResetStage()
        {
            _matchingStage = 0;
            _completeMatch = false;
        }

        public bool IsCompleted { get { return _completeMatch; } }

        /// <summary>
        /// Copies the definition deeply: SysEx bytes go into a new array and each non-null child is
        /// cloned recursively, so edits to the copy's bytes or children do not reach this command.
        /// </summary>
        public MidiCommand Clone()
        {
            MidiCommand cmd = new MidiCommand(Label, _id, _type, _cable, _channel, _msb, _lsb, _value, _customField,
                _sendOnLoad, _loadOnRecv, SendMsb, SendLsb, SendValue, InputPort, OutputPort);
            if (_sysBytes != null)
            {
                cmd._sysBytes = new byte[_sysBytes.Length];
                Buffer.BlockCopy(_sysBytes, 0, cmd._sysBytes, 0, _sysBytes.Length);
            }
            if (Commands != null)
            {
                cmd.Commands = new List<MidiCommand>();
                foreach (MidiCommand c in Commands)
                {
                    if (c != null)
                    {
                        MidiCommand child = c.Clone();
                        cmd.Commands.Add(child);
                    }
                }
            }
            return cmd;
        }

        /// <summary>
        /// Copies the definition fields from cmd into this existing object. SysEx bytes are copied
        /// into a fresh array when cmd has any, otherwise the current bytes stay. Label, ports,
        /// Commands and matching progress are not assigned here.
        /// </summary>
        public void Set(MidiCommand cmd)
        {
            _id = cmd.Id;
            _type = cmd.Type;
            _cable = cmd.Cable;
            _channel = cmd.Channel;
            _msb = cmd.MSB;
            _lsb = cmd.LSB;
            _value = cmd.Value;
            _customField = cmd.CustomField;
            _sendOnLoad = cmd.SendOnLoad;
            _loadOnRecv = cmd.LoadOnRecv;
            SendMsb = cmd.SendMsb;
            SendLsb = cmd.SendLsb;
            SendValue = cmd.SendValue;
            if (cmd.SysBytes != null)
            {
                _sysBytes = new byte[cmd.SysBytes.Length];
                Buffer.BlockCopy(cmd.SysBytes, 0, _sysBytes, 0, cmd.SysBytes.Length);
            }
        }

        public static byte[] GenosRequestRegistration = { 0xF0, 0x43, 0x73, 0x01, 0x52, 0x26, 0x03, 0x01, 0x00, 0xF7 };
        public static byte[] GenosSendRegistrationStart = { 0xF0, 0x43, 0x73, 0x01, 0x52, 0x26, 0x03, 0x00 };
        public static byte[] GenosRegistrationResponse = { 0xF0, 0x43, 0x73, 0x01, 0x52, 0x26, 0x03 };
        public static byte[] GenosRequestButton = { 0xF0, 0x43, 0x73, 0x01, 0x52, 0x25, 0x00, 0x00, 0x01, 0xF7 };
        public static byte[] GenosButtonResponse = { 0xF0, 0x43, 0x73, 0x01, 0x52, 0x25, 0x00, 0x01, 0x01, 0x00, 0x01 };
        public static byte[] GenoSendButtonMessage = { 0xF0, 0x43, 0x73, 0x01, 0x52, 0x25, 0x11, 0x00, 0x02, 0x00, 0x01, 0xF7 };
        public static byte[] GenosSendButtonMessageStart = { 0xF0, 0x43, 0x73, 0x01, 0x52, 0x25, 0x11, 0x00, 0x02, 0x00 };
        /// <summary>
        /// True when cmdSysEx starts with every byte of sysEx; false for null input or when
        /// cmdSysEx is shorter.
        /// </summary>
        public static bool BeginsWith(byte[] cmdSysEx, byte[] sysEx)
        {
            if (cmdSysEx == null || sysEx == null)
            {
                return false;
            }
            if (cmdSysEx.Length < sysEx.Length)
            {
                return false;
            }
            for (int i = 0; i < sysEx.Length; i++)
            {
                if (cmdSysEx[i] != sysEx[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static bool AreEqual(MidiCommand cmd, MidiCommand cmd2)
        {
            return AreEqual(cmd, cmd2, false);
        }

        /// <summary>
        /// Type, channel and label must always agree, while the load flags count only when isChild
        /// is false, so batch children are compared without them. Other fields depend on type: two
        /// control changes with the same controller and value are equal even if LSB or Cable
        /// differ. Id and ports are never compared.
        /// </summary>
        private static bool AreEqual(MidiCommand cmd, MidiCommand cmd2, bool isChild)
        {
            if (cmd.Type != cmd2.Type || cmd.Channel != cmd2.Channel || !cmd.Label.Equals(cmd2.Label) ||
                (!isChild && (cmd.SendOnLoad != cmd2.SendOnLoad || cmd.LoadOnRecv != cmd2.LoadOnRecv)))
            {
                return false;
            }

            int size;
            switch (cmd.Type)
            {
                case COMMAND_TYPE_PATCH_SELECT:
                    return cmd.MSB == cmd2.MSB && cmd.LSB == cmd2.LSB && cmd.Value == cmd2.Value && cmd.SendMsb == cmd2.SendMsb
                        && cmd.SendLsb == cmd2.SendLsb && cmd.SendValue == cmd2.SendValue;
                case COMMAND_TYPE_CONTROL_CHANGE:
                    return cmd.MSB == cmd2.MSB && cmd.Value == cmd2.Value;
                case COMMAND_TYPE_PROGRAM_CHANGE:
                    return cmd.Value == cmd2.Value;
                case COMMAND_TYPE_SYSTEM_EXCLUSIVE:
                    return CommonUtils.AreEqual(cmd.SysBytes, cmd2.SysBytes);
                case COMMAND_TYPE_KORG:
                    return cmd.CustomField == cmd2.CustomField;
                case COMMAND_TYPE_NOTE_OFF:
                    return cmd.Value == cmd2.Value;
                case COMMAND_TYPE_NOTE_ON:
                    return cmd.Value == cmd2.Value;
                // Batches need the same number of children, equal pairwise in order.
                case COMMAND_TYPE_BATCH_COMMAND:
                    size = cmd.Commands.Count;
                    if (size != cmd2.Commands.Count)
                    {
                        return false;
                    }
                    for (int i = 0; i < size; i++)
                    {
                        if (!MidiCommand.AreEqual(cmd.Commands[i], cmd2.Commands[i], true))
                        {
                            return false;
                        }
                    }
                    break;
                case COMMAND_TYPE_PAUSE:
                    return cmd.CustomField == cmd2.CustomField;
                case COMMAND_TYPE_SONG_SELECT:
                    return cmd.Value == cmd2.Value;
            }
            // Types without a case, such as start, stop or timing clock, and batches whose
            // children all matched are equal once the common fields agree.
            return true;
        }

        public int Id { get { return _id; } set { _id = value; } }

        /// <summary>
        /// Setting the type to batch creates an empty Commands list if none exists, so batch
        /// matching can read its Count.
        /// </summary>
        public int Type
        {
            get { return _type; }
            set
            {
                _type = value;
                if (_type == MidiCommand.COMMAND_TYPE_BATCH_COMMAND && Commands == null)
                {
                    Commands = new List<MidiCommand>();
                }
            }
        }

        public int Cable
        {
            get { return _cable; }
            set { _cable = value; }
        }

        public int Channel
        {
            get { return _channel; }
            set { _channel = value; }
        }

        public int MSB
        {
            get { return _msb; }
            set { _msb = value; }
        }

        public int LSB
        {
            get { return _lsb; }
            set { _lsb = value; }
        }

        public int Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public byte[] SysBytes
        {
            get { return _sysBytes; }
            set { _sysBytes = value; }
        }

        public bool SendOnLoad
        {
            get { return _sendOnLoad; }
            set { _sendOnLoad = value; }
        }

        public bool LoadOnRecv
        {
            get { return _loadOnRecv; }
            set { _loadOnRecv = value; }
        }

        public int CustomField
        {
            get { return _customField; }
            set { _customField = value; }
        }

        /// <summary>
        /// Derived from the type alone; SysBytes may still be null.
        /// </summary>
        public bool IsSysEx
        {
            get { return _type == COMMAND_TYPE_SYSTEM_EXCLUSIVE; }
        }
    }

}

namespace SelbeVel
{
    /// <summary>
    /// MIDI settings received from the tablet.
    /// </summary>
    public static class MidiConfig
    {
        /// <summary>
        /// Values of MidiDeviceType. 004's MidiFormatter tests for the Genos as the literal 2.
        /// </summary>
        public const int MD_TYPE_GENERIC = 0;
        public const int MD_TYPE_KORG = 1;

        /// <summary>
        /// The kind of MIDI device the tablet is set up for (MD_TYPE_*).
        /// </summary>
        public static int MidiDeviceType { get; set; } = MD_TYPE_GENERIC;

        /// <summary>
        /// Channel (0-15) used to send commands when one channel is used for everything.
        /// </summary>
        public static int MidiSendChannel { get; set; } = 0;

        /// <summary>
        /// Channel (0-15) on which incoming commands are matched.
        /// </summary>
        public static int MidiRecvChannel { get; set; } = 0;

        /// <summary>
        /// When true, each command carries its own channel instead of MidiSendChannel.
        /// </summary>
        public static bool SupportMultipleMidiChannels { get; set; } = false;

        /// <summary>
        /// Whether Yamaha Genos system-exclusive messages are recognised and shown by name.
        /// They are recognised only by their Genos-specific prefixes, so this is on by default.
        /// </summary>
        public static bool AllowGenos { get; set; } = true;
    }
}

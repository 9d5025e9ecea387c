/*
 * Constants for a tagged binary file format: an identifier value, a format version number, paired
 * start and end marker values for each section, and two data-type codes. Every marker shares the
 * 0xFFFF upper half, so a marker never equals a small value such as the version or a data-type
 * code.
 */
namespace SelbeVel;

public static class FileSpec {
    public const uint FILE_IDENTIFIER = 0xFF0F9834;

    // FILE TAGS:
    public const uint HEADER_START = 0xFFFF0001;
    /// <summary>
    /// Unlike the neighbouring constants, this is a plain version number and not a marker value.
    /// </summary>
    public const uint FILE_VERSION = 23;
    public const uint HEADER_END = 0xFFFF0099;
    public const uint DATA_START = 0xFFFF0100;
    public const uint SETLIST_START = 0xFFFF0101;
    public const uint SETLIST_NOTES_START = 0xFFFF0102;
    public const uint SETLIST_NOTES_END = 0xFFFF0103;
    public const uint SETLIST_END = 0xFFFF0119;
    public const uint SONG_START = 0xffff0120;
    /// <summary>
    /// By value, the bookmark, crop-bounds, annotation and half-page-position pairs lie between
    /// PAGE_INFO_START and PAGE_INFO_END. SONG_START and SONG_END enclose all song-level markers.
    /// </summary>
    public const uint PAGE_INFO_START = 0xffff0121;
    public const uint BOOKMARK_START = 0xffff0122;
    public const uint BOOKMARK_END = 0xffff0123;
    public const uint CROP_BOUNDS_START = 0xffff0124;
    public const uint CROP_BOUNDS_END = 0xffff0125;
    public const uint ANNOTATION_START = 0xffff0126;
    public const uint ANNOTATION_END = 0xffff0135;
    public const uint HALF_PAGE_POS_START = 0xffff0136;
    public const uint HALF_PAGE_POS_END = 0xffff0137;
    public const uint PAGE_INFO_END = 0xffff0139;
    public const uint AUDIO_FILE_START = 0xffff0140;
    public const uint AUDIO_FILE_END = 0xffff0144;
    public const uint LINK_POINT_START = 0xffff0145;
    public const uint LINK_POINT_END = 0xffff0147;
    public const uint MIDI_COMMAND_START = 0xffff0148;
    public const uint MIDI_COMMAND_END = 0xffff0153;
    public const uint METRONOME_START = 0xffff0154;
    public const uint METRONOME_END = 0xffff0157;
    public const uint SMART_BUTTON_START = 0xffff0158;
    public const uint SMART_BUTTON_END = 0xffff0161;
    public const uint SCROLL_SETTINGS_START = 0xffff0170;
    public const uint SCROLL_SETTINGS_END = 0xffff0179;
    public const uint LAYER_START = 0xffff0180;
    public const uint LAYER_END = 0xffff0189;
    public const uint DISPLAY_SETTINGS_START = 0xffff0190;
    public const uint DISPLAY_SETTINGS_END = 0xffff0199;
    public const uint SONG_FILE_START = 0xffff0501;
    public const uint SONG_TXT_DISPLAY_START = 0xffff0502;
    public const uint SONG_TXT_DISPLAY_END = 0xffff0519;
    public const uint SONG_FILE_END = 0xffff0529;
    public const uint SONG_END = 0xffff0999;
    /// <summary>
    /// DATA_START and DATA_END enclose every marker except the header ones.
    /// </summary>
    public const uint DATA_END = 0xffff5000;

    /// <summary>
    /// Data-type codes are separate from the markers. These two have distinct values, 1 for songs
    /// and 2 for setlists.
    /// </summary>
    public const uint DATA_TYPE_SONGS = 1;
    public const uint DATA_TYPE_SETLISTS = 2;
}

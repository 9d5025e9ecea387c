/*
 * Declares fixed name strings, one constant for each settings group, and the ALL_PREFS array that
 * collects them. Every value, including the seven extra annotation names in the array, is
 * distinct, so each can act as a separate key.
 */
using System;

namespace SelbeVel
{
    public class SharedPrefs
    {
        /// <summary>
        /// DEFAULT is the only constant that is not listed in ALL_PREFS.
        /// </summary>
        public const string DEFAULT = "default";
        public const string DISPLAY = "display_settings";
        public const string PEDAL_ACTIONS = "pedal_actions";
        public const string TAP_ACTIONS = "tap_actions";
        public const string TAB_STATES = "tab_states";
        public const string CROP = "crop_activity_settings";
        public const string CONNECTION = "connection_settings";
        public const string ANNOTATIONS = "annotation_settings";
        public const string STAMPS = "stamp_scales";
        public const string MEDIA_PLAYER = "media_player_settings";
        public const string IMPORT = "import_settings";
        public const string SWAP_DIALOG = "swap_dialog";
        public const string SONG_EDITOR = "song_editor_settings";
        public const string BOOKMARKS = "ms_bookmarks";
        public const string METRONOME = "metronome_settings";
        public const string NEXT_SONG = "next_song_prefs";
        public const string EDITOR_FIELDS = "editor_fields";
        public const string GROUP_EDITOR = "group_editor";
        public const string TEXT_DISPLAY = "text_display_settings";
        public const string EXPORT_SETTINGS = "export_settings";
        public const string SHARE_SETTINGS = "share_settings";
        public const string WRITE_ANN_SETTINGS = "write_ann_settings";
        public const string SNIPPET_SETTINGS = "snippet_settings";
        public const string MSF_EXPORT_SETTINGS = "msf_export_settings";
        public const string CONNECT_DEVICES_SETTINGS = "connect_devices_settings";
        public const string SYNC_DEVICES_SETTINGS = "sync_devices_settings";
        public const string SYNC_BACKUP_SETTINGS = "sync_backup_settings";
        public const string SYNC_FOLDER_SETTINGS = "sync_folder_settings";

        /// <summary>
        /// Lists every named constant except DEFAULT, in declaration order, which makes 34 entries.
        /// The seven annotation names have no constant of their own and sit right after
        /// ANNOTATIONS. A constant added above appears here only if it is also added to this list.
        /// </summary>
        public static String[] ALL_PREFS = new String[]{
        DISPLAY,
        PEDAL_ACTIONS,
        TAP_ACTIONS,
        TAB_STATES,
        CROP,
        CONNECTION,
        ANNOTATIONS,
        "annotation_settings_pen",
        "annotation_settings_highlight",
        "annotation_settings_toolbar",
        "annotation_settings_list",
        "annotation_settings_stamp",
        "annotation_settings_nudge",
        "annotation_settings_text",
        STAMPS,
        MEDIA_PLAYER,
        IMPORT,
        SWAP_DIALOG,
        SONG_EDITOR,
        BOOKMARKS,
        METRONOME,
        NEXT_SONG,
        EDITOR_FIELDS,
        GROUP_EDITOR,
        TEXT_DISPLAY,
        // Misc view
        EXPORT_SETTINGS,
        SHARE_SETTINGS,
        WRITE_ANN_SETTINGS,
        SNIPPET_SETTINGS,
        MSF_EXPORT_SETTINGS,
        CONNECT_DEVICES_SETTINGS,
        SYNC_DEVICES_SETTINGS,
        SYNC_BACKUP_SETTINGS,
        SYNC_FOLDER_SETTINGS
    };
    }
}

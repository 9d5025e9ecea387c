/*
 * Holds a song's display settings in two groups for portrait and landscape: adapter types with
 * their use-default flag, and scale modes with their use-default flag. Set copies either group or
 * both from another instance while keeping this Id, and Clone makes a full copy that includes the
 * Id.
 */
namespace SelbeVel
{
    public class SongDisplaySettings
    {
        #region Constructor

        public SongDisplaySettings() { }

        public SongDisplaySettings(int id, bool useDisplayModes, int portraitAdapterType,
                                int landscapeAdapterType, bool useScaleModes, int portraitScaleMode,
                                int landscapeScaleMode)
        {
            Id = id;
            UseDefaultDisplayModes = useDisplayModes;
            PortraitAdapterType = portraitAdapterType;
            LandscapeAdapterType = landscapeAdapterType;
            UseDefaultScaleModes = useScaleModes;
            PortraitScaleMode = portraitScaleMode;
            LandscapeScaleMode = landscapeScaleMode;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Each flag copies one group on its own, so with both flags false nothing changes; Id is
        /// never copied.
        /// </summary>
        public void Set(SongDisplaySettings displaySettings, bool displayModes, bool scaleModes)
        {
            if (displayModes)
            {
                UseDefaultDisplayModes = displaySettings.UseDefaultDisplayModes;
                PortraitAdapterType = displaySettings.PortraitAdapterType;
                LandscapeAdapterType = displaySettings.LandscapeAdapterType;
            }

            if (scaleModes)
            {
                UseDefaultScaleModes = displaySettings.UseDefaultScaleModes;
                PortraitScaleMode = displaySettings.PortraitScaleMode;
                LandscapeScaleMode = displaySettings.LandscapeScaleMode;
            }
        }
        #endregion

        #region Clone
        public SongDisplaySettings Clone()
        {
            return new SongDisplaySettings(Id, UseDefaultDisplayModes, PortraitAdapterType, LandscapeAdapterType,
                                           UseDefaultScaleModes, PortraitScaleMode, LandscapeScaleMode);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Id is -1 after the parameterless constructor; both use-default flags start as true, the
        /// scale modes start at 1 and the adapter types at 0.
        /// </summary>
        public int Id { get; set; } = -1;
        public bool UseDefaultDisplayModes { get; set; } = true;
        public bool UseDefaultScaleModes { get; set; } = true;
        public int PortraitAdapterType { get; set; }
        public int LandscapeAdapterType { get; set; }
        public int PortraitScaleMode { get; set; } = 1;
        public int LandscapeScaleMode { get; set; } = 1;
        #endregion
    }
}

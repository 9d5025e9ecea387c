/*
 * Shows the song editor's rotation, crop, auto crop, title guessing and audio field options,
 * loading them from the parent dialog and LibraryConfig; OK writes them back, saves them to two
 * preference documents and notifies the parent.
 */
using System.Windows;
using Utility;
using SelbeVel;

namespace MobileSheetsCompanion;

/// <summary>
/// Interaction logic for SongEditorSettings.xaml
/// </summary>
public partial class SongEditorSettings : Window
{
    private SongEditorDialog _parent;

    public SongEditorSettings(SongEditorDialog dialog)
	{
		this.InitializeComponent();
        _parent = dialog;
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        _parent.ApplyRotation = cbRotation.SelectedIndex;
        _parent.ApplyCrop = cbCrop.SelectedIndex;
        // An indeterminate checkbox counts as true for auto crop and aggressive cropping, but as
        // false for audio fields.
        _parent.AutoCrop = cbAutoCrop.IsChecked ?? true;
        // Index 0 means guess the title; no selection (-1) also counts as guessing.
        _parent.GuessTitleFromFileName = cbTitle.SelectedIndex <= 0;
        LibraryConfig.UseAudioForFields = cbPopulateFieldsAudio.IsChecked ?? false;

        //Also update the preferences sections for next time
        var prefs = new PreferenceDocument("song_editor_settings");

        // Values already applied in memory stay applied even if the document cannot be opened;
        // only saving is skipped.
        if (prefs.Open(true))
        {
            prefs.PutValue("apply_rotation", _parent.ApplyRotation);
            prefs.PutValue("apply_crop", _parent.ApplyCrop);
            prefs.PutValue("auto_crop", _parent.AutoCrop);
            prefs.PutValue("guess_title_from_name", _parent.GuessTitleFromFileName);
            prefs.Commit();
        }

        // Assigned before the default document is written, so the saved value is the new one.
        LibraryConfig.UseAggressiveCropping = cbAggressiveCrop.IsChecked ?? true;

        prefs = new PreferenceDocument("default");

        if (prefs.Open(true))
        {
            prefs.PutValue("aggressively_crop", LibraryConfig.UseAggressiveCropping);
            prefs.PutValue("use_audio_for_fields", LibraryConfig.UseAudioForFields);
            prefs.Commit();
        }

        _parent.OnSettingsChanged();

        DialogResult = true;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        cbRotation.SelectedIndex = _parent.ApplyRotation;
        cbCrop.SelectedIndex = _parent.ApplyCrop;
        cbAutoCrop.IsChecked = _parent.AutoCrop;
        cbAggressiveCrop.IsChecked = LibraryConfig.UseAggressiveCropping;
        cbTitle.SelectedIndex = _parent.GuessTitleFromFileName ? 0 : 1;
        cbPopulateFieldsAudio.IsChecked = LibraryConfig.UseAudioForFields;


    }
}

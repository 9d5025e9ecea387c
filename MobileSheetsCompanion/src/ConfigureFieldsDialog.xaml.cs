/*
 * Lets the user choose which song fields are shown. The constructor copies each static FieldConfig
 * flag into its matching checkbox, and the OK handler copies every checkbox state back, saves them
 * with FieldConfig.SaveFields and closes with a true result. Only btnOK_Click writes to
 * FieldConfig, so closing the window any other way leaves the settings unchanged. The custom group
 * checkbox is labelled with the library's configured custom group name.
 */
using SelbeVel;
using System.Windows;

namespace MobileSheetsCompanion;

public partial class ConfigureFieldsDialog : Window
{
    public ConfigureFieldsDialog()
    {
        InitializeComponent();

        // The label comes from LibraryConfig, so it shows whatever name the user gave the custom
        // group.
        this.cbCustomGroup.Content = LibraryConfig.CustomGroupName;

        // Each checkbox mirrors one flag, so adding a field needs a line here and a matching line
        // in btnOK_Click.
        this.cbCustomSortTitle.IsChecked = FieldConfig.ShowCustomSortTitle;
        this.cbSongId.IsChecked = FieldConfig.ShowSongId;
        this.cbRating.IsChecked = FieldConfig.ShowRating;
        this.cbSetlists.IsChecked = FieldConfig.ShowSetlists;
        this.cbCollections.IsChecked = FieldConfig.ShowCollections;
        this.cbKeys.IsChecked = FieldConfig.ShowKeys;
        this.cbArtists.IsChecked = FieldConfig.ShowArtists;
        this.cbComposers.IsChecked = FieldConfig.ShowComposers;
        this.cbGenres.IsChecked = FieldConfig.ShowGenres;
        this.cbAlbums.IsChecked = FieldConfig.ShowAlbums;
        this.cbYears.IsChecked = FieldConfig.ShowYears;
        this.cbSources.IsChecked = FieldConfig.ShowSources;
        this.cbCustomGroup.IsChecked = FieldConfig.ShowCustomGroup;
        this.cbSignatures.IsChecked = FieldConfig.ShowSignatures;
        this.cbKeywords.IsChecked = FieldConfig.ShowKeywords;
        this.cbCustom.IsChecked = FieldConfig.ShowCustom;
        this.cbCustom2.IsChecked = FieldConfig.ShowCustom2;
        this.cbDifficulty.IsChecked = FieldConfig.ShowDifficulty;
        this.cbTempos.IsChecked = FieldConfig.ShowTempos;
        this.cbDuration.IsChecked = FieldConfig.ShowDuration;
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        // GetValueOrDefault(false) treats an indeterminate (null) checkbox as hidden.
        FieldConfig.ShowCustomSortTitle = this.cbCustomSortTitle.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowSongId = this.cbSongId.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowRating = this.cbRating.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowSetlists = this.cbSetlists.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowCollections = this.cbCollections.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowKeys = this.cbKeys.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowArtists = this.cbArtists.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowComposers = this.cbComposers.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowGenres = this.cbGenres.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowAlbums = this.cbAlbums.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowYears = this.cbYears.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowSources = this.cbSources.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowCustomGroup = this.cbCustomGroup.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowSignatures = this.cbSignatures.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowKeywords = this.cbKeywords.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowCustom = this.cbCustom.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowCustom2 = this.cbCustom2.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowDifficulty = this.cbDifficulty.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowTempos = this.cbTempos.IsChecked.GetValueOrDefault(false);
        FieldConfig.ShowDuration = this.cbDuration.IsChecked.GetValueOrDefault(false);

        // Saving happens only after every flag is assigned, so the stored set is complete.
        FieldConfig.SaveFields();

        // Setting DialogResult closes the window and makes ShowDialog return true.
        this.DialogResult = true;
    }
}

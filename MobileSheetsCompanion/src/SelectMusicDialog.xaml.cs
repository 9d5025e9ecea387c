/*
 * Lets the user build a song's audio track list from two sources: the tablet music library shown
 * in trackList, and PC files added by browsing, drag and drop or the constructor's initialFiles.
 * Two collections are kept index-aligned: _audioTracks holds the rows shown in lvTracks, and
 * _files holds the matching AudioFile objects. Each add appends to both, and removal deletes from
 * both at the same index. ParseFile reads tags with TagLib into the detail text boxes, and AddFile
 * then takes the new track's title and artist from those boxes. OK writes _files into the song and
 * sets StorageLocation; on Android tablets the storage combo's choice is also persisted to
 * preferences.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Threading;

using Microsoft.Win32;

using SelbeVel;

namespace MobileSheetsCompanion
{
   /// <summary>
   /// Interaction logic for SelectMusicDialog.xaml
   /// </summary>
   public partial class SelectMusicDialog : Window
   {
      private MainWindow _main;
      private Song _song;

      /// <summary>
      /// Header and direction of the last sort, used to toggle direction on repeat clicks and to
      /// clear the old header's arrow.
      /// </summary>
      private GridViewColumnHeader _lastHeaderClicked = null;
      private ListSortDirection _lastDirection = ListSortDirection.Descending;

      /// <summary>
      /// List currently bound to trackList; when the filter is empty it is the same list object as
      /// the main window's MusicEntries.
      /// </summary>
      private List<MusicLibraryEntry> _filteredList = new List<MusicLibraryEntry>();

      public int StorageLocation { get; set; }
      /// <summary>
      /// Element i is the AudioFile for row i of _audioTracks; lvTracks_MouseDoubleClick removes by
      /// index and depends on this match.
      /// </summary>
      public List<AudioFile> _files = new List<AudioFile>();
      ObservableCollection<AudioTrack> _audioTracks = new ObservableCollection<AudioTrack>();
      /// <summary>
      /// Compared case-insensitively against extensions in the drag handlers; it covers the same
      /// types as the browse dialog's filter.
      /// </summary>
      private string[] allowedTypes = {"3gp", "mp4", "m4a", "aac", "flac", "mp3", "mid", "xmf", "mxmf", "rtttl", "rtx", "ota", "imy", "ogg", "wav", "wma"};

      /// <summary>
      /// Row model for lvTracks; Local is true and Source is "PC" for files on this computer,
      /// otherwise Local is false and Source is "Tablet".
      /// </summary>
      public class AudioTrack
      {
         public string Title { get; set; }
         public string File { get; set; }
         public bool Local { get; set; }
         public string Source { get; set; }
      }

      public SelectMusicDialog()
      {
         InitializeComponent();
      }

      /// <summary>
      /// The song's list is copied into _files, so song.AudioFiles itself is not replaced until OK
      /// is pressed.
      /// </summary>
      public SelectMusicDialog(MainWindow main, Song song, string[] initialFiles)
      {
         InitializeComponent();

         _main = main;
         _song = song;
         _files.AddRange(song.AudioFiles);

         if (_files.Count > 0)
         {
            for (int i = 0; i < _files.Count; i++)
            {
               AudioFile audioFile = _files[i];
               string file = audioFile.Path;

               // Only PC files are parsed locally; because each one overwrites the detail boxes,
               // the details of the last PC file stay on screen.
               if (!audioFile.IsFromTablet)
               {
                  filePathText.Text = audioFile.Path;
                  tbTrackTitle.Text = audioFile.Title;
                  ParseFile(file, CommonUtils.GetExtension(file));
               }

               AudioTrack track = new AudioTrack();
               track.File = file;
               track.Title = audioFile.Title;
               track.Local = !audioFile.IsFromTablet;
               track.Source = audioFile.IsFromTablet ? "Tablet" : "PC";
               _audioTracks.Add(track);
            }
         }

         lvTracks.ItemsSource = _audioTracks;

         Utility.PreferenceDocument prefs = new Utility.PreferenceDocument("song_editor_settings");
         prefs.Open(false);
         
         if (TabletConfig.IsAndroidTablet)
         {
            int loc = prefs.GetInt("audio_storage_location", 0);
            // Index 0 stays the default, and a saved value outside the combo's range is ignored.
            if (loc > 0 && loc < cbStorage.Items.Count)
            {
               cbStorage.SelectedIndex = loc;
            }

            // The handler is attached after the saved index is restored, so restoring the value
            // does not write it back to preferences.
            cbStorage.SelectionChanged += CbStorage_SelectionChanged;
         }
         else
         {
            cbStorage.Visibility = Visibility.Collapsed;
            storageLocationLabel.Visibility = Visibility.Collapsed;
            // Moves the group box up by the hidden label's height so no empty gap is left where
            // the storage row was.
            groupBox1.Margin = new Thickness(groupBox1.Margin.Left, groupBox1.Margin.Top - storageLocationLabel.Height, groupBox1.Margin.Right, groupBox1.Margin.Bottom);
         }

         if (initialFiles != null)
         {
            // Switches to the second tab; each file goes through AddFile, so the details of the
            // last added file are the ones shown.
            tabControl1.SelectedIndex = 1;
            foreach (string s in initialFiles)
            {
               AddFile(s, CommonUtils.GetExtension(s));
            }
         }
      }

      /// <summary>
      /// Saves the new index right away, but only when the preference document opens for writing.
      /// </summary>
      private void CbStorage_SelectionChanged(object sender, SelectionChangedEventArgs e )
      {
         Utility.PreferenceDocument prefs = new Utility.PreferenceDocument("song_editor_settings");
         if (prefs.Open(true))
         {
            prefs.PutValue("audio_storage_location", cbStorage.SelectedIndex);
            prefs.Commit();
         }
      }

      /// <summary>
      /// If the library is not loaded yet, the main window starts loading it and a background
      /// thread waits for the result; otherwise the list is bound immediately.
      /// </summary>
      private void Window_Loaded(object sender, RoutedEventArgs e)
      {
         if (_main.MusicEntries == null)
         {
            _main.InitializeMusicLibrary();
            Thread loadLibraryThread = new Thread(CheckForLibrary);
            loadLibraryThread.Start();
         }
         else
         {
            InitializeList();
         }
      }

      void InitializeList()
      {
         trackList.ItemsSource  = _main.MusicEntries;
         Title = "Select the Audio Tracks for the Song";
      }

      /// <summary>
      /// Runs on a worker thread and polls every 250 ms with no time limit until MusicEntries is
      /// set. It then marshals InitializeList to the UI thread, because trackList may only be
      /// touched from its dispatcher thread.
      /// </summary>
      private void CheckForLibrary()
      {
         while (_main.MusicEntries == null)
         {
            System.Threading.Thread.Sleep(250);
         }
         trackList.Dispatcher.BeginInvoke(new Action(InitializeList));
      }

      /// <summary>
      /// On non-Android tablets the storage location is fixed at 1 because the combo is hidden
      /// there.
      /// </summary>
      private void btnOK_Click(object sender, RoutedEventArgs e)
      {
         if (TabletConfig.IsAndroidTablet)
         {
            StorageLocation = cbStorage.SelectedIndex;
         }
         else
         {
            StorageLocation = 1;
         }
         // The song receives the dialog's own list instance, so later changes to _files would also
         // show up in the song.
         _song.AudioFiles = _files;

         try
         {
           // WPF throws when DialogResult is set on a window that was not opened with ShowDialog;
           // in that case the window is just closed.
           DialogResult = true;
         }
         catch (Exception)
         {
            try 
            {
               Close();
            }
            catch (Exception)
            {
            }
         }
      }

      /// <summary>
      /// sortBy is a property path on the bound items. Clearing the existing descriptions first
      /// leaves a single sort key.
      /// </summary>
      private void Sort(string sortBy, ListSortDirection direction)
      {
         ICollectionView dataView = CollectionViewSource.GetDefaultView(trackList.ItemsSource);
         if (dataView == null)
         {
            return;
         }

         dataView.SortDescriptions.Clear();
         SortDescription sd = new SortDescription(sortBy, direction);
         dataView.SortDescriptions.Add(sd);
         dataView.Refresh();
      }

      /// <summary>
      /// A click on a new header sorts ascending, and a repeat click on the same header flips the
      /// direction. Example: Title gives ascending, Title again gives descending, then Artist gives
      /// ascending and Title's arrow is removed.
      /// </summary>
      private void trackList_Click(object sender, RoutedEventArgs e)
      {
         GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;


         // The padding header is the filler area to the right of the last column and has no column
         // to sort by.
         if (headerClicked != null && headerClicked.Role != GridViewColumnHeaderRole.Padding)
         {
            ListSortDirection direction;
            if (headerClicked != _lastHeaderClicked)
            {
               direction = ListSortDirection.Ascending;
            }
            else
            {
               if (_lastDirection == ListSortDirection.Ascending)
               {
                  direction = ListSortDirection.Descending;
               }
               else
               {
                  direction = ListSortDirection.Ascending;
               }
            }

            // The header text doubles as the property name, so column headers must match property
            // names of the bound entries.
            string header = headerClicked.Column.Header as string;
            Sort(header, direction);

            if (direction == ListSortDirection.Ascending)
            {
               headerClicked.Column.HeaderTemplate =
                 Resources["HeaderTemplateArrowUp"] as DataTemplate;
            }
            else
            {
               headerClicked.Column.HeaderTemplate =
                 Resources["HeaderTemplateArrowDown"] as DataTemplate;
            }

            // Remove arrow from previously sorted header
            if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
            {
               _lastHeaderClicked.Column.HeaderTemplate = null;
            }


            _lastHeaderClicked = headerClicked;
            _lastDirection = direction;
         }
      }

      /// <summary>
      /// An empty filter rebinds the full library. Otherwise an entry is kept when its title, album
      /// or artist contains the text, ignoring case; null fields are skipped. Example: "love" keeps
      /// a title of "Lovely Day". If the library is still null, an empty list is shown.
      /// </summary>
      private void tbFilter_TextChanged(object sender, TextChangedEventArgs e)
      {
         if (tbFilter.Text.Length == 0)
         {
            _filteredList = _main.MusicEntries;
         }
         else
         {
            _filteredList = new List<MusicLibraryEntry>();
            if (_main != null && _main.MusicEntries != null)
            {
               foreach (MusicLibraryEntry entry in _main.MusicEntries)
               {
                  try
                  {
                     if ((entry.Title != null && entry.Title.IndexOf(tbFilter.Text, StringComparison.OrdinalIgnoreCase) >= 0) ||
                       entry.Album != null && entry.Album.IndexOf(tbFilter.Text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                       entry.Artist != null && entry.Artist.IndexOf(tbFilter.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                     {
                        _filteredList.Add(entry);
                     }
                  }
                  catch (Exception)
                  {
                  }
               }
            }
         }

         trackList.ItemsSource = _filteredList;
      }

      /// <summary>
      /// Walks up the visual tree from the clicked element to its ListViewItem; a double-click on a
      /// header or on blank space finds none and does nothing.
      /// </summary>
      private void trackList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
      {
         DependencyObject visParent = VisualTreeHelper.HitTest(trackList, e.GetPosition(trackList)).VisualHit;

         while (visParent != null)
         {
            if (visParent is ListViewItem)
            {
               break;
            }
            visParent = VisualTreeHelper.GetParent(visParent);
         }

         //make sure a ListViewItem was actually clicked
         if (visParent != null)
         {
            MusicLibraryEntry audioFile = (MusicLibraryEntry)((ListViewItem)visParent).Content;
            if (audioFile != null)
            {
               AudioTrack track = new AudioTrack();
               track.File = audioFile.FilePath;
               track.Title = audioFile.Title;
               track.Local = false;
               track.Source = "Tablet";
               _audioTracks.Add(track);


               // Built like AddFile's entry except for the artist, which comes from the library
               // entry, and the last argument, which is 0 here where AddFile passes the file hash.
               AudioFile af = new AudioFile(-1, track.Title, track.File, 1, 0, 0, 0, 0, 0, 0.75f, audioFile.Artist, 0, 1.0f, 0);
               af.IsFromTablet = true;
               _files.Add(af);   

               lvTracks.ItemsSource = _audioTracks;
            }
         }
      }

      /// <summary>
      /// Multiple files can be chosen, and each one is added through AddFile.
      /// </summary>
      private void addButton_Click(object sender, RoutedEventArgs e)
      {
         OpenFileDialog dlg = new OpenFileDialog();
         dlg.CheckFileExists = true;
         dlg.Multiselect = true;
         dlg.Filter = "Audio Files|*.3gp;*.mp4;*.m4a;*.aac;*.flac;*.mp3;*.mid;*.xmf;*.mxmf;*.rtttl;*.rtx;*.ota;*.imy;*.ogg;*.wav;*.wma";
        dlg.AddExtension = false;

        bool? isOpened = dlg.ShowDialog();

        if (isOpened == true)
        {
            foreach (string file in dlg.FileNames)
            {
               AddFile(file, file.Substring(file.Length - 3, 3).ToLower());
            }
        }
      }

      /// <summary>
      /// ParseFile runs first because the track's title and artist are read back from the text
      /// boxes it fills, whether from tags or from the file-name fallback. Any exception skips the
      /// file silently.
      /// </summary>
      private void AddFile( string fileName, string ext )
      {
         try
         {
            AudioTrack track = new AudioTrack();
            track.File = fileName;

            ParseFile(fileName, ext);

            track.Title = tbTrackTitle.Text;
            track.Local = true;
            track.Source = "PC";

            // Hashing runs before either list is changed, so if it throws neither list gets an
            // entry and their index match holds.
            int hash = FileUtils.Hash(fileName);
            AudioFile af = new AudioFile(-1, track.Title, track.File, 1, 0, 0, 0, 0, 0, 0.75f, tbArtist.Text, 0, 1.0f, hash);
            af.IsFromTablet = false;
            af.LocalPath = track.File;
            _audioTracks.Add(track);
            _files.Add(af);

            lvTracks.ItemsSource = _audioTracks;
         }
         catch (Exception)
         {
         }
      }

      /// <summary>
      /// Fills the detail boxes for one file. ext is used only as the file type text when TagLib
      /// cannot read the file.
      /// </summary>
      private void ParseFile( string fileName, string ext )
      {
         try
         {
            TagLib.File f = TagLib.File.Create(fileName);

            // The path box is updated only after TagLib opens the file; on failure it keeps its
            // previous text.
            filePathText.Text = fileName;

            if (f != null)
            {
               // The album artist is preferred over the track artist. Example: with no album
               // artist, artist "Queen" and title "Bohemian Rhapsody" give "Queen - Bohemian
               // Rhapsody".
               if (f.Tag.FirstAlbumArtist != null)
               {
                  tbTrackTitle.Text = f.Tag.FirstAlbumArtist + " - " + f.Tag.Title;
                  tbArtist.Text = f.Tag.FirstAlbumArtist;
               }
               else
               {
                  tbTrackTitle.Text = f.Tag.FirstArtist + " - " + f.Tag.Title;
                  tbArtist.Text = f.Tag.FirstArtist;
               }
               tbFileType.Text = f.MimeType;
               // Strips TagLib's prefix from the MIME type, e.g. "taglib/mp3" becomes "mp3".
               tbFileType.Text = tbFileType.Text.Replace("taglib/", "");
               tbBitRate.Text = f.Properties.AudioBitrate.ToString();
               tbTitle.Text = f.Tag.Title;
               tbAlbum.Text = f.Tag.Album;
               // Shown as hours, minutes and seconds; a 3 minute 5 second track gives "00:03:05".
               tbDuration.Text = f.Properties.Duration.ToString(@"hh\:mm\:ss");
            }
            else
            {
               tbTrackTitle.Text = CommonUtils.GetFileNameWithoutExtension(fileName);
               tbFileType.Text = "Unable to read metadata";
               tbBitRate.Text = "";
               tbTitle.Text = "";
               tbArtist.Text = "";
               tbAlbum.Text = "";
               tbDuration.Text = "";
            }
         }
         catch (Exception)
         {
            // When the file cannot be read, the title falls back to the file name without its
            // extension and the other fields are cleared.
            tbTrackTitle.Text = CommonUtils.GetFileNameWithoutExtension(fileName);
            tbArtist.Text = "";
            tbFileType.Text = ext;
            tbBitRate.Text = "";
            tbTitle.Text = "";
            tbAlbum.Text = "";
            tbDuration.Text = "";
         }
      }

      /// <summary>
      /// Shows the newly selected track's details by parsing it again. When the selection is
      /// cleared, AddedItems is empty and the index throws; that exception is swallowed.
      /// </summary>
      private void lvTracks_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         try
         {
            AudioTrack audioTrack = (AudioTrack)e.AddedItems[0];
            ParseFile(audioTrack.File, CommonUtils.GetExtension(audioTrack.File));
         }
         catch( Exception )
         {
         }
      }

      /// <summary>
      /// Removes the double-clicked track from both collections.
      /// </summary>
      private void lvTracks_MouseDoubleClick(object sender, MouseButtonEventArgs e)
      {
         HitTestResult hitTest = VisualTreeHelper.HitTest(lvTracks, e.GetPosition(lvTracks));

         if (object.ReferenceEquals(hitTest, null))
            return;

         DependencyObject visParent = hitTest.VisualHit;

         while (visParent != null)
         {
            if (visParent is ListViewItem)
            {
               break;
            }
            visParent = VisualTreeHelper.GetParent(visParent);
         }

         //make sure a ListViewItem was actually clicked
         if (visParent != null)
         {
            AudioTrack audioTrack = ((ListViewItem)visParent).Content as AudioTrack;
            if (audioTrack != null)
            {
               // The index must be found before the row is removed, so that _files loses the entry
               // at the same position and stays aligned with _audioTracks.
               _files.RemoveAt(_audioTracks.IndexOf(audioTrack));

               _audioTracks.Remove(audioTrack);
               lvTracks.ItemsSource = _audioTracks;
            }
         }
      }

      /// <summary>
      /// Allows a copy only if every dropped file has an allowed extension; a single other file
      /// rejects the whole drop. Marking the event handled keeps default drag processing from
      /// overriding Effects.
      /// </summary>
      private void Window_DragEnter(object sender, DragEventArgs e)
      {
         try
         {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
               string[] fileList = (string[])e.Data.GetData(DataFormats.FileDrop);
               foreach (string fileName in fileList)
               {
                  string ext = CommonUtils.GetExtension(fileName);
                  bool allowed = false;

                  foreach (string type in allowedTypes)
                  {
                     if (type.Equals(ext, StringComparison.OrdinalIgnoreCase))
                     {
                        allowed = true;
                        break;
                     }
                  }

                  if (!allowed)
                  {
                     e.Effects = DragDropEffects.None;
                     return;
                  }

               }

               e.Effects = DragDropEffects.Copy;
            }
            else
            {
               e.Effects = DragDropEffects.None;
            }
         }
         catch( Exception )
         {
         }

         e.Handled = true;
      }

      private void Window_DragLeave(object sender, DragEventArgs e)
      {
      }

      private void Window_DragOver(object sender, DragEventArgs e)
      {
      }

      /// <summary>
      /// Unlike DragEnter, files with other extensions are skipped one by one instead of rejecting
      /// the drop. allowedTypes has no duplicates, so each file is added at most once. AddFile
      /// swallows its own errors, so the message appears only when reading the drop data fails.
      /// </summary>
      private void Window_Drop(object sender, DragEventArgs e)
      {
         try
         {
            string[] fileList = (string[])e.Data.GetData(DataFormats.FileDrop);
            foreach (string fileName in fileList)
            {
               string ext = CommonUtils.GetExtension(fileName);

               foreach (string type in allowedTypes)
               {
                  if (type.Equals(ext, StringComparison.OrdinalIgnoreCase))
                  {
                     AddFile(fileName, ext);
                  }
               }
            }            
         }
         catch( Exception )
         {
            MessageBox.Show(this, "Drag drop operation failed");
         }

         e.Handled = true;
      }
   }
}

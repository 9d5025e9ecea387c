/*
 * Replaces one file of a song with another file, picked by the user or passed in, and updates the
 * tablet. The interactive path chooses which file to swap, then lets the user pick the replacement
 * and confirm it, converting some formats. It then builds the tablet path and, when files share
 * one folder, checks the tablet for a name conflict. The swap itself asks for a page count, swaps
 * the file in the library, may delete the old tablet file and sends the updated song. Choices made
 * along the way sit in fields that later steps and later calls read.
 */
using SelbeVel;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows;

namespace MobileSheetsCompanion;

public class SwapFileManager
{
    private Window _owner;
    private ConnectionHandler _connectionHandler;
    private LibraryDataManager _ldm;

    public SwapFileManager(Window owner, ConnectionHandler handler, LibraryDataManager ldm)
    {
        _owner = owner;
        _connectionHandler = handler;
        _ldm = ldm;
    }

    /// <summary>
    /// Asks the user what they want to do and then swaps the specified file in the song
    /// </summary>
    /// <param name="song"></param>
    public void StartSwap(Song song)
    {
        // Returns false when the song has no files or the selection dialog is cancelled.
        if (!GetSwapFileIndex(song))
            return;

        // Makes OnFileSelected show the swap dialog. The flag is not cleared in this class, so
        // later swaps by this instance also prompt.
        _needPrompt = true;
        StartSwap(song, _swapFileIndex, null, _swapAutoCrop);
    }

    /// <summary>
    /// Swaps a file in the song
    /// </summary>
    /// <param name="song"></param>
    /// <param name="swapFileIndex"></param>
    /// <param name="newFile"></param>
    public void StartSwap(Song song, int swapFileIndex, string newFile, bool autoCrop)
    {
        // Song table values are loaded before the file list is read.
        if (!song.TableValuesInitialized)
            _ldm.InitializeSong(song, false);

        _swapAutoCrop = autoCrop;
        // swapFileIndex must be a valid index into song.Files.
        var file = song.Files[swapFileIndex];
        _swapFileIndex = swapFileIndex;

        //Ask for the swap type
        if (newFile == null)
            newFile = GetSwapFile(song, file);
        else
            newFile = OnFileSelected(song, file, newFile);

        if (newFile == null) //Cancelled
            return;

        CheckSwapFileOutputPath(song, file, newFile);
    }


    /// <summary>
    /// Defaults to the first file and shows the selection dialog only when there are several files;
    /// only an explicit false result cancels.
    /// </summary>
    private bool GetSwapFileIndex(Song song)
    {
        //No selection needed if only one file
        if (song.Files.Count == 0)
        {
            MessageBox.Show("Song does not contain any files.", "Swap Error");
            return false;
        }

        _swapFileIndex = 0;

        if (song.Files.Count > 1)
        {
            var dlg = new SwapSelectFileDialog(song, (int sel) =>
            {
                _swapFileIndex = sel;
            });

            dlg.Owner = _owner;

            bool? res = dlg.ShowDialog();
            if (res == false)
            {
                //Cancelled
                return false;
            }
        }

        return true;
    }

    private string GetSwapFile(Song song, SongFile file)
    {
        var dlg = new OpenFileDialog();
        dlg.Filter = "Image, PDF or Text Files|*.png;*.jpg;*.bmp;*.gif;*.pdf;*.txt;*.cho;*.chordpro;*.crd;*.chopro;*.pro;*.fh;*.bin;*.tif;*.tiff";
        dlg.DereferenceLinks = true;
        dlg.Multiselect = true;
        dlg.RestoreDirectory = true;
        dlg.ValidateNames = true;
        dlg.ReadOnlyChecked = true;

        bool? res = dlg.ShowDialog();
        if (res == true)
        {
            // Only FileName is used, so when several files are chosen the dialog's first selection
            // is swapped in.
            return OnFileSelected(song, file, dlg.FileName);
        }

        return null;
    }

    /// <summary>
    /// Returns the path to use, which may point to a converted copy, or null to cancel.
    /// </summary>
    protected string OnFileSelected(Song song, SongFile file, string path)
    {
        int type = FilePath.DetermineFileType(path);

        //Convert MultiTiff to Tiff
        if (type == 8)
        {
            string converted = FileUtils.ConvertToTiff(path);
            // If conversion fails, the original path and type are kept.
            if (converted != null)
            {
                path = converted;
                type = 0;
            }
        }

        // The type restriction applies only to songs with more than one file.
        if (song.Files.Count > 1)
        {
            //Cannot replace text/chordpro with a image or another text type
            if (type == 2
               || type == 3)
            {
                if (type == 2)
                    MessageBox.Show(SelbeVel.Properties.Resources.CantCombineText, "Invalid Selection");

                else
                    MessageBox.Show(SelbeVel.Properties.Resources.CantCombineChordPro, "Invalid Selection");

                return null;
            }
        }

        //Convert open song
        if (type == 9)
        {
            // The converted file goes through this method again, so it faces the multi-file rule
            // and the prompt like any picked file.
            string newPath = FileUtils.ConvertOpenSong(path);
            if (newPath == null)
            {
                MessageBox.Show("Failed to convert OpenSong file " + path + " to chord pro");
                return null;
            }
            else
            {
                return OnFileSelected(song, file, newPath);
            }
        }

        var newFile = CommonUtils.GetFileName(path);

        if (_needPrompt)
        {
            // Reset before the dialog, so the crop choice comes only from the dialog's callback.
            _swapAutoCrop = false;
            var dlg = new SwapFileDialog(file.Name, newFile, (bool crop, bool deleteExisting) =>
            {
                _swapAutoCrop = crop;
                // Without a prompt, _deleteExisting keeps its earlier value.
                _deleteExisting = deleteExisting;
            });

            dlg.Owner = _owner;

            bool? res = dlg.ShowDialog();
            if (res == null || res == false)
            {
                //Cancelled
                return null;
            }

        }

        return path;
    }

    /// <summary>
    /// Computes the file's path on the tablet, checks for a name conflict and then swaps the file
    /// </summary>
    protected void CheckSwapFileOutputPath(Song song, SongFile file, string newFile)
    {
        var sb = new StringBuilder(StorageConfig.StorageDir.Length + 32); // Arbatrary size to avoid too many resizings

        sb.Append(StorageConfig.StorageDir);
        sb.Append(TabletConfig.PathDelimiter);

        // insertedPath is true when the file goes straight into the storage folder, and only then
        // is a name conflict checked. Example: with storage dir Music, delimiter / and
        // subdirectories on, song Blue and file name b.pdf give Music/Blue/b.pdf, which goes
        // straight to the swap.
        bool insertedPath = true;
        if (StorageConfig.CreateSubdirectories)
        {
            sb.Append(song.Title);
            sb.Append(TabletConfig.PathDelimiter);

            //Not inserted yet
            insertedPath = false;
        }

        //The new file name
        string filename = CommonUtils.GetFileName(newFile);
        sb.Append(filename);

        string androidPath = sb.ToString();

        if (!insertedPath)
        {
            //Send it all now
            ExecuteFileSwap(song, file, newFile, androidPath);
        }
        else
        {
            //Need to check for conflicts with the computed name
            _connectionHandler.CheckIfFileExists(androidPath, (bool exists) =>
            {
                if (exists)
                {
                    // The local hash is compared with the tablet's hash of the same path, and
                    // equal hashes are treated as the same file.
                    int hash = FileUtils.Hash(newFile);
                    _connectionHandler.GetHashForFile(androidPath, HASH_SEED, (int otherHash) =>
                    {
                        if (hash == otherHash)
                        {
                            //Same file, no issue
                            ExecuteFileSwap(song, file, newFile, androidPath);
                        }
                        else
                        {
                            MessageBoxEx messageBox = new MessageBoxEx
                            {
                                Title = string.Format(SelbeVel.Properties.Resources.FileNameConflictTitle, CommonUtils.GetFileName(androidPath)),
                                Message = "A file with the same name already exists in the destination. What would you like to do?"
                            };

                            // Replace swaps at the computed path, Rename swaps to the path chosen
                            // in the rename dialog, and Cancel does nothing.
                            messageBox.SetPositiveButton("Replace", () =>
                            {
                                ExecuteFileSwap(song, file, newFile, androidPath);
                            });

                            messageBox.SetNeutralButton("Rename", () =>
                            {
                                var dlg = new RenameFileDialog(SelbeVel.Properties.Resources.RenameSelectNew, androidPath, _connectionHandler, (string newPath) =>
                                {
                                    ExecuteFileSwap(song, file, newFile, newPath);
                                });

                                dlg.Owner = _owner;
                                dlg.ShowDialog();
                            });

                            messageBox.SetNegativeButton("Cancel", null);

                            messageBox.Owner = _owner;
                            messageBox.ShowDialog();
                            return;
                        }
                    });
                }
                else
                {
                    ExecuteFileSwap(song, file, newFile, androidPath);
                }
            });
        }
    }

    /// <summary>
    /// The page count is requested for the existing file's tablet path, not for the new file.
    /// </summary>
    private void ExecuteFileSwap(Song song, SongFile file, string newFile, string androidPath)
    {
        //Ask for page count
        _connectionHandler.GetPageCountForFile(file.AndroidPath, file.Password, pageCount =>
        {
            if (StorageUtils.SwapFileForSong(song, _ldm, file, pageCount, newFile, androidPath, _swapAutoCrop))
            {
                // The old tablet file is deleted only if deletion was chosen and no song in the
                // library still uses its path.
                if (_deleteExisting && _ldm.GetSongFileCount(file.AndroidPath) == 0) //Unused
                {
                    //Wait a little bit for backend to finish processing
                    Thread.Sleep(250);
                    _connectionHandler.DeleteFiles(new List<string>() { file.AndroidPath });
                }

                //Wait a little bit for backend to finish processing
                Thread.Sleep(250);

                //Send the updated song now
                _connectionHandler.SendSong(song, new List<string>());
            }
            else
            {
                MessageBox.Show("The swap operation has failed.");
            }
        });
    }

    /// <summary>
    /// Seed passed to GetHashForFile for the tablet-side hash.
    /// </summary>
    private const int HASH_SEED = -980477317;

    private int _swapFileIndex = -1;
    private bool _swapAutoCrop = false;
    private bool _needPrompt = false;
    /// <summary>
    /// Deletion is on unless the swap dialog turns it off, and the last choice carries over to
    /// later swaps.
    /// </summary>
    private bool _deleteExisting = true;
}

/*
 * Writes each song's files, and optionally its audio, from an open stream of length-prefixed
 * records into one folder per song. Window_Loaded starts ProcessThread on a separate thread. That
 * thread reads each song's records from its start offset in _offsets and falls back to
 * _fileOffsets for empty records. UI work goes back through the Dispatcher: BeginInvoke for
 * progress, and Invoke for message boxes and closing. Cancel only sets a flag, which the worker
 * checks between reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for ExtractProgress.xaml
    /// </summary>
    public partial class ExtractProgress : System.Windows.Window
    {
        /// <summary>
        /// One progress step per song; pbPercent.Maximum is set to this count.
        /// </summary>
        private List<SelbeVel.Song> _songs;
        private string _outputDir;
        /// <summary>
        /// Set on the UI thread by Cancel and polled by the worker thread, which then closes the
        /// window itself.
        /// </summary>
        private bool _cancelExtract;

        /// <summary>
        /// Stream position of each song's first record. A song missing here throws inside the outer
        /// try and ends the whole extraction.
        /// </summary>
        private Dictionary<SelbeVel.Song, long> _offsets;
        /// <summary>
        /// Optional positions of records keyed by the file's AndroidPath. They are used when a
        /// song's own record has length 0.
        /// </summary>
        private Dictionary<string, long> _fileOffsets;
        private System.IO.FileStream _reader;

        private bool _extractAudio;

        public ExtractProgress()
        {
            this.InitializeComponent();
        }

        public ExtractProgress(System.IO.FileStream reader, List<SelbeVel.Song> songs, Dictionary<SelbeVel.Song, long> offsets, Dictionary<string, long> fileOffsets, string outputDir, bool extractAudio)
        {
            this.InitializeComponent();

            _songs = songs;
            _outputDir = outputDir;
            _reader = reader;
            _offsets = offsets;
            _extractAudio = extractAudio;
            _fileOffsets = fileOffsets;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cancelExtract = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The thread starts only after the window has loaded, so the progress bar exists when
            // the first update is queued.
            this.pbPercent.Maximum = _songs.Count;

            System.Threading.Thread extractThread = new System.Threading.Thread(ProcessThread);
            extractThread.Start();
        }

        private void ProcessThread()
        {
            // Later paths are joined by plain string concatenation, so the folder must end in a
            // backslash.
            if (!_outputDir.EndsWith("\\"))
                _outputDir += "\\";

            try
            {
                long offset = 0;

                int i = 0;

                foreach (SelbeVel.Song s in _songs)
                {
                    offset = _offsets[s];

                    // Every file and audio record of a song lands in this folder. It is created
                    // only when a non-empty record is about to be written.
                    string dir = _outputDir + SelbeVel.FileUtils.PrepareFilename(s.Title);

                    foreach (SelbeVel.SongFile f in s.Files)
                    {
                        string name = SelbeVel.CommonUtils.GetFileName(f.AndroidPath);

                        try
                        {
                            long size = 0;
                            byte[] ob = new byte[8];

                            // Each record is an 8-byte length stored most significant byte first,
                            // then that many bytes of data. Reversing the bytes lets BitConverter
                            // read it on a little-endian machine.
                            _reader.Position = offset;
                            _reader.Read(ob, 0, 8);

                            Array.Reverse(ob);
                            size = BitConverter.ToInt64(ob, 0);

                            // Skips the length field and the data to reach the next record: a
                            // record at 100 with size 500 puts the next one at 608.
                            offset += (int)size + 8;

                            bool useFileOffset = false;

                            // A zero-length record means the data lives elsewhere. The lookup
                            // reads that record's length, which leaves the stream at its data.
                            if (size == 0 && _fileOffsets != null)
                            {
                                long foffset = 0;
                                if (_fileOffsets.TryGetValue(f.AndroidPath, out foffset))
                                {
                                    _reader.Position = foffset;
                                    _reader.Read(ob, 0, 8);

                                    Array.Reverse(ob);
                                    size = BitConverter.ToInt64(ob, 0);

                                    useFileOffset = true;
                                }
                            }

                            if (_cancelExtract)
                            {
                                this.Dispatcher.Invoke(this.MyClose);
                                return;
                            }

                            // Zero-length records are skipped without creating a file.
                            if (size > 0)
                            {
                                if (!System.IO.Directory.Exists(dir))
                                    System.IO.Directory.CreateDirectory(dir);

                                byte[] imgOut = new byte[size];
                                _reader.Read(imgOut, 0, (int)size);

                                if (_cancelExtract)
                                {
                                    this.Dispatcher.Invoke(this.MyClose);
                                    return;
                                }

                                System.IO.FileStream img = new System.IO.FileStream(dir + "\\" + name, System.IO.FileMode.Create);
                                img.Write(imgOut, 0, (int)size);
                                img.Close();

                                if (_cancelExtract)
                                {
                                    this.Dispatcher.Invoke(this.MyClose);
                                    return;
                                }
                            }

                            // After reading from an alternate position, the stream is moved back
                            // to the next record in sequence.
                            if (useFileOffset)
                                _reader.Position = offset;
                        }
                        catch (Exception)
                        {
                            ShowMessageBox("Error creating: " + dir + "\\" + name, "Error creating image file");
                        }
                    }

                    // Audio records follow the song's file records. When they are skipped, the
                    // next song still starts right, because its offset comes from _offsets.
                    if (s.AudioFiles.Count > 0 && _extractAudio)
                    {
                        foreach (SelbeVel.AudioFile f in s.AudioFiles)
                        {
                            string name = SelbeVel.CommonUtils.GetFileName(f.AndroidPath);

                            try
                            {
                                byte[] ob = new byte[8];
                                _reader.Position = offset;
                                _reader.Read(ob, 0, 8);

                                Array.Reverse(ob);
                                long size = BitConverter.ToInt64(ob, 0);

                                // Same record layout as above; the next audio record starts size +
                                // 8 bytes on.
                                offset += size + 8;

                                if (_cancelExtract)
                                {
                                    this.Dispatcher.Invoke(this.MyClose);
                                    return;
                                }

                                if (size > 0)
                                {
                                    if (!System.IO.Directory.Exists(dir))
                                        System.IO.Directory.CreateDirectory(dir);

                                    byte[] audioOut = new byte[size];
                                    _reader.Read(audioOut, 0, (int)size);

                                    if (_cancelExtract)
                                    {
                                        this.Dispatcher.Invoke(this.MyClose);
                                        return;
                                    }

                                    System.IO.FileStream svg = new System.IO.FileStream(dir + "\\" + name, System.IO.FileMode.Create);
                                    svg.Write(audioOut, 0, (int)size);
                                    svg.Close();

                                    if (_cancelExtract)
                                    {
                                        this.Dispatcher.Invoke(this.MyClose);
                                        return;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                ShowMessageBox("Error creating: " + dir + "\\" + name, "Error creating audio file");
                            }
                        }
                    }

                    i++;

                    // Queued without waiting, so the UI thread can update the bar while extraction
                    // goes on.
                    this.Dispatcher.BeginInvoke(new Action(this.IncrementProgress));

                    if (_cancelExtract)
                    {
                        this.Dispatcher.Invoke(this.MyClose);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowMessageBox("The extraction has failed due to the following: " + ex.ToString(), "Failed Extraction");
                this.Dispatcher.Invoke(this.MyClose);
                return;
            }

            ShowMessageBox("Song files successfully extracted to " + _outputDir, "Extraction Successful");
            this.Dispatcher.Invoke(this.MyClose);
        }

        private void ShowMessageBox(string msg, string title)
        {
            // Invoke blocks the worker thread until the user dismisses the box.
            this.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(this, msg, title, MessageBoxButton.OK, MessageBoxImage.Exclamation));
        }

        private void IncrementProgress()
        {
            this.pbPercent.Value++;
            // Whole percent of songs done, rounded down: 3 of 8 songs gives 37%.
            tbPercent.Text = ((int)((this.pbPercent.Value / this.pbPercent.Maximum) * 100)).ToString() + "%";
        }

        /// <summary>
        /// Lets the worker thread close the window through Dispatcher.Invoke.
        /// </summary>
        private void MyClose()
        {
            this.Close();
        }
    }
}

/*
 * A WPF dialog that creates a new MIDI command or edits a copy of an existing one, and returns the
 * result through Command when OK is pressed. When the window loads, it fills the controls from the
 * edited command, removes entries from the type combo box according to the constructor flags and
 * the device type, and selects the starting type. The type can come from the edited command, from
 * saved defaults or from the last list entry. GetSpinnerPos and GetMidiCmd convert between command
 * type constants and combo box positions, making up for the entries that were removed. Changing
 * the selection shows the grid row for that type, and OnTypeChanged is then queued to move focus
 * to the right input.
 */
using Gat.Controls;
using SelbeVel;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Utility;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for MidiCommandDialog.xaml
    /// </summary>
    public partial class MidiCommandDialog : Window
    {
        /// <summary>
        /// Set only by btnOK_Click, just before DialogResult closes the dialog, so it is null if
        /// the dialog was cancelled.
        /// </summary>
        public MidiCommand Command { get; private set; }
        
        /// <summary>
        /// The command being edited, or null for a new command; several methods treat a non-null
        /// value as edit mode.
        /// </summary>
        MidiCommand _originalCmd;
        /// <summary>
        /// Working copy that tracks the selected type and the label, and holds the batch commands
        /// collected by btnEdit_Click; btnOK_Click reads only its Commands list.
        /// </summary>
        MidiCommand _cmd;
        /// <summary>
        /// Type chosen by the previous selection change, used to collapse that type's grid row; it
        /// starts at 0.
        /// </summary>
        int _lastIndex;
        /// <summary>
        /// Checked against typed sysex text: accepts only uppercase hex digits, commas and spaces,
        /// so lowercase hex is rejected as it is typed.
        /// </summary>
        Regex _regex;
        /// <summary>
        /// Matches any character that is not a digit or a dot; typed pause text that matches is
        /// rejected.
        /// </summary>
        Regex _numberRegex;
        
        bool _hasParent;
        /// <summary>
        /// Placeholder shown in gray in the sysex box; elsewhere a black foreground marks real user
        /// text.
        /// </summary>
        String _exampleString = "e.g. F0 43 10 7F 01 0A 00 01 01 F7";
        /// <summary>
        /// Cleared when the Korg entry is removed from the combo box; both position mapping methods
        /// shift types at or above TYPE_KORG by one when this is false.
        /// </summary>
        bool _showKorg = true;
        bool _allowPause = true;
        bool _loadSeqCommands = true;
        /// <summary>
        /// Pixel height of each type's grid row, keyed by row key; the grid row index is the key
        /// plus 3, so key 5 is row 8.
        /// </summary>
        Dictionary<int, int> RowHeightMap = new Dictionary<int, int>
        {
            {0, 105}, {1, 75}, {2, 72}, {3, 53}, {4, 55}, {5, 55}, {6, 55}, {7, 55}, {8, 55}, {9, 55}
        };

        /// <summary>
        /// Constructor for new command
        /// </summary>
        /// <param name="cmd"></param>
        public MidiCommandDialog(bool hasParent, bool allowPause, bool loadSeqCommands)
        {
            InitializeComponent();

            // The default type is Korg only when the configured device is a Korg; the channel
            // comes from the global send channel.
            _cmd = new MidiCommand("", -1, (MidiConfig.MidiDeviceType == MidiConfig.MD_TYPE_KORG) ? MidiCommand.TYPE_KORG : MidiCommand.TYPE_PATCH_SELECT,
                0, MidiConfig.MidiSendChannel, 0, 0, 0, 0, true, false, true, true, true, "", "");
            _regex = new Regex("^[A-F,0-9 ]+$"); //regex that matches allowed text 
            _numberRegex = new Regex("[^0-9.]+");
            _hasParent = hasParent;
            _allowPause = allowPause;
            _loadSeqCommands = loadSeqCommands;

            // Controls are filled in the Loaded handler, not here, so that combo box items and
            // grid rows can be changed after the template is set up.
            Loaded += MidiCommandDialog_Loaded;
        }

        /// <summary>
        /// Constructor for edit command
        /// </summary>
        /// <param name="cmd"></param>
        public MidiCommandDialog(MidiCommand cmd, bool hasParent, bool allowPause, bool loadSeqCommands)
        {
            InitializeComponent();

            _originalCmd = cmd;
            // Edits go into a clone, and btnOK_Click builds a new Command, so the caller's command
            // is never changed directly.
            _cmd = cmd.Clone();
            Loaded += MidiCommandDialog_Loaded;

            _regex = new Regex("^[A-F,0-9 ]+$"); //regex that matches allowed text 
            _numberRegex = new Regex("[^0-9.]+");
            _hasParent = hasParent;
            _allowPause = allowPause;
            _loadSeqCommands = loadSeqCommands;
        }

        private void MidiCommandDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes at once so that setup runs only for the first load.
            Loaded -= MidiCommandDialog_Loaded;

            if (_originalCmd != null)
            {
                this.Title = "Edit Midi Command";
                // Several command fields feed more than one control: MSB is also the CC number,
                // and Value is also the patch, CC value and program change number.
                upDownMSB.Value = _originalCmd.MSB;
                upDownLSB.Value = _originalCmd.LSB;
                upDownPatch.Value = _originalCmd.Value;
                cbSendMsb.IsChecked = _originalCmd.SendMsb;
                cbSendLsb.IsChecked = _originalCmd.SendLsb;
                cbSendValue.IsChecked = _originalCmd.SendValue;
                upDownCcNumber.Value = _originalCmd.MSB;
                upDownCcValue.Value = _originalCmd.Value;
                upDownPcNumber.Value = _originalCmd.Value;
                // CustomField holds the pause in milliseconds and shows as seconds, so 1500
                // becomes "1.5"; the same field also fills the Korg number below.
                tbPause.Text = (_originalCmd.CustomField / 1000.0).ToString();
                if (_originalCmd.Type == MidiCommand.TYPE_SYSEX)
                {
                    if (_originalCmd.SysBytes != null)
                    {
                        string s = "";
                        try
                        {
                            // BitConverter gives "F0-43-10"; replacing the dashes gives "F0 43
                            // 10", the space-separated hex form that btnOK_Click parses back.
                            s = BitConverter.ToString(_originalCmd.SysBytes).Replace("-", " ");
                        }
                        catch (Exception)
                        {
                            //swallow
                        }

                        if (s.Length > 0)
                        {
                            // Black text marks the box as holding real bytes, so OnTypeChanged
                            // will focus and select it.
                            tbSystemEx.Text = s;
                            tbSystemEx.Foreground = Brushes.Black;
                        }
                    }
                }
                upDownKorgNumber.Value = _originalCmd.CustomField;
                cbSendOnLoad.IsChecked = _originalCmd.SendOnLoad;
                cbLoadOnRecv.IsChecked = _originalCmd.LoadOnRecv;
            }

            if (MidiConfig.SupportMultipleMidiChannels)
            {
                // Row 2 holds the channel selector; it is opened to 40 px and the window grows by
                // the same amount so the other rows keep their size.
                midiGrid.RowDefinitions[2].Height = new GridLength(40);
                this.Height += 40;
                cbChannel.SelectedIndex = _originalCmd != null ? _originalCmd.Channel : MidiConfig.MidiSendChannel;
            }

            if (!_loadSeqCommands)
            {
                // Items are removed from the highest index downward (13 to 9, then 8, 7 and 4), so
                // each later RemoveAt still refers to the original position.
                for (int i = 13; i >= 9; i--)
                {
                    cbCmdType.Items.RemoveAt(i);
                }
            }

            if (!_allowPause)
            {
                cbCmdType.Items.RemoveAt(8);
            }

            if (_hasParent)
            {
                // With a parent, position 7 is removed; GetSpinnerPos and GetMidiCmd shift types
                // after TYPE_BATCH by one to match, and the load and receive options and the
                // save-defaults button are hidden.
                cbCmdType.Items.RemoveAt(7);

                cbSendOnLoad.Visibility = Visibility.Collapsed;
                cbLoadOnRecv.Visibility = Visibility.Collapsed;

                Height -= 40;
                
                btnSaveAsDefaults.Visibility = Visibility.Collapsed;
            }

            // The Korg entry stays if the edited command is already a Korg command, or if the
            // device is a Korg, so an existing Korg command can still be shown.
            if (_originalCmd == null || _originalCmd.Type != MidiCommand.TYPE_KORG)
            {
                //if this is a new command or the original command isn't a korg command then hide korg option
                if (MidiConfig.MidiDeviceType != MidiConfig.MD_TYPE_KORG)
                {
                    cbCmdType.Items.RemoveAt(4);
                    _showKorg = false;
                }
            }


            // In edit mode the stored type is mapped to its combo position; a new command uses
            // saved defaults, or the last list entry if none can be opened.
            if (_originalCmd != null)
            {
                cbCmdType.SelectedIndex = GetSpinnerPos(_originalCmd.Type);
                editLabel.Text = _cmd.Label;
            } 
            else if (!LoadSavedSettings())
            {
                //if there are no saved settings then set the default
                cbCmdType.SelectedIndex = cbCmdType.Items.Count - 1;
            }
            
            // Called directly so focus and the batch Edit button match the starting type.
            OnTypeChanged();
            
            
            // Hooked only after the label is filled in, and unhooked again in the Closed handler.
            editLabel.TextChanged += EditLabel_TextChanged;

            Closed += MidiCommandDialog_Closed;
        }

        private void MidiCommandDialog_Closed(object sender, EventArgs e)
        {
            Closed -= MidiCommandDialog_Closed;
            
            editLabel.TextChanged -= EditLabel_TextChanged;
        }

        private void EditLabel_TextChanged(object sender, TextChangedEventArgs e)
        {
            _cmd.Label = editLabel.Text;
        }

        /// <summary>
        /// Maps a type constant to its combo position by subtracting one for each removed entry
        /// before it. With the Korg entry removed and no parent, a type one above TYPE_KORG maps to
        /// TYPE_KORG's position; with a parent as well, a type above TYPE_BATCH loses two.
        /// </summary>
        protected int GetSpinnerPos(int midiCmd)
        {
            if (_showKorg || midiCmd < MidiCommand.TYPE_KORG)
            {
                if (midiCmd > MidiCommand.TYPE_BATCH && _hasParent)
                {
                    return midiCmd - 1;
                }
                return midiCmd;
            }
            else
            {
                if (midiCmd > MidiCommand.TYPE_BATCH && _hasParent)
                {
                    return midiCmd - 2;
                }
                return midiCmd - 1;
            }
        }

        /// <summary>
        /// Reverse of GetSpinnerPos: adds back one for each removed entry at or before the
        /// position, so the selected index becomes the type stored in the command.
        /// </summary>
        public int GetMidiCmd(int spinnerPos)
        {
            if (_showKorg || spinnerPos < MidiCommand.TYPE_KORG)
            {
                if (spinnerPos >= MidiCommand.TYPE_BATCH && _hasParent)
                {
                    return spinnerPos + 1;
                }
                return spinnerPos;
            }
            else
            {
                // Here the batch position is compared after the Korg shift, by mapping TYPE_BATCH
                // through GetSpinnerPos.
                if (spinnerPos >= GetSpinnerPos(MidiCommand.TYPE_BATCH) && _hasParent)
                {
                    return spinnerPos + 2;
                }
                return spinnerPos + 1;
            }
        }

        /// <summary>
        /// Stores the selected type in the working command and focuses the input that type uses;
        /// types 5, 6 and 9 share the program change number box.
        /// </summary>
        protected void OnTypeChanged()
        {
            //find the true midi command now
            int cmd = GetMidiCmd(cbCmdType.SelectedIndex);
            _cmd.Type = cmd;
            if (cmd == MidiCommand.TYPE_PATCH_SELECT)
            {
                FocusManager.SetFocusedElement(this, upDownMSB);
            }
            else if (cmd == MidiCommand.TYPE_CONTROL_CHANGE)
            {
                FocusManager.SetFocusedElement(this, upDownCcNumber);
            }
            else if (cmd == MidiCommand.TYPE_PROG_CHANGE || cmd == 5
                || cmd == 6 || cmd == 9)
            {
                FocusManager.SetFocusedElement(this, upDownPcNumber);

            }
            else if (cmd == MidiCommand.TYPE_SYSEX)
            {
                // A gray box still shows the placeholder, so focus is left alone, and the GotFocus
                // handler does not clear the text because of this call.
                if (tbSystemEx.Foreground == Brushes.Black)
                {
                    FocusManager.SetFocusedElement(this, tbSystemEx);
                    tbSystemEx.SelectAll(); //click into it so you can edit the sysex
                }
            }
            else if (cmd == MidiCommand.TYPE_KORG)
            {
                FocusManager.SetFocusedElement(this, upDownKorgNumber);
            }
            else if (cmd == MidiCommand.TYPE_PAUSE)
            {
                FocusManager.SetFocusedElement(this, tbPause);
            }

            // The Edit button opens the batch editor and is shown only for batch commands.
            btnEdit.Visibility = (cmd == MidiCommand.TYPE_BATCH) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a new command from the controls for the selected type and closes the dialog with
        /// a true result; a sysex parse failure leaves the dialog open.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            int cmd = GetMidiCmd(cbCmdType.SelectedIndex);
            
            // Without multi-channel support the combo box is hidden, so the global send channel is
            // used.
            int channel = MidiConfig.SupportMultipleMidiChannels ? cbChannel.SelectedIndex : MidiConfig.MidiSendChannel;
            if (cmd == MidiCommand.TYPE_PATCH_SELECT)
            {
                Command = new MidiCommand(editLabel.Text, -1, cmd, 
                    0, channel, 
                    upDownMSB.Value ?? 0, upDownLSB.Value ?? 0, upDownPatch.Value ?? 0, 
                    0, cbSendOnLoad.IsChecked.Value, cbLoadOnRecv.IsChecked.Value, 
                    cbSendMsb.IsChecked == true, cbSendLsb.IsChecked == true, 
                    cbSendValue.IsChecked == true, "", "");
            }
            else if (cmd == MidiCommand.TYPE_CONTROL_CHANGE)
            {
                Command = new MidiCommand(editLabel.Text, -1, cmd, 
                    0, channel, 
                    upDownCcNumber.Value ?? 0, 0, upDownCcValue.Value ?? 0, 
                    0, cbSendOnLoad.IsChecked.Value, cbLoadOnRecv.IsChecked.Value, 
                    true, true, true, "", "");
            }
            else if (cmd == MidiCommand.TYPE_PROG_CHANGE || cmd == 5 
                || cmd == 6 || cmd == 9)
            {
                Command = new MidiCommand(editLabel.Text, -1, cmd, 
                    0, channel, 
                    0, 0, upDownPcNumber.Value ?? 0, 
                    0, cbSendOnLoad.IsChecked.Value, cbLoadOnRecv.IsChecked.Value, 
                    true, true, true, "", "");
            }
            else if (cmd == MidiCommand.TYPE_SYSEX)
            {
                //parse sysex string
                try
                {
                    // Splitting on spaces and dropping empty entries allows repeated spaces, so
                    // "F0  43" gives two bytes.
                    string[] bytes = tbSystemEx.Text.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
                    byte[] arr = new byte[bytes.Length];
                    int index = 0;
                    foreach (var bt in bytes)
                    {
                        // Each token must be a hex value from 0 to FF; a token such as "100", or
                        // one holding a comma (which the input filter allows), throws and goes to
                        // the catch.
                        byte val = byte.Parse(bt, System.Globalization.NumberStyles.AllowHexSpecifier);
                        arr[index++] = val;
                    }

                    Command = new MidiCommand(editLabel.Text, -1, 0, channel,
                        arr, cbSendOnLoad.IsChecked.Value, cbLoadOnRecv.IsChecked.Value, "", "");
                    Command.SendOnLoad = cbSendOnLoad.IsChecked.Value;
                    Command.LoadOnRecv = cbLoadOnRecv.IsChecked.Value;
                }
                catch (Exception)
                {
                    // Returning without setting DialogResult keeps the dialog open so the text can
                    // be corrected.
                    MessageBox.Show(this, "Error processing " + tbSystemEx.Text + ". It is not a valid series of bytes.");
                    return;
                }
            }
            else if (cmd == MidiCommand.TYPE_KORG)
            {
                //korg program change
                Command = new MidiCommand(editLabel.Text, -1, cmd, 
                    0, channel, 
                    0, 0, 0, 
                    upDownKorgNumber.Value ?? 0, 
                    cbSendOnLoad.IsChecked.Value, cbLoadOnRecv.IsChecked.Value, 
                    true, true, true, "", "");
            }
            else if (cmd == MidiCommand.TYPE_BATCH)
            {
                //the batch cmds are in our temp cmd var
                MidiCommand tempCmd = new MidiCommand(editLabel.Text, -1, 0, channel, _cmd.Commands, cbSendOnLoad.IsChecked.Value, cbLoadOnRecv.IsChecked.Value, "", "");
                // The batch command takes its sub-commands from _cmd, which is filled in by
                // btnEdit_Click.
                Command = tempCmd;
            }
            else if (cmd == MidiCommand.TYPE_PAUSE)
            {
                double p = 0d;
                // If the text does not parse, the pause stays 0; seconds become whole
                // milliseconds, so "1.5" gives 1500 and "0.0004" gives 0.
                double.TryParse(tbPause.Text, out p);
                Command = new MidiCommand(editLabel.Text, -1, cmd,
                    0, channel,
                    0, 0, 0,
                    ((int)(p * 1000)), cbSendOnLoad.IsChecked.Value, cbLoadOnRecv.IsChecked.Value,
                    true, true, true, "", "");
            }
            else
            {
                Command = new MidiCommand(editLabel.Text, -1, cmd, 
                    0, channel, 
                    0, 0, 0, 
                    0, cbSendOnLoad.IsChecked.Value, cbLoadOnRecv.IsChecked.Value, 
                    true, true, true, "", "");
            }

            // Setting DialogResult to true closes the modal dialog, and ShowDialog returns true.
            DialogResult = true;
        }

        /// <summary>
        /// Shows the grid row for the new type and collapses the row for the previous one, then
        /// queues OnTypeChanged.
        /// </summary>
        private void cbCmdType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cmd = GetMidiCmd(cbCmdType.SelectedIndex);
            // Negative types and choosing the same type as last time change nothing.
            if (cmd < 0 || cmd == _lastIndex)
                return;

            // preCmd keeps the raw type to store at the end, while _lastIndex is changed into the
            // row key of the previous type: 5, 6 and 9 share the program change row, types 10 to
            // 14 and batch have no row (-1), and pause uses row key 5.
            int preCmd = cmd;

            //if it is one of the cmds type where we don't want to permanently display it in the list but in the grid
            //when it's the actual command, then we use _lastIndex
            if (_lastIndex == 5 || _lastIndex == 6 || _lastIndex == 9)
            {
                _lastIndex = MidiCommand.TYPE_PROG_CHANGE;
            }
            else if (_lastIndex == 10 || _lastIndex == 11 || _lastIndex == 12 || _lastIndex == 13 ||
                _lastIndex == 14 || _lastIndex == MidiCommand.TYPE_BATCH)
            {
                _lastIndex = -1;
            }
            else if (_lastIndex == MidiCommand.TYPE_PAUSE)
            {
                _lastIndex = 5;
            }

            //and we check to see if this selection is one of the special ones and if so, replace it with the one it represents
            int rowHeight = 0;
            // The new type is mapped to a row key in the same way; types without a row take the
            // previous row key with height 0, which collapses that row.
            if (cmd == 5 || cmd == 6 || cmd == 9)
            {
                cmd = MidiCommand.TYPE_PROG_CHANGE;
                rowHeight = RowHeightMap[cmd];
            }
            else if (cmd == 10 || cmd == 11 || cmd == 12 || cmd == 13 ||
                cmd == 14 || cmd == MidiCommand.TYPE_BATCH)
            {
                rowHeight = 0;
                cmd = _lastIndex;
            }
            else if(cmd == MidiCommand.TYPE_PAUSE)
            {
                cmd = 5;
                rowHeight = RowHeightMap[cmd];
            }
            else
            {
                rowHeight = RowHeightMap[cmd];
            }

            // Example: going from type 6 to pause, _lastIndex becomes TYPE_PROG_CHANGE and cmd
            // becomes 5, so row 8 is set to 55 px and row TYPE_PROG_CHANGE + 3 is collapsed. If
            // both types share a row and the height is not zero, nothing changes.
            if (cmd != _lastIndex || rowHeight == 0)
            {
                midiGrid.RowDefinitions[cmd + 3].Height = new GridLength(rowHeight);
                if (_lastIndex >= 0)
                {
                    midiGrid.RowDefinitions[(_lastIndex) + 3].Height = new GridLength(0); //previous one
                }
            }
            // The raw type is stored, so the next call applies the same row key mapping to it
            // again.
            _lastIndex = preCmd;

            Action act = () => { 
                OnTypeChanged();
            };
            // Queued on the dispatcher, so focus moves after the combo box has finished handling
            // the selection change.
            cbCmdType.Dispatcher.BeginInvoke(act);
        }

        private void tbSystemEx_TextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled throws away any typed text that is not hex digits, commas
            // or spaces.
            e.Handled = !_regex.IsMatch(e.Text);
        }

        private void tbSystemEx_GotFocus(object sender, RoutedEventArgs e)
        {
            // Clears the placeholder when the box gets focus and turns the text black, so typed
            // text counts as real input.
            if (tbSystemEx.Text.Equals(_exampleString))
            {
                tbSystemEx.Text = "";
                tbSystemEx.Foreground = Brushes.Black;
            }
        }

        private void tbSystemEx_LostFocus(object sender, RoutedEventArgs e)
        {
            // An empty box shows the gray placeholder again, and the focus logic in OnTypeChanged
            // then ignores it.
            if (tbSystemEx.Text.Length == 0)
            {
                tbSystemEx.Text = _exampleString;
                tbSystemEx.Foreground = Brushes.Gray;
            }
        }

        /// <summary>
        /// Saves the current type, channel and checkbox states to the "midi_settings" preferences,
        /// plus only the value fields that the selected type uses.
        /// </summary>
        private void btnSaveAsDefaults_Click(object sender, RoutedEventArgs e)
        {
            PreferenceDocument doc = new PreferenceDocument("midi_settings");
            if (doc.Open(true)) {
                int cmd = GetMidiCmd(cbCmdType.SelectedIndex);
                int channel = MidiConfig.SupportMultipleMidiChannels ? cbChannel.SelectedIndex : MidiConfig.MidiSendChannel;
                
                // The type constant is saved, not the combo position, so LoadSavedSettings can map
                // it again for whichever entries are removed then.
                doc.PutValue<int>("Type", cmd);
                doc.PutValue<int>("Channel", channel);
                doc.PutValue<bool>("LoadOnRecv", cbLoadOnRecv.IsChecked.Value);
                doc.PutValue<bool>("SendOnLoad", cbSendOnLoad.IsChecked.Value);
                doc.PutValue<bool>("SendMsb", cbSendMsb.IsChecked.Value);
                doc.PutValue<bool>("SendLsb", cbSendLsb.IsChecked.Value);
                doc.PutValue<bool>("SendValue", cbSendValue.IsChecked.Value);

                if (cmd == MidiCommand.TYPE_PATCH_SELECT)
                {
                    doc.PutValue<int>("Patch_MSB", upDownMSB.Value ?? 0);
                    doc.PutValue<int>("Patch_LSB", upDownLSB.Value ?? 0);
                    doc.PutValue<int>("Patch_Value", upDownPatch.Value ?? 0);
                }
                else if (cmd == MidiCommand.TYPE_CONTROL_CHANGE)
                {
                    doc.PutValue<int>("CC_Number", upDownCcNumber.Value ?? 0);
                    doc.PutValue<int>("CC_Value", upDownCcValue.Value ?? 0);
                }
                else if (cmd == MidiCommand.TYPE_PROG_CHANGE || cmd == 5 || cmd == 6 || cmd == 9)
                {
                    doc.PutValue<int>("PC_Number", upDownPcNumber.Value ?? 0);
                }
                else if (cmd == MidiCommand.TYPE_SYSEX)
                {
                    // The text is saved as it stands, which can be the gray placeholder.
                    doc.PutValue<string>("SysEx", tbSystemEx.Text);
                }
                else if (cmd == MidiCommand.TYPE_KORG)
                {
                    doc.PutValue<int>("KorgNumber", upDownKorgNumber.Value ?? 0);
                }
                else if (cmd == MidiCommand.TYPE_PAUSE)
                {
                    // Pause is saved as the raw text in seconds, not as milliseconds.
                    doc.PutValue<string>("Pause", tbPause.Text);
                }

                // Values are written to the preferences only by Commit; the success message shows
                // only when the document opens.
                doc.Commit();

                MessageBox.Show("Settings successfully saved");
            }
        }

        /// <summary>
        /// Fills the controls from saved defaults and returns true, or returns false if the
        /// preferences cannot be opened so the caller picks a default type.
        /// </summary>
        private bool LoadSavedSettings()
        {
            PreferenceDocument doc = new PreferenceDocument("midi_settings");
            if (doc.Open(false))
            {
                // The current selection serves as the fallback type if no type was saved.
                int cmd = GetMidiCmd(cbCmdType.SelectedIndex);

                // Changing the selected index here raises cbCmdType_SelectionChanged, which sets
                // up the grid rows for the saved type.
                cbCmdType.SelectedIndex = GetSpinnerPos(doc.GetInt("Type", cmd));
                cbChannel.SelectedIndex = MidiConfig.SupportMultipleMidiChannels ? doc.GetInt("Channel", MidiConfig.MidiSendChannel) : MidiConfig.MidiSendChannel;

                cbLoadOnRecv.IsChecked = doc.GetBoolean("LoadOnRecv", false);
                cbSendOnLoad.IsChecked = doc.GetBoolean("SendOnLoad", true);
                // Every field is restored whatever the saved type, each falling back to the
                // control's current value.
                upDownMSB.Value = doc.GetInt("Patch_MSB", upDownMSB.Value ?? 0);
                upDownLSB.Value = doc.GetInt("Patch_LSB", upDownLSB.Value ?? 0);
                upDownPatch.Value = doc.GetInt("Patch_Value", upDownPatch.Value ?? 0);

                cbSendMsb.IsChecked = doc.GetBoolean("SendMsb", true);
                cbSendLsb.IsChecked = doc.GetBoolean("SendLsb", true);
                cbSendValue.IsChecked = doc.GetBoolean("SendValue", true);

                upDownCcNumber.Value = doc.GetInt("CC_Number", upDownCcNumber.Value ?? 0);
                upDownCcValue.Value = doc.GetInt("CC_Value", upDownCcValue.Value ?? 0);

                upDownPcNumber.Value = doc.GetInt("PC_Number", upDownPcNumber.Value ?? 0);

                tbPause.Text = doc.GetString("Pause", "0.0");

                string sysex = doc.GetString("SysEx", "");
                // An empty saved string leaves the placeholder in place, so OnTypeChanged does not
                // focus the box.
                if (sysex.Length > 0)
                {
                    tbSystemEx.Text = sysex;
                    tbSystemEx.Foreground = Brushes.Black;
                }
                upDownKorgNumber.Value = doc.GetInt("KorgNumber", upDownKorgNumber.Value ?? 0);

                return true;
            }
            else
            {
                return false;
            }
        }

        private void tbPause_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (_numberRegex != null)
            {
                // Marking the event handled drops any typed text that holds a character other than
                // a digit or a dot.
                e.Handled = _numberRegex.IsMatch(e.Text);
            }
        }

        /// <summary>
        /// Copies the checkbox states into _cmd and opens the batch editor on it; if OK is pressed,
        /// the sub-commands and both flags are copied back, and the checkboxes are updated to
        /// match.
        /// </summary>
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            //update the command
            _cmd.SendOnLoad = cbSendOnLoad.IsChecked.Value;
            _cmd.LoadOnRecv = cbLoadOnRecv.IsChecked.Value;
            
            //show the command editor
            BatchMidiCommandDialog dlg = new BatchMidiCommandDialog(_cmd);
            dlg.Owner = this;
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                // The list is cleared and refilled in place, not replaced, so the same list object
                // remains inside _cmd.
                _cmd.Commands.Clear();
                _cmd.Commands.AddRange(dlg.Command.Commands);
                _cmd.SendOnLoad = dlg.Command.SendOnLoad;
                _cmd.LoadOnRecv = dlg.Command.LoadOnRecv;
                cbSendOnLoad.IsChecked = _cmd.SendOnLoad;
                cbLoadOnRecv.IsChecked = _cmd.LoadOnRecv;
            }
        }
    }
}

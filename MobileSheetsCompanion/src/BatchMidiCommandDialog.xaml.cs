/*
 * Edits a batch MIDI command through a clone of the command passed in, and the caller reads the
 * result back through Command. The label, the send-on-load and load-on-receive flags and the
 * sub-command list are all changed on that clone. Sub-commands are shown as formatted strings in
 * _midiCmds, which must stay index-aligned with _command.Commands. For that reason every add,
 * edit, remove and move changes both lists at the same position. Selection changes decide which
 * list buttons are enabled, and the handlers attached in the constructor are detached when the
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SelbeVel;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for BatchMidiCommandDialog.xaml
    /// </summary>
    public partial class BatchMidiCommandDialog : Window
    {
        private MidiCommand _originalCmd;
        private MidiCommand _command;
        private List<MidiCommand> _commands = new List<MidiCommand>();
        /// <summary>
        /// Display strings for the list box, one per sub-command and in the same order, so a
        /// ListBox index is also an index into _command.Commands.
        /// </summary>
        private ObservableCollection<string> _midiCmds = new ObservableCollection<string>();
        private MidiFormatter _formatter = null;

        public MidiCommand Command
        {
            get { return _command; }
        }

        // Constructor.
        public BatchMidiCommandDialog(MidiCommand cmd)
        {
            InitializeComponent();

            _originalCmd = cmd;
            // Every later change goes to the object returned by Clone, not to cmd directly.
            _command = cmd.Clone();
            _commands = _command.Commands;
            // Passing false makes the formatter leave out the send/load markers, so each
            // sub-command line shows only its type, value and, when enabled, its channel.
            _formatter = new MidiFormatter(false);

            // Edit label.
            editLabel.Text = _command.Label;
            // Handlers are attached only after the initial IsChecked and Text values are set, so
            // loading the current values does not run them.
            lbMidi.SelectionChanged += new SelectionChangedEventHandler(LbMidi_SelectionChanged);

            // Checkbox for sending on load.
            cbSendOnLoad.IsChecked = _command.SendOnLoad;

            // Checkbox for auto loading on receive.
            cbLoadOnRecv.IsChecked = _command.LoadOnRecv;

            // Hook up events to handle checkbox changes that are stored.
            cbSendOnLoad.Checked += CbSendOnLoad_Checked;
            // Checked and Unchecked share one handler, which reads IsChecked rather than assuming
            // the new state.
            cbSendOnLoad.Unchecked += CbSendOnLoad_Checked;
            cbLoadOnRecv.Checked += CbLoadOnRecv_Checked; ;
            cbLoadOnRecv.Unchecked += CbLoadOnRecv_Checked;
            editLabel.TextChanged += EditLabel_TextChanged;

            // Builds one display string per sub-command in list order, which sets up the index
            // alignment the buttons rely on.
            foreach (MidiCommand subCmd in _commands)
            {
                _midiCmds.Add(_formatter.Format(subCmd));
            }

            // Display list.
            lbMidi.ItemsSource = _midiCmds;

            // Closing the window detaches the handlers hooked up above.
            Closed += BatchMidiCommandDialog_Closed;
        }

        private void EditLabel_TextChanged(object sender, TextChangedEventArgs e)
        {
            _command.Label = editLabel.Text;
        }

        private void BatchMidiCommandDialog_Closed(object sender, EventArgs e)
        {
            Closed -= BatchMidiCommandDialog_Closed;
            cbSendOnLoad.Checked -= CbSendOnLoad_Checked;
            cbSendOnLoad.Unchecked -= CbSendOnLoad_Checked;
            cbLoadOnRecv.Checked -= CbLoadOnRecv_Checked;
            cbLoadOnRecv.Unchecked -= CbLoadOnRecv_Checked;
            editLabel.TextChanged -= EditLabel_TextChanged;
        }

        private void CbLoadOnRecv_Checked(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) IsChecked is stored as false.
            _command.LoadOnRecv = cbLoadOnRecv.IsChecked.GetValueOrDefault();
        }

        private void CbSendOnLoad_Checked(object sender, RoutedEventArgs e)
        {
            _command.SendOnLoad = cbSendOnLoad.IsChecked.GetValueOrDefault();
        }

        private void LbMidi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateMidiButtonStates();
        }

        private void btnAddMidi_Click(object sender, RoutedEventArgs e)
        {
            MidiCommandDialog dlg = new MidiCommandDialog(true, true, true);
            dlg.Owner = this;

            bool? result = dlg.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit true is accepted, so Cancel or
            // closing the window leaves both lists unchanged.
            if (result == true)
            {
                // Both lists get the new entry at the end, which keeps them aligned.
                _command.Commands.Add(dlg.Command);
                _midiCmds.Add(_formatter.Format(dlg.Command));
            }
        }

        private void btnEditMidi_Click(object sender, RoutedEventArgs e)
        {
            if (lbMidi.SelectedIndex < 0)
                return;

            // The selected row's index is used directly in Commands, which is only correct while
            // the two lists are aligned.
            MidiCommand cmd = _command.Commands[lbMidi.SelectedIndex];
            MidiCommandDialog dlg = new MidiCommandDialog(cmd, true, true, true);
            dlg.Owner = this;

            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                // Set writes the dialog's values into the existing sub-command, so the list keeps
                // the same object, and only the display string at that index is replaced.
                cmd.Set(dlg.Command);
                _midiCmds[lbMidi.SelectedIndex] = _formatter.Format(cmd);
            }
        }

        private void btnRemoveMidi_Click(object sender, RoutedEventArgs e)
        {
            int index = lbMidi.SelectedIndex;
            // Returns when nothing is selected or the index is past the end of Commands.
            if (index < 0 || index >= _command.Commands.Count)
                return;

            if (MessageBox.Show(this,
                    "Are you sure you want to remove the MIDI Command: " + _midiCmds[index] + "?",
                    "Confirm Removal", MessageBoxButton.OKCancel
                ) == MessageBoxResult.OK)
            {
                // Removes the same index from both lists, keeping them aligned.
                _midiCmds.RemoveAt(index);
                _command.Commands.RemoveAt(index);
            }
        }
        
        private void btnMoveMidiUp_Click(object sender, RoutedEventArgs e)
        {
            // The top row cannot move up. Otherwise, for example, index 2 moves to index 1 in both
            // lists.
            if (lbMidi.SelectedIndex <= 0)
                return;

            int index = lbMidi.SelectedIndex;

            _midiCmds.Move(index, index - 1);
            CommonUtils.Move<MidiCommand>(_command.Commands, index, index - 1);

            // Button states are evaluated again from the current selection, since the selected
            // row's position has changed.
            UpdateMidiButtonStates();
        }

        private void btnMoveMidiDown_Click(object sender, RoutedEventArgs e)
        {
            // The last row cannot move down; Items.Count here equals the number of display
            // strings.
            if (lbMidi.SelectedIndex < 0 || lbMidi.SelectedIndex >= lbMidi.Items.Count - 1)
                return;

            int index = lbMidi.SelectedIndex;

            _midiCmds.Move(index, index + 1);
            CommonUtils.Move<MidiCommand>(_command.Commands, index, index + 1);

            UpdateMidiButtonStates();
        }

        // Opacity / visibility from selection states.
        private void UpdateMidiButtonStates()
        {
            // With 3 rows and index 2 selected, Up is enabled, Down is disabled (2 < 2 fails), and
            // Remove and Edit are enabled. A disabled button is drawn at 0.2 opacity.
            btnMoveMidiUp.IsEnabled = (lbMidi.SelectedIndex > 0);
            btnMoveMidiUp.Opacity = (btnMoveMidiUp.IsEnabled) ? 1.0 : 0.2;

            btnMoveMidiDown.IsEnabled = (lbMidi.SelectedIndex >= 0 && lbMidi.SelectedIndex < lbMidi.Items.Count - 1);
            btnMoveMidiDown.Opacity = (btnMoveMidiDown.IsEnabled) ? 1.0 : 0.2;

            btnRemoveMidi.IsEnabled = (lbMidi.SelectedIndex >= 0);
            btnRemoveMidi.Opacity = (btnRemoveMidi.IsEnabled) ? 1.0 : 0.2;

            btnEditMidi.IsEnabled = (lbMidi.SelectedIndex >= 0);
            btnEditMidi.Opacity = (btnEditMidi.IsEnabled) ? 1.0 : 0.2;
        }

        // OK and Cancel.

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a modal window closes it, and ShowDialog then returns true
            // to the caller.
            DialogResult = true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace MobileSheetsCompanion;

/// <summary>
/// Composes the directory format of the batch import: the ordered fields (%ARTIST%, %ALBUM%, ...)
/// that the directories of an imported file's path fill, one directory each, and whether the
/// format applies to the end of the path. OK hands both to the callback; the list given in is not
/// changed.
/// </summary>
public partial class MetadataFormatDialog : Window
{
    /// <summary>
    /// The field codes MetadataFormatField knows: 0 Artist to 12 Setlist, as BatchImportDialog's
    /// PopulateListFromDirs reads them.
    /// </summary>
    private const int FieldCount = 13;

    private Action<List<MetadataFormatField>, bool> _onOk;
    private List<MetadataFormatField> _fields;

    public MetadataFormatDialog(Action<List<MetadataFormatField>, bool> onOk, List<MetadataFormatField> fields, bool applyToEnd)
    {
        InitializeComponent();
        _onOk = onOk;
        _fields = fields != null ? new List<MetadataFormatField>(fields) : new List<MetadataFormatField>();

        for (int field = 0; field < FieldCount; field++)
            this.cbField.Items.Add(new MetadataFormatField(field).Str);
        this.cbField.SelectedIndex = 0;

        this.cbApplyToEnd.IsChecked = applyToEnd;
        RefreshList(-1);
    }

    /// <summary>
    /// Shows the fields and the format they make, then selects the given row (-1 for none).
    /// </summary>
    private void RefreshList(int selected)
    {
        this.lbFields.Items.Clear();
        StringBuilder sb = new StringBuilder();
        foreach (MetadataFormatField field in _fields)
        {
            // A field may stand twice; ListBoxItems keep equal texts apart when selecting.
            this.lbFields.Items.Add(new ListBoxItem { Content = field.Str });
            // The same spaced "/" as the batch import's format box.
            if (sb.Length > 0)
                sb.Append(" / ");
            sb.Append(field.Str);
        }
        this.tbPreview.Text = sb.ToString();
        this.lbFields.SelectedIndex = selected;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        int index = this.lbFields.SelectedIndex;
        this.btnRemove.IsEnabled = index >= 0;
        this.btnUp.IsEnabled = index > 0;
        this.btnDown.IsEnabled = index >= 0 && index < _fields.Count - 1;
    }

    private void lbFields_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateButtons();
    }

    private void btnAdd_Click(object sender, RoutedEventArgs e)
    {
        if (this.cbField.SelectedIndex < 0)
            return;
        // The combo box lists the fields in code order, so its index is the field code.
        _fields.Add(new MetadataFormatField(this.cbField.SelectedIndex));
        RefreshList(_fields.Count - 1);
    }

    private void btnRemove_Click(object sender, RoutedEventArgs e)
    {
        int index = this.lbFields.SelectedIndex;
        if (index < 0)
            return;
        _fields.RemoveAt(index);
        RefreshList(Math.Min(index, _fields.Count - 1));
    }

    private void btnUp_Click(object sender, RoutedEventArgs e)
    {
        Move(this.lbFields.SelectedIndex, -1);
    }

    private void btnDown_Click(object sender, RoutedEventArgs e)
    {
        Move(this.lbFields.SelectedIndex, 1);
    }

    private void Move(int index, int offset)
    {
        int target = index + offset;
        if (index < 0 || target < 0 || target >= _fields.Count)
            return;
        MetadataFormatField field = _fields[index];
        _fields.RemoveAt(index);
        _fields.Insert(target, field);
        RefreshList(target);
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        if (_onOk != null)
            _onOk(_fields, this.cbApplyToEnd.IsChecked == true);
        this.DialogResult = true;
    }
}

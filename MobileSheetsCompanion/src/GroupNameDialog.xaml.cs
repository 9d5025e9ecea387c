/*
 * Prompts for a group name when a group is created, edited or copied, with the title formatted
 * from the group type. OK passes the text and the copy and edit flags to the caller's callback,
 * and that callback decides whether the dialog closes. If it returns false the dialog stays open,
 * and the callback can call ShowCustomMessage to say why.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MobileSheetsCompanion;

public partial class GroupNameDialog : Window
{
    private bool _isEdit;
    private bool _isCopy;
    private string _type;
    /// <summary>
    /// Receives the dialog, the entered name, isCopy and isEdit in that order; returning true
    /// closes the dialog with a true result.
    /// </summary>
    private Func<GroupNameDialog, string, bool, bool, bool> _listenerFunc;

    public GroupNameDialog(string currentName, string type, bool isEdit, bool isCopy, Func<GroupNameDialog, string, bool, bool, bool> nameEnteredFunc)
    {
        InitializeComponent();
        _isEdit = isEdit;
        _isCopy = isCopy;
        _type = type;
        _listenerFunc = nameEnteredFunc;

        if (_isEdit) this.Title = string.Format(SelbeVel.Properties.Resources.EditGroupName, _type);
        else this.Title = string.Format(SelbeVel.Properties.Resources.NewGroupName, _type);

        if (!string.IsNullOrEmpty(currentName)) this.tbName.Text = currentName;

        this.Loaded += (o, e) =>
        {
            // Focus is given once the window is loaded, and the name is set again at that point.
            this.tbName.Focus();
            if (!string.IsNullOrEmpty(currentName)) this.tbName.Text = currentName;
        };
    }

    public void ShowCustomMessage(string message)
    {
        this.lblTextMsg.Text = message;
        this.lblTextMsg.Visibility = Visibility.Visible;
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        // With no callback, OK does nothing and the dialog stays open.
        if (_listenerFunc != null && _listenerFunc.Invoke(this, this.tbName.Text, _isCopy, _isEdit))
            this.DialogResult = true;
    }

    private void tbName_TextChanged(object sender, TextChangedEventArgs e)
    {
        // OK is enabled only while the box holds at least one character.
        this.btnOK.IsEnabled = this.tbName.Text.Length > 0;
    }
}

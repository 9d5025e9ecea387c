using System;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using SelbeVel;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            textVersion.Text = "Version: 3.2.0";
            // The end year is taken from the clock when the window opens.
            tbCopyright.Text = "©2011 - " + DateTime.Now.Year + " Cynonix";
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

/*
 * Dialog that collects an IPv4 address as four numeric fields and, when OK succeeds, returns it as
 * a four-byte array in IPAddress. The fields can be prefilled from an existing address. Pressing
 * the period key in any of the first three fields moves focus to the next field, so the address
 * can be typed in dotted form.
 */
using System;

using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;


namespace MobileSheetsCompanion
{
   /// <summary>
   /// Interaction logic for ManualConnectDialog.xaml
   /// </summary>
   public partial class ManualConnectDialog : Window
   {
      public byte [] IPAddress { get; private set; }

      public ManualConnectDialog()
      {
         InitializeComponent();
      }

      /// <summary>
      /// ipAddr must have at least four elements; bytes 0 to 3 fill the fields left to right.
      /// </summary>
      public ManualConnectDialog(byte [] ipAddr)
      {
         InitializeComponent();

         ipField1.Value = (int)ipAddr[0];
         ipField2.Value = (int)ipAddr[1];
         ipField3.Value = (int)ipAddr[2];
         ipField4.Value = (int)ipAddr[3];
      }

      private void ipField1_PreviewKeyDown(object sender, KeyEventArgs e)
      {
         if (e.Key == Key.OemPeriod)
         {
            ipField2.Focus();
         }
      }

      private void ipField2_PreviewKeyDown(object sender, KeyEventArgs e)
      {
         if (e.Key == Key.OemPeriod)
         {
            ipField3.Focus();
         }
      }

      private void ipField3_PreviewKeyDown(object sender, KeyEventArgs e)
      {
         if (e.Key == Key.OemPeriod)
         {
            ipField4.Focus();
         }
      }

      /// <summary>
      /// An empty field has a null Value, so Value.Value throws and control reaches the catch; the
      /// dialog stays open and IPAddress keeps its previous value.
      /// </summary>
      private void btnOK_Click( object sender, RoutedEventArgs e )
      {
         try
         {
            byte [] addr = new byte[4];

            addr[0] = (byte)ipField1.Value.Value;
            addr[1] = (byte)ipField2.Value.Value;
            addr[2] = (byte)ipField3.Value.Value;
            addr[3] = (byte)ipField4.Value.Value;

            IPAddress = addr;
            // DialogResult is set only after IPAddress is assigned, so a caller that sees a true
            // result from ShowDialog reads the new bytes.
            DialogResult = true;
         }
         catch (Exception)
         {
            MessageBox.Show( "The IP address does not appear to be valid. Please enter a valid IP address and try again.", "Invalid IP Address" );
         }
      }
   }
}

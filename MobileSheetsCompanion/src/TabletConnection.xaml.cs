using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Input;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for TabletConnection.xaml
    /// </summary>
    public partial class TabletConnection : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// A connection request. Contains the name, ip and isPaid.
        /// </summary>
        public class ConnectionRequest : INotifyPropertyChanged
        {
            private string _name;
            private IPEndPoint _ip;
            private DateTime _lastRequest;
            private bool _isPaid;

            public ConnectionRequest() { }

            /// <summary>
            /// isPaid arrives as an int. Only 1 marks the paid app, and any other value is treated
            /// as not paid.
            /// </summary>
            public ConnectionRequest(string name, IPEndPoint ip, int isPaid, DateTime time)
            {
                Name = name;
                IP = ip;
                LastRequest = time;
                _isPaid = isPaid == 1;
            }

            public string Name
            {
                get { return _name; }
                set
                {
                    _name = value;
                    sendPropertyChanged("Name");
                }
            }

            public IPEndPoint IP
            {
                get { return _ip; }
                set
                {
                    _ip = value;
                    // The list column binds IPString rather than IP, so the change is raised under
                    // that name to refresh the displayed address.
                    sendPropertyChanged("IPString");
                }
            }

            public DateTime LastRequest
            {
                get { return _lastRequest; }
                set
                {
                    _lastRequest = value;
                    sendPropertyChanged("LastRequest");
                }
            }

            public bool IsPaid
            {
                get { return _isPaid; }
                set
                {
                    _isPaid = value;
                    sendPropertyChanged("IsPaid");
                }
            }

            /// <summary>
            /// Address only, without the port. It matches the key used in _connectionMap.
            /// </summary>
            public string IPString
            {
                get { return IP.Address.ToString(); }
            }

            // Helper function so WPF works. Uses PropertyChanged to notify of changed fields.
            public event PropertyChangedEventHandler PropertyChanged;
            private void sendPropertyChanged(string property)
            {
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs(property));
            }
        }

        private DispatcherTimer _timer;
        /// <summary>
        /// _requests feeds the list and keeps arrival order. _connectionMap holds the same objects
        /// keyed by address string so a repeated request finds its entry. Add and remove in both
        /// together.
        /// </summary>
        private ObservableCollection<ConnectionRequest> _requests = new ObservableCollection<ConnectionRequest>();
        private Dictionary<string, ConnectionRequest> _connectionMap = new Dictionary<string, ConnectionRequest>();

        /// <summary>
        /// Constructor. Initializes the window and stores the connection handler and owner.
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="owner"></param>
        public TabletConnection(ConnectionHandler connector, MainWindow owner)
        {
            InitializeComponent();
            // Bound once to the collection object that exists at construction.
            tabletList.ItemsSource = Requests;          // Populate the list box
            Connector = connector;
            WindowOwner = owner;
            IgnoreRequests = false;
        }

        /// <summary>
        /// Reference to owner window
        /// </summary>
        public MainWindow WindowOwner {get; set;}

        /// <summary>
        /// Reference to connection handler
        /// </summary>
        public ConnectionHandler Connector {get; set;}

        /// <summary>
        /// Index of requested tablet
        /// </summary>
        public int SelectedTabletIndex { get; set; }

        /// <summary>
        /// Name of tablet we're connecting to
        /// </summary>
        public string SelectedTabletName { get; set; }

        /// <summary>
        /// Is tablet we're connecting to the "paid" Android app? 
        /// </summary>
        public bool IsPaid { get; set; }

        /// <summary>
        /// Users do not want to handle incoming requests right now.
        /// </summary>
        public bool IgnoreRequests { get; set; }

        /// <summary>
        /// Property to change requests observable collections. Causes property changed event.
        /// </summary>
        public ObservableCollection<ConnectionRequest> Requests
        {
            get { return _requests; }
            set
            {
                _requests = value;
                sendPropertyChanged("Requests");
            }
        }

        /// <summary>
        /// Helper function so WPF works. Uses PropertyChanged to notify of changed fields.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void sendPropertyChanged(string property)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(property));
        }

        /// <summary>
        /// Called when a new incoming request is received, and the request queue
        /// is not currently locked due to an existing connection.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="ip"></param>
        public void AddTablet(int isPaid, string name, IPEndPoint ip)
        {
            //if connecting to a tablet, we should not
            // even show a tablet list, nor should we
            // add tablets to it
            if (Connector.Connecting)
                return;

            // Requests reach this from outside the UI thread. The bound ObservableCollection and
            // the map are only touched on the dispatcher, as is OnTimer, so no lock is needed. The
            // Connecting check runs on the caller's thread, before queuing.
            this.Dispatcher.BeginInvoke(new Action<int, string, IPEndPoint>(MyAddTablet), new object[] { isPaid, name, ip });
        }

        /// <summary>
        /// Actually adds the tablet to the list, either updating its timestamp or by creating a new entry.
        /// </summary>
        /// <param name="isPaid"></param>
        /// <param name="name"></param>
        /// <param name="ip"></param>
        public void MyAddTablet(int isPaid, string name, IPEndPoint ip)
        {
            try
            {
                // While connected, requests are still recorded, but the window is not shown and
                // the timer is not started.
                if (!Connector.IsConnected)
                {
                    // If we're not visible, bring us in front of the main window and activate
                    if (this.Visibility != Visibility.Visible && !IgnoreRequests)
                    {
                        Owner = WindowOwner;
                        Show();
                        Activate();
                    }

                    // Start time if we're not running
                    if (_timer != null && !_timer.IsEnabled)
                    {
                        // _timer stays null until Window_Loaded runs. The first Show triggers
                        // loading, which creates and starts it.
                        _timer.Start();
                    }
                }

                // Search for this tablet in our dictionary.
                ConnectionRequest cr = null;
                // Keyed by address alone, so a request from the same host on another port only
                // refreshes the existing entry. Its name, port and paid flag are kept.
                if (_connectionMap.TryGetValue(ip.Address.ToString(), out cr))
                {
                    // Found it, so update the last time it requested a connection
                    cr.LastRequest = DateTime.Now;
                    sendPropertyChanged("Requests");
                }
                else
                {
                    // Didn't find, so add it.
                    ConnectionRequest request = new ConnectionRequest(name, ip, isPaid, DateTime.Now);
                    _requests.Add(request);
                    _connectionMap.Add(ip.Address.ToString(), request);
                }
            }
            catch (Exception) { } // Ignore exceptions as we don't know what's the cause.
        }

        /// <summary>
        /// Called when window is closing. Just hides window.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancel and hide so this single instance can be shown again for later requests. The
            // close button never destroys it.
            e.Cancel = true;
            this.Hide();
        }

        /// <summary>
        /// Event handler for when OK button is clicked.
        /// Passes all the relevant data up the window chain to main window
        /// so the connection can be setup.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Also covers a double-click with nothing selected.
            if (tabletList.SelectedIndex < 0) return;

            // Get the selected tablet settings.
            SelectedTabletIndex = tabletList.SelectedIndex;
            SelectedTabletName = tabletList.SelectedItem.ToString();
            
            try
            {          
                // The list is bound to _requests, so the selected index picks the same request.
                ConnectionRequest req = _requests[SelectedTabletIndex];

                // Set whether or not its the paid version
                IsPaid = req.IsPaid;

                // Update text of main window and connect to tablet
                WindowOwner.SetText("Connecting to Tablet...");
                WindowOwner.ConnectToTablet(req.IsPaid, req.Name, req.IP);

                // Clearing empties the list, which raises SelectionChanged with no selection and
                // disables OK again.
                _requests.Clear();
                _connectionMap.Clear();

                // Now we can just hide this window
                this.Hide();
            }
            catch (Exception err)
            {
                // On failure the requests are left in place so the user can choose again.
                MessageBox.Show(this, "Unable to connect to tablet: " + err.ToString());
                return;
            }           
        }

        /// <summary>
        /// Selection changed event handler, called when a selection is made.
        /// Ensures the OK button is enabled and has keyboard focus.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tabletList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Enable the OK button when we have a selection only.
            btnOK.IsEnabled = tabletList.SelectedIndex < 0 ? false : true;

            // Give the OK button focus
            btnOK.Focus();
            Keyboard.Focus(btnOK);
        }

        /// <summary>
        /// Windows loaded event handler. Positions the window in the center of the main window,
        /// and starts timer to monitor this window.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Centers over the owner. ActualWidth and ActualHeight are only known once loaded.
            // Example: owner Left 100 and Width 1000, this window 400 wide: Left = 100 + (1000 -
            // 400) / 2 = 400.
            Left = WindowOwner.Left + (WindowOwner.Width - this.ActualWidth) / 2;
            Top = WindowOwner.Top + (WindowOwner.Height - this.ActualHeight) / 2;

            //start monitoring timer
            _timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(10), DispatcherPriority.Normal, new EventHandler(OnTimer), this.Dispatcher);
            // The timer ticks on this window's dispatcher, so OnTimer never runs at the same time
            // as MyAddTablet.
            _timer.Start();
        }

        /// <summary>
        /// Timer event handler. Called every 10 seconds, and whenever requests need removed
        /// from the queue.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnTimer(object sender, EventArgs e)
        {
            // Process our list entries to see if we can delete old entries
            // that no longer appear to be trying to connect.
            if (_requests.Count > 0)
            {
                DateTime now = DateTime.Now;

                for (int i = 0; i < this._requests.Count; i++)
                {
                    if ((now - _requests[i].LastRequest).Seconds > 10)
                    {
                        // The map entry is removed first, while _requests[i] still refers to the
                        // expiring request.
                        _connectionMap.Remove(_requests[i].IP.Address.ToString());
                        _requests.RemoveAt(i);
                        // RemoveAt shifts later entries down, so i is stepped back to recheck the
                        // same slot. Example: removing index 1 of 3 moves the old index 2 to 1.
                        i--;
                    }
                }

                // If we have no entries, then hide this window
                //  and stop the timer since we don't need it.
                if (_requests.Count == 0)
                {
                    // Only hides. MyAddTablet restarts the timer when a new request arrives.
                    Hide();
                    _timer.Stop();
                }
            }
        }

        /// <summary>
        /// Mouse double click event handler. If its the left button, call the OK button handler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tabletList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Passes null event args, which btnOK_Click never reads.
            if (e.ChangedButton == MouseButton.Left)
                btnOK_Click(sender, null);
        }
    }
}

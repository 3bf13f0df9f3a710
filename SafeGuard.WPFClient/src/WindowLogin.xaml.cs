/*
 * A login dialog that edits LoginParameters in place. Its text box accepts either an IP address or
 * a serial number, and it also takes a user name, a password and a remember flag. Loaded fills the
 * fields from the parameters and records this window's offset from its owner, so that dragging the
 * dialog moves the owner with it. On login the entry is classified as an address or a serial; a
 * changed target clears the site name and, unless the ports dialog was opened, resets the ports.
 * The video-clip server entry is then filled in, the parameters are validated and DialogResult is
 * set. Select-all-on-focus behaviour is registered for every TextBox and PasswordBox once per
 * process.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static SafeGuard.Server.Divis.DivisHighLevelAPI;
using SafeGuard.WPF.UI;
using SafeGuard.Server.Divis;
using VideoClipBuilder.Common;
using System.Net;
using System.Windows.Media;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// Interaction logic for WindowLogin.xaml
    /// </summary>
    public partial class WindowLogin : Window
    {
        /// <summary>
        /// Callers may replace this before showing the window. ConnectionInfo must be non-null,
        /// since Loaded and login use it without a check.
        /// </summary>
        public UILoginParameters LoginParameters { get; set; }

        /// <summary>
        /// Static, so the class handlers are registered once across all instances of the window.
        /// </summary>
        private static bool _select_all_registered = false;

        public WindowLogin()
        {
            InitializeComponent();
            _HideError();
            LoginParameters = new UILoginParameters();
            // The instances are not kept because RegisterClassHandler hooks every TextBox and
            // PasswordBox in the application, for the rest of its lifetime; so it is done once.
            if (!_select_all_registered)
            {
                RegisterSelectAllHandler register_select_all_textbox = new RegisterSelectAllHandler(typeof(TextBox));
                RegisterSelectAllHandler register_select_all_passwordbox = new RegisterSelectAllHandler(typeof(PasswordBox));
                _select_all_registered = true;
            }
            buttonExit.Click += new RoutedEventHandler(buttonExit_Click);
            buttonLogin.Click += new RoutedEventHandler(buttonLogin_Click);
            this.Loaded += new RoutedEventHandler(WindowLogin_Loaded);
            // Dragging anywhere not handled by a control moves the window.
            this.MouseLeftButtonDown += delegate { this.DragMove(); };
            this.LocationChanged += new EventHandler(WindowLogin_LocationChanged);
            textBoxSerial.PreviewKeyDown += new KeyEventHandler(textBoxSerial_PreviewKeyDown);
            textBoxUser.PreviewKeyDown += new KeyEventHandler(textBoxUser_PreviewKeyDown);
            textBoxPass.PreviewKeyDown += new KeyEventHandler(textBoxPass_PreviewKeyDown);
        }

        private void textBoxPass_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter moves focus from serial to user to password to the Login button, without
                // clicking it.
                buttonLogin.Focus();
            }
        }

        private void textBoxSerial_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                textBoxUser.Focus();
            }
        }

        private void textBoxUser_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                textBoxPass.Focus();
            }
        }

        /// <summary>
        /// Offsets of this window from its owner, measured at Loaded and used to move the owner
        /// along with it.
        /// </summary>
        private double _offset_left;
        private double _offset_top;

        private void WindowLogin_LocationChanged(object sender, EventArgs e)
        {
            // Both offsets are 0 before Loaded, so moves made before then do not touch the owner.
            // Owner must be set before the window is shown, since Loaded reads it.
            if (_offset_left > 0 && _offset_top > 0)
            {
                this.Owner.Left = this.Left - _offset_left;
                this.Owner.Top = this.Top - _offset_top;
            }
        }

        private void WindowLogin_Loaded(object sender, RoutedEventArgs e)
        {
            _offset_left = this.Left - this.Owner.Left;
            _offset_top = this.Top - this.Owner.Top;
            if (LoginParameters != null)
            {
                // Shows the serial number when one is set; otherwise it shows the IP address.
                textBoxSerial.Text = String.IsNullOrEmpty(LoginParameters.ConnectionInfo.SerialNumber) ? LoginParameters.ConnectionInfo.IPAddress : LoginParameters.ConnectionInfo.SerialNumber;
                textBoxUser.Text = LoginParameters.ConnectionInfo.Username;
                textBoxPass.Password = LoginParameters.ConnectionInfo.Password;
                checkBoxRemember.IsChecked = LoginParameters.Remember;
            }
        }

        /// <summary>
        /// Accepts any address that parses as IPv6, but IPv4 only in full a.b.c.d form.
        /// </summary>
        private bool IsAnIPAddress(string ipaddress)
        {
            bool retval = false;
            IPAddress address;
            // A bare number also parses (as 0.0.x.y), so an IPv4 address needs all four parts;
            // an all-digit serial number stays a serial number.
            if (IPAddress.TryParse(ipaddress, out address) && (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || ipaddress.Split('.').Length == 4))
            {
                retval = true;
            }
            return retval;
        }

        /// <summary>
        /// Once set by opening the ports dialog, it stays true for this window's lifetime, so later
        /// target changes keep the user's ports.
        /// </summary>
        private bool _user_modified_ports = false;
        
        private void buttonLogin_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed text is written back, so the box shows what is used.
            textBoxSerial.Text = textBoxSerial.Text.Trim();
            // An empty entry clears both targets. It then is not an address and equals the
            // now-empty serial, so neither branch below changes anything and the result is left to
            // IsValid.
            if (String.IsNullOrEmpty(textBoxSerial.Text))
            {
                LoginParameters.ConnectionInfo.IPAddress = string.Empty;
                LoginParameters.ConnectionInfo.SerialNumber = string.Empty;
            }

            if (IsAnIPAddress(textBoxSerial.Text))
            {
                // Ports and site name are reset only when the address actually changes, so logging
                // in again to the same address keeps them.
                if (LoginParameters.ConnectionInfo.IPAddress != textBoxSerial.Text)
                {
                    LoginParameters.ConnectionInfo.IPAddress = textBoxSerial.Text;
                    if (!_user_modified_ports)
                    {//If theyve already modifed the ports, don't reset
                        LoginParameters.ConnectionInfo.ResetPorts();
                    }
                    LoginParameters.ConnectionInfo.SiteName = string.Empty;
                }
                // Exactly one of IP address and serial number identifies the target after this
                // branch.
                LoginParameters.ConnectionInfo.SerialNumber = string.Empty;                
            }

            else if (LoginParameters.ConnectionInfo.SerialNumber != textBoxSerial.Text)
            {
                // A non-address entry that differs from the stored serial replaces it and clears
                // the IP address.
                LoginParameters.ConnectionInfo.SerialNumber = textBoxSerial.Text;
                LoginParameters.ConnectionInfo.IPAddress = string.Empty;
                if (!_user_modified_ports)
                {//If theyve already modifed the ports, don't reset
                    LoginParameters.ConnectionInfo.ResetPorts();
                }
                LoginParameters.ConnectionInfo.SiteName = string.Empty;
            }
            
            // The video-clip server entry is created with defaults only the first time; an
            // existing one keeps its service name and port.
            if (LoginParameters.ConnectionInfo.VideoClipServer == null)
            {
                LoginParameters.ConnectionInfo.VideoClipServer = new SafeGuard.Server.Divis.DivisHighLevelAPI.ConnectionParameters.VideoClipServerInfo();
                VideoBuildParameters videoclip_params = new VideoBuildParameters();
                LoginParameters.ConnectionInfo.VideoClipServer.ServiceName = videoclip_params.BuildServerServiceName;
                LoginParameters.ConnectionInfo.VideoClipServer.Port = 3010;
            }
            // Follows the connection's IP address on every login, so it is empty when a serial
            // number is used.
            LoginParameters.ConnectionInfo.VideoClipServer.IPAddress = LoginParameters.ConnectionInfo.IPAddress;
            LoginParameters.ConnectionInfo.Username = textBoxUser.Text;
            LoginParameters.ConnectionInfo.Password = textBoxPass.Password;            
            // Remember is taken and DialogResult set only when validation passes. Setting
            // DialogResult closes a window shown with ShowDialog.
            if (LoginParameters.IsValid())
            {
                LoginParameters.Remember = checkBoxRemember.IsChecked.Value;
                this.DialogResult = true;
            }
            else
            {
                // The error stays visible until the window closes; it is hidden only in the
                // constructor.
                _DisplayError("Invalid Entry");
            }
        }

        private void _DisplayError(string message)
        {
            LabelError.Visibility =  Visibility.Visible;
            LabelError.Content = message;
        }

        private void _HideError()
        {
            LabelError.Visibility = Visibility.Collapsed;
            LabelError.Content = string.Empty;
        }

        private void buttonExit_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void buttonPorts_Click(object sender, RoutedEventArgs e)
        {
            // Set before the ports dialog opens, so the ports edited there are not reset by the
            // next login.
            _user_modified_ports = true;
            WindowTools tools = new WindowTools()
            {
                Owner = this,
                Top = this.Top + 143,
                Left = this.Left + 150,
                LoginParams = LoginParameters
            };
            tools.ShowDialog();
        }

        /// <summary>
        /// Registers class-wide handlers for one control type. The first click on an unfocused box
        /// only focuses it, and gaining keyboard focus or a double-click selects all of its text.
        /// </summary>
        public class RegisterSelectAllHandler
        {
            /// <summary>
            /// Any type other than TextBox or PasswordBox registers nothing.
            /// </summary>
            public RegisterSelectAllHandler(System.Type type)
            {
                if (type == typeof(TextBox))
                {
                    EventManager.RegisterClassHandler(
                        typeof(TextBox),
                        UIElement.PreviewMouseLeftButtonDownEvent,
                        new MouseButtonEventHandler(SelectivelyIgnoreMouseButton));

                    EventManager.RegisterClassHandler(
                        typeof(TextBox),
                        UIElement.GotKeyboardFocusEvent,
                        new RoutedEventHandler(SelectAllText));

                    EventManager.RegisterClassHandler(
                        typeof(TextBox),
                        Control.MouseDoubleClickEvent,
                        new RoutedEventHandler(SelectAllText));
                }

                if (type == typeof(PasswordBox))
                {
                    EventManager.RegisterClassHandler(
                        typeof(PasswordBox),
                        UIElement.PreviewMouseLeftButtonDownEvent,
                        new MouseButtonEventHandler(SelectivelyIgnoreMouseButton));

                    EventManager.RegisterClassHandler(
                        typeof(PasswordBox),
                        UIElement.GotKeyboardFocusEvent,
                        new RoutedEventHandler(SelectAllText));

                    EventManager.RegisterClassHandler(
                        typeof(PasswordBox),
                        Control.MouseDoubleClickEvent,
                        new RoutedEventHandler(SelectAllText));
                }
            }
            private void SelectivelyIgnoreMouseButton(object sender, MouseButtonEventArgs e)
            {
                // Find the TextBox
                DependencyObject parent = e.OriginalSource as UIElement;
                // Walks up the visual tree to the enclosing TextBox, and failing that to a
                // PasswordBox. A source that is not a UIElement gives null and the click passes
                // through untouched.
                while (parent != null && !(parent is TextBox))
                {
                    parent = VisualTreeHelper.GetParent(parent);
                }

                if (parent == null)
                {
                    parent = e.OriginalSource as UIElement;
                    while (parent != null && !(parent is PasswordBox))
                    {
                        parent = VisualTreeHelper.GetParent(parent);
                    }
                }

                if (parent != null)
                {
                    if (parent is TextBox)
                    {                        
                        TextBox textBox = (TextBox)parent;
                        if (!textBox.IsKeyboardFocusWithin)
                        {
                            // If the text box is not yet focussed, give it the focus and
                            // stop further processing of this click event.
                            textBox.Focus();
                            e.Handled = true;
                        }
                    }
                    else if (parent is PasswordBox)
                    {                        
                        PasswordBox pwBox = (PasswordBox)parent;
                        if (!pwBox.IsKeyboardFocusWithin)
                        {
                            // If the text box is not yet focussed, give it the focus and
                            // stop further processing of this click event.
                            pwBox.Focus();
                            e.Handled = true;
                        }
                    }
                }
            }

            private void SelectAllText(object sender, RoutedEventArgs e)
            {
                // The two checks are independent, and each selects all only when the focused or
                // double-clicked element itself is the box.
                if (e.OriginalSource is TextBox)
                {
                    TextBox textBox = e.OriginalSource as TextBox;
                    if (textBox != null)
                    {
                        textBox.SelectAll();
                    }                    
                }
                if (e.OriginalSource is PasswordBox)
                {
                    PasswordBox pwBox = e.OriginalSource as PasswordBox;
                    if (pwBox != null)
                    {
                        pwBox.SelectAll();
                    }
                }
            }
        }
    }
}

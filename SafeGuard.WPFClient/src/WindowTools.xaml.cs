/*
 * A dialog for the three connection ports of a login: either automatic detection, or view, PTZ and
 * setup ports entered by hand. On load it copies the ports from LoginParams into a bindable
 * NetWorkPortsItem, replaces out-of-range values with fallbacks and makes that item the grid's
 * DataContext. Save forces the text box bindings to validate and writes the choice back into
 * LoginParams only if all three pass. Cancel leaves the ports as they were. LoginParams must be
 * assigned before the window loads.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using static SafeGuard.Server.Divis.DivisHighLevelAPI;
using SafeGuard.WPF.Utilities;
using SafeGuard.WPF.UI;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// Interaction logic for WindowTools.xaml
    /// </summary>
    public partial class WindowTools : Window
    {
        /// <summary>
        /// Read in the Loaded handler and written on save; property changes land directly on the
        /// caller's object.
        /// </summary>
        public UILoginParameters LoginParams { get; set; }
        /// <summary>
        /// Model for the bindings, set as the grid's DataContext on load.
        /// </summary>
        private NetWorkPortsItem _data = new NetWorkPortsItem();

        public class NetWorkPortsItem : INotifyPropertyChanged
        {
            private int _View = 0;
            private int _PTZ = 0;
            private int _Setup = 0;
            private bool _Automatic = false;
            private bool _DisplayManualSet = false;
            /// <summary>
            /// The getter ignores its stored field and always reports the inverse of Automatic, so
            /// it reads false while automatic detection is on.
            /// </summary>
            public bool DisplayManualSet { get { return !_Automatic; } set { _DisplayManualSet = value; } }
            public bool Automatic { get { return _Automatic; }
                set
                {
                    _Automatic = value;
                    OnPropertyChanged("Automatic");
                    // DisplayManualSet is derived from Automatic, so its change is announced here
                    // as well.
                    OnPropertyChanged("DisplayManualSet");
                }
            }
            public int Setup
            {
                get { return _Setup; }
                set
                {
                    _Setup = value;
                    OnPropertyChanged("Setup");
                }
            }
            public int PTZ
            {
                get { return _PTZ; }
                set
                {
                    _PTZ = value;
                    OnPropertyChanged("PTZ");
                }
            }
            public int View
            {
                get { return _View; }
                set
                {
                    _View = value;
                    OnPropertyChanged("View");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name)
            {
                // Copying to a local keeps the null check and the call on the same handler list,
                // even if a subscriber detaches in between.
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
            }
        }
        /// <summary>
        /// A nested validation rule with the same outcomes as the top-level PortValidators: length
        /// limits first, then a check chosen by ValidationType.
        /// </summary>
        public class PortValidators : ValidationRule
        {
            private int _minimumLength = -1;
            private int _maximumLength = -1;
            private ValidationTypes _ValidationType = ValidationTypes.AlphaNumeric;
            public enum ValidationTypes : int
            {
                UsernamePassword = 0,
                AlphaNumericWithDecimal = 1,
                AlphaNumeric = 2,
                NetworkPort = 3,
                SerialNumberOrIP = 4,
                SiteName = 5
            }
            public int MinimumLength
            {
                get { return _minimumLength; }
                set { _minimumLength = value; }
            }
            public int MaximumLength
            {
                get { return _maximumLength; }
                set { _maximumLength = value; }
            }
            public ValidationTypes ValidationType
            {
                get { return _ValidationType; }
                set { _ValidationType = value; }
            }

            public override ValidationResult Validate(object value,
                System.Globalization.CultureInfo cultureInfo)
            {
                bool good = true;

                string text = (value ?? string.Empty).ToString();
                // A MinimumLength of -1, or a MaximumLength of zero or less, leaves that bound
                // off.
                if (text.Length < this.MinimumLength || (this.MaximumLength > 0 && text.Length > this.MaximumLength))
                    good = false;

                if (good)
                {
                    switch (this._ValidationType)
                    {
                        case ValidationTypes.UsernamePassword:
                            good = IsAlphaNumeric((string)value, string.Empty);
                            break;
                        case ValidationTypes.AlphaNumericWithDecimal:
                            good = IsAlphaNumeric((string)value, ".");
                            break;
                        case ValidationTypes.AlphaNumeric:
                            good = IsAlphaNumeric((string)value, string.Empty);
                            break;
                        case ValidationTypes.NetworkPort:
                            int num;
                            // A parse failure or a value outside 1..65535 marks the field invalid:
                            // "3000" passes and "70000" fails.
                            if (int.TryParse((string)value, out num))
                            {
                                if (num < 1 || num > 65535)
                                    good = false;
                            }
                            else good = false;
                            break;
                        case ValidationTypes.SerialNumberOrIP:
                            good = IsAlphaNumeric((string)value, ".");
                            break;
                        case ValidationTypes.SiteName:
                            good = IsAlphaNumeric((string)value, ". ~`!@#$%^&*()_-+={}|[]\\:\";'<>?,./");
                            break;
                    }
                }

                return new ValidationResult(good, null);
            }

            /// <summary>
            /// For each character, a letter or digit passes; otherwise the inner loop looks for it
            /// in other_acceptable. The first character found in neither ends the scan with false,
            /// and empty input returns false.
            /// </summary>
            private bool IsAlphaNumeric(string value, string other_acceptable)
            {
                bool result = false;
                for (int i = 0; i < value.Length; ++i)
                {
                    result = Char.IsLetterOrDigit(value[i]);
                    if (result == false)
                    {
                        for (int a = 0; a < other_acceptable.Length; ++a)
                        {
                            result = (value[i] == other_acceptable[a]);
                            if (result == true) break;
                        }
                    }
                    if (result == false) break;
                }
                return result;
            }
        }

        public WindowTools()
        {
            InitializeComponent();
            // Reading waits until Loaded, so LoginParams can be assigned after construction and
            // before the dialog is shown.
            this.Loaded += new RoutedEventHandler(WindowTools_Loaded);
        }

        void WindowTools_Loaded(object sender, RoutedEventArgs e)
        {
            _data.Automatic = this.LoginParams.AutoDetectPorts;
            _data.View = this.LoginParams.ConnectionInfo.GeneralPort;
            _data.PTZ = this.LoginParams.ConnectionInfo.ToolsPort;
            // A missing VideoClipServer is created on the caller's LoginParams, with the service
            // name from a new VideoBuildParameters; it stays there even if the dialog is then
            // cancelled.
            if (this.LoginParams.ConnectionInfo.VideoClipServer == null)
            {
                this.LoginParams.ConnectionInfo.VideoClipServer = new ConnectionParameters.VideoClipServerInfo();
                VideoClipBuilder.Common.VideoBuildParameters o = new VideoClipBuilder.Common.VideoBuildParameters();
                this.LoginParams.ConnectionInfo.VideoClipServer.ServiceName = o.BuildServerServiceName;
            }
            _data.Setup = this.LoginParams.ConnectionInfo.VideoClipServer.Port;
            // Any port outside 1..65535, including an unset 0, falls back to its default; a PTZ of
            // 0 becomes 3001.
            if (_data.PTZ < 1 || _data.PTZ > 65535) _data.PTZ = 3001;
            if (_data.View < 1 || _data.View > 65535) _data.View = 3000;
            if (_data.Setup < 1 || _data.Setup > 65535) _data.Setup = 3010;
            // Binding starts only after all three values have been set and corrected.
            MainGrid.DataContext = _data;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and leaves the ports in LoginParams
            // unchanged, though a VideoClipServer created on load remains.
            this.DialogResult = false;
        }

        /// <summary>
        /// Pushes the box's text to its bound source, which runs the binding's validation rules,
        /// then reports whether the box is free of errors.
        /// </summary>
        private bool ForceValidation(TextBox textbox)
        {
            textbox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            return !Validation.GetHasError(textbox);
        }

        private bool IsValid()
        {
            // The conditional chain stops at the first invalid box, so later boxes are not
            // validated again on that click.
            bool good = ForceValidation(textBoxView); good = (good ? ForceValidation(textBoxPTZ) : good);
            good = (good ? ForceValidation(textBoxSetup) : good);
            return good;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (IsValid())
            {
                this.LoginParams.AutoDetectPorts = _data.Automatic;
                // With automatic detection the typed ports are discarded and ResetPorts is called
                // on the connection info instead.
                if (this.LoginParams.AutoDetectPorts)
                {
                    this.LoginParams.ConnectionInfo.ResetPorts();
                }
                else
                {
                    // Manual values are stored only when automatic detection is off.
                    this.LoginParams.ConnectionInfo.GeneralPort = _data.View;
                    this.LoginParams.ConnectionInfo.ToolsPort = _data.PTZ;
                    this.LoginParams.ConnectionInfo.VideoClipServer.Port = _data.Setup;
                }
                this.DialogResult = true;
            }
        }
    }
}

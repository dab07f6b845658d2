#pragma warning disable 1591

namespace Elravex.LanreLin.Controls {
    
    
    public partial class AddressBar : System.Windows.Controls.UserControl {
        
        /// <summary>
        /// Null until InitializeComponent finds it by name.
        /// </summary>
        internal System.Windows.Controls.TextBox TextBoxPageUrl;
        
        internal System.Windows.Controls.ProgressBar ProgressBarLoadingState;
        
        internal System.Windows.Controls.Image ButtonImage;
        
        /// <summary>
        /// Makes InitializeComponent load the XAML and look up the named parts only once per
        /// instance.
        /// </summary>
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/Elravex.LanreLin;component/Controls/AddressBar.xaml", System.UriKind.Relative));
            this.TextBoxPageUrl = ((System.Windows.Controls.TextBox)(this.FindName("TextBoxPageUrl")));
            this.ProgressBarLoadingState = ((System.Windows.Controls.ProgressBar)(this.FindName("ProgressBarLoadingState")));
            this.ButtonImage = ((System.Windows.Controls.Image)(this.FindName("ButtonImage")));
        }
    }
}

#pragma warning restore 1591

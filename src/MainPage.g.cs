// What the XAML build generates for MainPage.xaml.
namespace ConfigBackupRestore {
    
    
    public partial class MainPage : System.Windows.Controls.UserControl {
        
        internal System.Windows.Controls.Grid Maingrid;
        
        internal System.Windows.Controls.Button BackupBtn;
        
        internal System.Windows.Controls.Button RestoreBtn;
        
        internal System.Windows.Controls.TextBlock infoTxt;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/ConfigBackupRestore;component/MainPage.xaml", System.UriKind.Relative));
            this.Maingrid = ((System.Windows.Controls.Grid)(this.FindName("Maingrid")));
            this.BackupBtn = ((System.Windows.Controls.Button)(this.FindName("BackupBtn")));
            this.RestoreBtn = ((System.Windows.Controls.Button)(this.FindName("RestoreBtn")));
            this.infoTxt = ((System.Windows.Controls.TextBlock)(this.FindName("infoTxt")));
        }
    }
}

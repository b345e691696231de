using Microsoft.VisualBasic;

namespace QVSImageService
{
    /// <summary>
    /// Registered through RunInstaller(true) so the installer tool picks it up, and installs the
    /// service to run as LocalSystem and start automatically. ServiceName must stay equal to the
    /// ServiceName set in srvcQVSImages, or the control manager cannot match the installed entry to
    /// the running service.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class QVSImagesInstaller : System.Configuration.Install.Installer
    {

        // QVSImagesInstaller overrides dispose to clean up the component list.
        [System.Diagnostics.DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                // Runs in finally so that base cleanup still happens when disposing the component
                // list throws.
                base.Dispose(disposing);
            }
        }

        // NOTE: The following procedure is required by the Component Designer
        // It can be modified using the Component Designer.  
        // Do not modify it using the code editor.
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            ServiceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            ServiceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // ServiceProcessInstaller1
            // 
            ServiceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            ServiceProcessInstaller1.Password = null;
            ServiceProcessInstaller1.Username = null;
            // 
            // ServiceInstaller1
            // 
            ServiceInstaller1.Description = "Automated import of plots and images from predefined web sources for use with th" + "e QVSData program.";
            ServiceInstaller1.DisplayName = "QVSImageService";
            ServiceInstaller1.ServiceName = "QVSImageService";
            ServiceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // QVSImagesInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { ServiceProcessInstaller1, ServiceInstaller1 });
        }
        private System.ComponentModel.IContainer components;
        // required by the Component Designer
        internal virtual System.ServiceProcess.ServiceProcessInstaller ServiceProcessInstaller1 { get; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] set; }

        internal virtual System.ServiceProcess.ServiceInstaller ServiceInstaller1 { get; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] set; }

        public QVSImagesInstaller()
        {

            // This call is required by the Component Designer.
            InitializeComponent();

        }
    }
}

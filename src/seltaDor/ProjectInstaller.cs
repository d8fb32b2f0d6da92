/*
 * Registers the service to run under LocalSystem with automatic start, and starts it as soon as
 * installation finishes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;

namespace seltaDor
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
            // AfterInstall runs once the installers have registered the service, so the controller
            // can find it by the ServiceName set in InitializeComponent.
            this.AfterInstall += new InstallEventHandler((sender, e) =>
            {
                using (var controller = new System.ServiceProcess.ServiceController(serviceInstaller1.ServiceName))
                {
                    if (controller != null)
                        controller.Start();
                }
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Selmeria Panel PC OSD";
            this.serviceInstaller1.DisplayName = "SeltaDor";
            this.serviceInstaller1.ServiceName = "SeltaDor";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }
    }
}

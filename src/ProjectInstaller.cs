/*
 * Registers the service with the install tool. A process installer runs it under the LocalSystem
 * account and a service installer names it WhoIsCalling, and both are added to Installers so that
 * installing applies them together.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace WIC
{
    /// <summary>
    /// RunInstaller(true) lets the install tool find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller:Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller        serviceInstaller;

        public ProjectInstaller()
        {
            serviceProcessInstaller = new ServiceProcessInstaller();
            serviceInstaller          = new ServiceInstaller();

            //# Service Account Information
            serviceProcessInstaller.Account  = ServiceAccount.LocalSystem;
            //# Service Information
            serviceInstaller.ServiceName    = "WhoIsCalling";
            //# Add Installers to Collection
            Installers.AddRange(new Installer[] { this.serviceProcessInstaller, this.serviceInstaller });
        }
    }
}

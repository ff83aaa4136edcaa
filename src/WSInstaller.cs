/*
 * Tells the .NET installer how to register the service: it runs under LocalSystem, starts
 * automatically, and has a description. Its name comes from Program.serviceName when Main set one,
 * or the default name otherwise.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DorveVio
{
    /// <summary>
    /// RunInstaller(true) lets the installer helper find and run this class in the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class WSInstaller : Installer
    {
        private ServiceInstaller serviceInstaller;
        private ServiceProcessInstaller processInstaller;

        public WSInstaller()
        {
            processInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();

            //set the privileges
            processInstaller.Account = ServiceAccount.LocalSystem;
            processInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(processInstaller_AfterInstall);

            // Automatic start makes Windows launch the service at boot without a manual start.
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            
            serviceInstaller.Description = "VeltaRa Solutions Email Queue Manager. Will send emails in a pickup directory in background.";
            // Read when the installer is constructed during InstallMe or UninstallMe, after Main
            // has parsed the command line in the same process.
            string msgServiceName = Program.serviceName;
            if (msgServiceName == "")
                msgServiceName = "VeltaRa Message Queue Manager";
            //must match the ServiceName property of the service!
            serviceInstaller.ServiceName = msgServiceName;

            // Both installers are needed: one registers the service entry and the other sets the
            // account it runs under.
            Installers.Add(serviceInstaller);
            Installers.Add(processInstaller);
        }
       
        private void processInstaller_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
        }
    }
}

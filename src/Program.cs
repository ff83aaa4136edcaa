/*
 * Chooses what the executable does from its command line: install itself as a service, uninstall
 * itself, do nothing, or run EmailSenderService under the service control manager. An optional
 * service name after a comma or semicolon is stored for the installer to use.
 */
using System;
using System.ServiceProcess;


namespace DorveVio
{
    static class Program
    {
        /// <summary>
        /// WSInstaller reads this during install or uninstall. Main clears it first, so only a name
        /// given on the command line is used, and otherwise the installer falls back to its
        /// default.
        /// </summary>
        public static string serviceName = "VeltaRa Message Queue Manager";
        static void Main(string[] args)
        {
            string allArgs = string.Empty;
            serviceName = "";
            if (args != null)
            {
                foreach (string arg in args)
                {
                    allArgs += " " + arg;
                }
                // All arguments are joined with spaces and then split on ',' or ';'.
                // "install,MyQueue" gives the command "install" and the name "MyQueue". "install
                // MyQueue" has no separator, matches no case and so runs the service.
                string[] splitArgs = allArgs.Trim().Split(',' , ';');
                allArgs = splitArgs[0];
                if (splitArgs.Length > 1) {
                    Program.serviceName = splitArgs[1];
                }
            }
            
            // The match is exact and case-sensitive, so "INSTALL" falls through to running the
            // service.
            switch (allArgs)
            {
                case "installer":
                case "Installer":
                case "install":
                case "Install":
                case "Setup":
                case "setup":
                case "i":
                case "I":
                    SelfWindowsServiceInstaller.InstallMe();
                    break;
                case "Desinstaller":
                case "desinstaller":
                case "supprimer":
                case "Supprimer":
                case "uninstall":
                case "UnInstall":
                case "Uninstall":
                case "Delete":
                case "delete":
                case "u":
                case "U":
                    SelfWindowsServiceInstaller.UninstallMe();
                    break;
                // The console commands fall out of the switch and exit without doing any work.
                case "console":
                case "c":
                    break;
                // This also covers starting with no arguments, which is how the service control
                // manager launches the executable.
                default:
                    ServiceBase[] ServicesToRun;
                    ServicesToRun = new ServiceBase[] 
				{ 
					new EmailSenderService() 
				};
                    ServiceBase.Run(ServicesToRun);
                    break;
            }
        }
    }
}

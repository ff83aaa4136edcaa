/*
 * Installs or removes this executable as a Windows service by running the .NET installer helper on
 * its own assembly, which runs the installers marked with RunInstaller. Each method returns false
 * if the helper throws, and true otherwise.
 */
using System;
using System.Reflection;
using System.Configuration.Install;

namespace DorveVio {
  public static class SelfWindowsServiceInstaller {
    private static readonly String _exePath = Assembly.GetExecutingAssembly().Location;
    public static bool InstallMe() {
      try {
        // Passing only the path performs an install.
        ManagedInstallerClass.InstallHelper(new string[] { _exePath });
      }
      catch {
        return false;
      }
      return true;
    }
    public static bool UninstallMe() {
      try {
        // The "/u" switch makes the same helper uninstall.
        ManagedInstallerClass.InstallHelper(new string[] { "/u", _exePath });

      }
      catch {
        return false;
      }
      return true;
    }
  }
}

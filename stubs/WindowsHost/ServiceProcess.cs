// Stand-in for the service manager (System.ServiceProcess.ServiceController): a service is its registry
// key, and it runs in the process whose command line equals its ImagePath (see Host.cs).
using System;
using Microsoft.Win32;
using WindowsHost;

namespace System.ServiceProcess {
  public class ServiceController : System.ComponentModel.Component {
    string gsName;

    public ServiceController(string sName) {
      gsName = sName;
    }

    RegistryKey OpenKey() {
      RegistryKey regKey = Host.OpenService(gsName, false);
      if (regKey == null)
        throw new InvalidOperationException("Service " + gsName + " was not found on computer '.'.");
      return regKey;
    }

    public string ServiceName {
      get {
        using (OpenKey()) return gsName;
      }
    }

    public string DisplayName {
      get {
        using (RegistryKey regKey = OpenKey()) return (string)regKey.GetValue("DisplayName", gsName);
      }
    }

    int RunningPid() {
      using (RegistryKey regKey = OpenKey()) {
        object oImagePath = regKey.GetValue("ImagePath");
        return oImagePath == null ? 0 : Host.FindProcess(oImagePath.ToString());
      }
    }

    public bool CanStop {
      get { return RunningPid() != 0; }
    }

    /// <summary>Ends the service's process with SIGTERM.</summary>
    public void Stop() {
      int nPid = RunningPid();
      if (nPid == 0)
        throw new InvalidOperationException("Cannot stop " + gsName + " service on computer '.'.");
      Host.kill(nPid, 15);
    }
  }
}

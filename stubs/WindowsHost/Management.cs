// Stand-in for WMI (System.Management): answers the WQL that libDllIp sends,
// "SELECT <fields> FROM Win32_Process|Win32_Service WHERE ProcessId=<n>", from /proc and the registry.
// The members that only lib_Shell.ComputerShutdown names exist so it compiles; it shuts nothing down.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WindowsHost;

namespace System.Management {
  /// <summary>
  /// A property that was never set reads as null in this stub, whereas System.Management throws a
  /// ManagementException for a property the object lacks.
  /// </summary>
  public class ManagementBaseObject {
    Dictionary<string, object> gdProperties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    public object this[string sName] {
      get { object oValue; return gdProperties.TryGetValue(sName, out oValue) ? oValue : null; }
      set { gdProperties[sName] = value; }
    }
  }

  public class ManagementObject : ManagementBaseObject {
    public object InvokeMethod(string sMethod, ManagementBaseObject moInParams, object oOptions) {
      // Every method call throws here, unlike WMI, which runs the named method on the object.
      throw new NotSupportedException("The WMI stand-in runs no method: " + sMethod);
    }
  }

  public class ManagementObjectSearcher {
    static Regex greQuery = new Regex(@"^SELECT .+ FROM (\w+) WHERE ProcessId=(\d+)$", RegexOptions.IgnoreCase);
    string gsQuery;

    public ManagementObjectSearcher(string sQuery) {
      gsQuery = sQuery;
    }

    public List<ManagementObject> Get() {
      Match mQuery = greQuery.Match(gsQuery);
      if (!mQuery.Success)
        throw new NotSupportedException("The WMI stand-in doesn't answer: " + gsQuery);
      int nPid = int.Parse(mQuery.Groups[2].Value);
      string sCommandLine = Host.CommandLine(nPid);
      List<ManagementObject> lRows = new List<ManagementObject>();
      if (sCommandLine == null)
        return lRows;

      switch (mQuery.Groups[1].Value.ToLower()) {
        case "win32_process":
          ManagementObject moProcess = new ManagementObject();
          moProcess["CommandLine"] = sCommandLine;
          moProcess["ExecutablePath"] = Host.ExecutablePath(nPid);
          lRows.Add(moProcess);
          break;
        case "win32_service":
          foreach (string[] sService in Host.Services()) {
            if (sService[1] != sCommandLine)
              continue;
            ManagementObject moService = new ManagementObject();
            moService["Name"] = sService[0];
            moService["PathName"] = sService[1];
            lRows.Add(moService);
          }
          break;
        default:
          throw new NotSupportedException("The WMI stand-in has no class " + mQuery.Groups[1].Value);
      }
      return lRows;
    }
  }

  public class ConnectionOptions {
    public bool EnablePrivileges { get; set; }
  }

  public class ManagementScope {
    public ConnectionOptions Options { get; } = new ConnectionOptions();
  }

  public class ManagementClass : ManagementObject {
    public ManagementClass(string sPath) { }

    public ManagementScope Scope { get; } = new ManagementScope();

    public void Get() { }

    public ManagementBaseObject GetMethodParameters(string sMethod) {
      return new ManagementBaseObject();
    }

    public List<ManagementObject> GetInstances() {
      // Always empty in this stub; WMI returns the class's live instances.
      return new List<ManagementObject>();
    }
  }
}

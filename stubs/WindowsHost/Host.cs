// Stand-in for what WMI and the service manager know on Windows: processes come from /proc, and the
// service database is the registry (HKLM\SYSTEM\CurrentControlSet\services\<name>: ImagePath, Type,
// DisplayName, Start). A service runs in process P when P's command line equals its ImagePath.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace WindowsHost {
  static class Host {
    const string gsServicesKey = @"SYSTEM\CurrentControlSet\services";

    [DllImport("libc", SetLastError = true)]
    static extern int readlink(string sPath, byte[] abBuffer, int nSize);

    [DllImport("libc")]
    public static extern int kill(int nPid, int nSignal);

    /// <summary>The process's arguments joined by single spaces; null when it doesn't run.</summary>
    public static string CommandLine(int nPid) {
      try {
        string sRaw = File.ReadAllText("/proc/" + nPid + "/cmdline");
        return sRaw.TrimEnd('\0').Replace('\0', ' ');
      } catch (IOException) {
        return null;
      } catch (System.UnauthorizedAccessException) {
        return null;
      }
    }

    public static string ExecutablePath(int nPid) {
      byte[] abPath = new byte[4096];
      int nLen = readlink("/proc/" + nPid + "/exe", abPath, abPath.Length);
      return nLen > 0 ? Encoding.UTF8.GetString(abPath, 0, nLen) : null;
    }

    /// <summary>The first process whose command line is sCommandLine, else 0.</summary>
    public static int FindProcess(string sCommandLine) {
      foreach (string sDir in Directory.GetDirectories("/proc")) {
        int nPid;
        if (int.TryParse(Path.GetFileName(sDir), out nPid) && CommandLine(nPid) == sCommandLine)
          return nPid;
      }
      return 0;
    }

    public static RegistryKey OpenService(string sName, bool bWritable) {
      return Registry.LocalMachine.OpenSubKey(gsServicesKey + @"\" + sName, bWritable);
    }

    /// <summary>Name and ImagePath of every registered service.</summary>
    public static List<string[]> Services() {
      List<string[]> lsServices = new List<string[]>();
      using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(gsServicesKey)) {
        if (regKey == null)
          return lsServices;
        foreach (string sName in regKey.GetSubKeyNames()) {
          using (RegistryKey regService = regKey.OpenSubKey(sName)) {
            object oImagePath = regService.GetValue("ImagePath");
            if (oImagePath != null)
              lsServices.Add(new string[] { sName, oImagePath.ToString() });
          }
        }
      }
      return lsServices;
    }
  }
}

using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Threading;

namespace CloseTheDoor {
  class lib_Shell {
    private const string gsLangAssociationUnknown = "associationUnknown";
    private const string gsLangAssociationNoExtension = "associationNoExtension";
    private const string gsLangDotfileDesc = "dotfileDesc";
    private const string gsDefaultLangAssociationUnknown = "${1} File";
    private const string gsDefaultLangAssociationNoExtension = "File";
    private const string gsDefaultLangDotfileDesc = "Dotfile (UNIX)";

    private static Encoding geCpOem;
    private static Encoding geCpAnsi;

    lib_Config gLibConfig;

    ConcurrentDictionary<string, string> gdRegAssoc = new ConcurrentDictionary<string, string>();

    public lib_Shell(lib_Config libConfig) {
      gLibConfig = libConfig;
    }
    
    public static void DocumentOpen(string sDocRef) {
      Process.Start(sDocRef);
    }

    public static void DocumentSelect(string sDocRef) {
      Process myProcess = new Process();
      ProcessStartInfo myProcessStartInfo = new ProcessStartInfo("explorer.exe", "/n,/select," + sDocRef);
      myProcessStartInfo.UseShellExecute = false;
      myProcess.StartInfo = myProcessStartInfo;
      myProcess.Start();
    }

    public string GetAssociationDirectory() {
      return GetAssociationDesc("directory", 1);
    }
    
    public string GetAssociationFileDesc(string sLowFile) {
      // A name starting with a dot, like ".bashrc", is treated as a dotfile rather than as an
      // extension.
      if (sLowFile.StartsWith("."))
        return gLibConfig.GetLocaleString(gsLangDotfileDesc, gsDefaultLangDotfileDesc);
      int iPos = sLowFile.LastIndexOf('.');
      if (iPos == -1) // no extension
        return gLibConfig.GetLocaleString(gsLangAssociationNoExtension, gsDefaultLangAssociationNoExtension);
      // Substring keeps the dot, so "report.pdf" looks up ".pdf"; the caller is expected to pass
      // the name in lower case.
      return GetAssociationDesc(sLowFile.Substring(iPos), 2);
    }
    
    private string GetAssociationDesc(string sLowExtension, int nNbPass) {
      // http://www.codeported.com/csharp/csharp4.aspx
      // http://support.microsoft.com/kb/322005
      if (sLowExtension.Length == 0)
        return gLibConfig.GetLocaleString(gsLangAssociationNoExtension, gsDefaultLangAssociationNoExtension);

      // Fast path read outside the lock, which a concurrent dictionary allows; the check is
      // repeated under the lock so only one thread looks up and adds a given extension.
      if (gdRegAssoc.ContainsKey(sLowExtension))
        return gdRegAssoc[sLowExtension];

      lock (gdRegAssoc) {
        if (gdRegAssoc.ContainsKey(sLowExtension))
          return gdRegAssoc[sLowExtension];

        RegistryKey searchType;
        object oWork = null;

        string sReturn = sLowExtension;
        // Each pass follows the default value of the key just read, so with 2 passes ".txt" leads
        // to its class name and then to that class's description; 1 pass for "directory" reads its
        // description directly.
        for (; nNbPass > 0; nNbPass--) {
          searchType = Registry.ClassesRoot.OpenSubKey(sReturn);
          if (searchType == null)
            break;
          try {
            oWork = searchType.GetValue(string.Empty);
            if (oWork == null)
              break;
          } finally {
            searchType.Close();
          }
          // If the chain stops early, the last name reached is cached and returned, which can be
          // the extension itself when HKCR has no key for it.
          sReturn = oWork.ToString().Trim();
          if (sReturn.Length == 0)
            break;
        }
        // Results are cached for the life of this instance, so registry changes made later are not
        // seen.
        gdRegAssoc.TryAdd(sLowExtension, sReturn);
        return sReturn;
      }
    }

    public static void ComputerShutdown() {
      ManagementClass os_class = new ManagementClass("Win32_OperatingSystem");
      os_class.Get();
      // Need to have this privilege before executing Win32Shutdown
      os_class.Scope.Options.EnablePrivileges = true;
      ManagementBaseObject input_params = os_class.GetMethodParameters("Win32Shutdown");
      // Flags 1 asks for a plain shutdown, without forcing applications to close.
      input_params["Flags"] = "1"; // Shutdown
      input_params["Reserved"] = "0"; // Reserved for future use; must be zero
      foreach (ManagementObject os in os_class.GetInstances())
        os.InvokeMethod("Win32Shutdown", input_params, null);
    }

    public static void Regedit(string sPatchFile) {
      if (!File.Exists(sPatchFile))
        throw new Exception(sPatchFile + " was not found");

      // http://www.microsoft.com/resources/documentation/windows/xp/all/proddocs/en-us/regedit.mspx

      string sWinDir = Environment.GetEnvironmentVariable("SystemRoot");

      // /L:filename: The /L: is a switch to designate the path to the System.dat file. If the Windows directory is on another partition other than the default, Regedit will not run unless a path is provided.
      // Filename: Path to the System.dat file. This is only necessary if the Windows directory is on another partition other than the default.
      // /R: filename: The /R: is a switch to designate the path to the User.dat file. If the Windows directory is on another partition other than the default, Regedit will not run unless a path is provided.
      // Filename: Path to the User.dat file. This is only necessary if the Windows directory is on another partition other than the default.
      // Reg_file: Imports the file specified into the registry during the setup procedure. For File to run during startup/boot, you must use the REG file format.
      // Regedit [/L: filename] [ /R: filename] Reg_file (1)

      // /E - Export the specific registry entries specified into a file
      // Regedit [/E [/B] file_name [registry_path [value_name]]] (2)

      // /S - Silent mode. Adds the contents of the file to the registry without prompting for confirmation. 
      // Regedit [/S] filename (3)

      string sParameters = "-s ";
      // Quotes are only added when the path has a space; a path already in quotes would get a
      // second pair.
      if (sPatchFile.IndexOf(" ") > -1)
        sParameters += "\"" + sPatchFile + "\"";
      else
        sParameters += sPatchFile;

      // The -s switch imports without a confirmation prompt, and the call returns without waiting
      // for regedit to finish.
      Process.Start(sWinDir + @"\" + @"REGEDIT.EXE", sParameters);
    }

    public static void UnregisterDll(string sDllFile) {
      if (!File.Exists(sDllFile))
        throw new Exception(sDllFile + " was not found");

      /*
regsvr32 [/u] [/s] [/n] [/i[:cmdline]] dllname
    Registers or unregisters OLE controls such as DLLs and ActiveX Controls.

  /u        Unregister server
  /s        Silent; display no message boxes
  /i        Call DllInstall passing it an optional [cmdline]; when used with /u calls dll uninstall
  /n        Do not call DllRegisterServer; this option must be used with /i
*/
      string sWinDir = Environment.SystemDirectory;

      // /u unregisters and /s suppresses message boxes, so failures are not reported here.
      string sParameters = "/u /s ";
      if (sDllFile.IndexOf(" ") > -1)
        sParameters += "\"" + sDllFile + "\"";
      else
        sParameters += sDllFile;

      Process.Start(sWinDir + @"\" + @"regsvr32.exe", sParameters);
    }

    public static void RunDosCommand(string sExecutable, string sParameters) {
      // By default output is captured into a text file and shown, on a separate thread, so the
      // caller is not blocked.
      RunDosCommand(sExecutable, sParameters, false, true, true);
    }

    public static void RunDosCommand(string sExecutable, string sParameters, bool bShowInConsole, bool bAddPause, bool bThreaded) {
      if (bThreaded) {
        // Arguments are packed in an object array because ParameterizedThreadStart takes a single
        // object; RunDosCommandThreaded unpacks them in this same order.
        Thread thrd = new Thread(new ParameterizedThreadStart(RunDosCommandThreaded));
        thrd.Start(new object[] { sExecutable, sParameters, bShowInConsole, bAddPause });
      } else
        RunDosCommandThreaded(new object[] { sExecutable, sParameters, bShowInConsole, bAddPause });
    }

    private static void RunDosCommandThreaded(object oAllParams) {
      object[] oParams = (object[])oAllParams;
      string sExecutable = (string)oParams[0];
      string sParameters = (string)oParams[1];
      bool bShowInConsole = (bool)oParams[2];
      bool bAddPause = (bool)oParams[3];

      RunDosCommand_Run(sExecutable, sParameters, bShowInConsole, bAddPause);
    }

    private static void RunDosCommand_Run(string sExecutable, string sParameters, bool bShowInConsole, bool bAddPause) {
      string sPath = Path.GetTempFileName();
      // GetTempFileName creates an empty file; it is deleted so the extension can be added and the
      // shell picks a handler from it.
      File.Delete(sPath); // no fun with extension-less files
      
      if (bShowInConsole) {
        string sFileData;

        sPath += ".cmd";
        
        if (sExecutable.IndexOf(' ') > -1)
          sExecutable = "\"" + sExecutable + "\"";

        // The script uses the OEM code page, which is what cmd.exe reads batch files with, so
        // non-ASCII paths survive.
        sFileData = "@echo off\n\n" + sExecutable + " " + sParameters;
        if (bAddPause)
          sFileData += "\n\npause";

        GetEncodings();

        // GetEncodings must run first or geCpOem is still null.
        StreamWriter cmd = new StreamWriter(sPath, false, geCpOem);
        try {
          cmd.WriteLine(sFileData);
        } finally {
          cmd.Close();
        }
      } else {
        // Console output is decoded as OEM and then saved as ANSI so the viewer opened for a .txt
        // file shows the same characters.
        string sOutput = RunDosCommand_ReadToEnd(sExecutable, sParameters);

        sPath += ".txt";
        
        StreamWriter txt = new StreamWriter(sPath, false, geCpAnsi);
        try {
          txt.Write(sOutput);
        } finally {
          txt.Close();
        }
      }

      Process p = Process.Start(sPath);
      // Waiting for the handler keeps the .cmd file until it has run; the .txt file is left in the
      // temp folder. No process is given when a running viewer opens the file.
      if (p != null)
        p.WaitForExit();
      if (bShowInConsole)
        File.Delete(sPath);
    }

    private static void GetEncodings() {
      // Both encodings are set together, so either one being set means they are already loaded.
      if (geCpOem != null || geCpAnsi != null)
        return;
      
      RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Nls\CodePage");
      try {
        // The registry stores code page numbers as strings, hence the parse before GetEncoding.
        geCpOem = Encoding.GetEncoding(int.Parse((string)key.GetValue("OEMCP")));
        geCpAnsi = Encoding.GetEncoding(int.Parse((string)key.GetValue("ACP")));
      } finally {
        key.Close();
      }
    }

    public static string RunDosCommand_ReadToEnd(string sExecutable, string sParameters) {
      GetEncodings();

      ProcessStartInfo ps = new ProcessStartInfo(sExecutable, sParameters);
      ps.UseShellExecute = false;
      ps.CreateNoWindow = true;
      ps.RedirectStandardOutput = true;
      ps.StandardOutputEncoding = geCpOem;

      Process process = Process.Start(ps);
      // Reading to the end blocks until the child closes its output.
      string output = process.StandardOutput.ReadToEnd();
      process.Close();

      return output;
    }


    public static string GetExecutableFromFullCommand(string sCommand) {
      return GetExecutableFromFullCommand(sCommand, true, @"%SystemRoot%\"); // certains équipements détectentront incorrectement un virus dans la ligne de commande, ex. un fichier searching.exe in a path is identified by certain equipement as a virus (NIMDA)
    }

    public static string GetExecutableFromFullCommand(string sCommand, bool bExpandVariables, string sWorkingDirectory) {
      // oui
      // "C:\Program Files\Computer Associates\UNDI\UNDI.EXE" /k cat=HOME&action=unlink
      // C:\Program Files\Exe Explorer\explorer.exe
      // regsvr32.exe /s C:\PROGRA~1\COMMON~1\COREAV~1\Engine\400~2.106\apcoauhook.dll
      // Non
      // C:\Vuze\Azureus.exe /user=nimp -l --alid=eb9589
      // RunDll32.exe C:\Progra~1\Panda Software\Panda Antivirus Pro\INSEXE.DLL,DisplayUserNotification 0
      // regsvr32.exe /s "C:\Program Files\Protector Plus\dblsprot.dll"
      // RunDll32.exe C:\Progra~1\Panda Software\Panda Antivirus Pro\INSEXE.DLL,  DisplayUserNotification 0  regsvr32.exe /s "C:\Program Files\Protector Plus\dblsprot.dll"
      // "C:\Program Files\Zoom Player MAX\zDefender.exe" -minimize

      // http://support.microsoft.com/kb/142868

      /*
VALEUR (= CHAÎNE DE REMPLACEMENT)		DESCRIPTION
%INETSRV%		\inetsrv\
%HOMEDRIVE%		lecteur C:
%LOCALAPPDATA%		\Documents and Settings\userprofile\Local Settings\Application Data
%LOGONSERVER%		\\logonservername.
%MSDEV%			lecteur et répertoire contenant les fichiers binaires de l'outil MSDev, sans la barre oblique de fin.
%OS2LIBPATH%		composant système 16 bits du système d'exploitation Windows 2000.x.
%OS2_SHELL%		composant système 16 bits du système d'exploitation Windows 2000.x.
%HOMEPATH%		\Documents and Settings\UserName
%HOMESHARE%		\\ defaulthomepath [---userdata1---\homeshare]
%PATH%			the search path used by the command shell.
%PROCESSOR_ARCHITECTURE]	[x86]
%PROCESSOR_LEVEL]	[6]
%PROCESSOR_IDENTIFIER]	[x86 Family 6 Model 8 Stepping 1]
%PROCESSOR_REVISION]	[0801]
%PROMPT]		[$P$G]
%SAMBA]			[Smb.Mime Samba]
%SWROOT]		[URL liée à \Program Files\JavaSoft\Java Web Start\ sans http://localhost/ et sans caractère barre oblique de fin.]
%SYSTEM]		[System]
%SYSTEMDRIVE]		[C:]
%OS]			[Windows_NT]
%OS_HOST]		[WinNT]
%PATHEXT]		[.COM;.EXE;.BAT;.CMD;.VBS;.VBE;.JS;.JSE;.WSF;.WSH;.MSC]
%DUMPBASE]		[\Documents and Settings\default]
%PROGRAMFILES%		[C:\Program Files]
%PROGRAMFILES(X86)%	[C:\Program Files (x86)]
%PROGRAMW6432%		[C:\Program Files (x86)]
 */
      if (!sWorkingDirectory.EndsWith(@"\"))
        sWorkingDirectory += @"\";

      // Null or empty commands yield null; this check follows the working-directory fix above.
      if (sCommand == null || sCommand.Length < 1)
        return null;

      // Locate executable from a "normal" execution line
      int iPos;
      if (sCommand[0] == '"') {
        if (sCommand.Length < 2)
          return null;
        iPos = sCommand.IndexOf('"', 1);
        if (iPos == -1)
          return null;
        // A quoted command returns the text between the first pair of quotes, without testing that
        // the file exists.
        sCommand = sCommand.Substring(1, iPos - 1);

        if (bExpandVariables) {
          foreach (string[] lsSpec in Program.glsSpec)
            sCommand = sCommand.Replace(lsSpec[0], lsSpec[1]);
        }

        return sCommand;
      }

      // Locate executable from a RunOnce (which doesn't use quote), ex. rundll32.exe %systemroot%\system32\shell32.dll,SHOptimizeShortcuts
      sCommand = sCommand.TrimStart();

      // Special case, if we start with a backslash, supose %systemdrive% is forgetten
      if (sCommand.StartsWith(@"\"))
        sCommand = @"%SystemDrive%" + sCommand;

      // If relative path, let's concatenat working directory
      if (!sCommand.StartsWith("%")) {
        iPos = sCommand.IndexOf(':');
        // A colon at index 1 means a drive letter like "C:"; anything else is taken as relative
        // and prefixed with the working directory.
        if (iPos == -1 || iPos > 1)
          sCommand = sWorkingDirectory + sCommand;
      }

      if (bExpandVariables) {
        foreach (string[] lsSpec in Program.glsSpec)
          sCommand = sCommand.Replace(lsSpec[0], lsSpec[1]);
      }

      string sChainVerif = sCommand;
      // Trailing words are cut at spaces until an existing file remains, so "C:\Vuze\Azureus.exe
      // /user=x" ends as "C:\Vuze\Azureus.exe".
      while (!File.Exists(sCommand)) {
        iPos = sCommand.LastIndexOf(' ');
        if (iPos == -1) {
          sCommand = null;
          break;
        }

        sCommand = sCommand.Substring(0, iPos);
      }
      if (sCommand != null)
        return sCommand;

      // Search for .exe-terminated command line, ex. cmd.exe /c "sc config FlashPlayerUpdateService start= auto"
      string sLowChainVerif = sChainVerif.ToLower();
      // If no prefix exists on disk, the text up to the first ".exe" is kept, so "cmd.exe /c x"
      // gives "cmd.exe".
      iPos = sLowChainVerif.IndexOf(".exe");
      if (iPos > -1)
        return sChainVerif.Substring(0, iPos + 4).Trim();

      // Return raw command if all of our guessing give nothing
      return sChainVerif;
    }
  }
}

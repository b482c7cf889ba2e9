/*
 * Keeps one process's settings, locale strings and the paths of per-user files. LoadSettings reads
 * settings.conf beside the executable, then lays the per-user copy over it, and records in
 * gsConfSettings where the values came from so that WriteConfig() knows where to save them. The
 * GetSettings and SetSettings overloads store every type as text in the shared gdSettings
 * dictionary. LoadLangConfig merges language files into gdLang, which GetLocaleString and
 * ApplyLocaleStrings read. Path helpers stay inside the default profile folder beside the
 * executable in portable mode, and otherwise use the per-user application data folder, seeding it
 * from the default profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;

namespace CloseTheDoor {
  class lib_Config {
    /// <summary>
    /// Stays null until LoadLangConfig reads at least one line, and GetLocaleString then returns
    /// its defaults.
    /// </summary>
    Dictionary<string, string> gdLang;
    /// <summary>
    /// Set true only when a file whose name held the locale placeholder existed and was read.
    /// </summary>
    public bool gbLocaleLoaded;
    /// <summary>
    /// Computed once per process from the UI culture, for example "fr", and substituted into
    /// language file names.
    /// </summary>
    static string gsLocaleId = Application.CurrentCulture.TwoLetterISOLanguageName;

    /// <summary>
    /// Maps each setting key to its raw text. LoadSettings replaces the whole dictionary.
    /// </summary>
    Dictionary<string, string> gdSettings = new Dictionary<string, string>();
    /// <summary>
    /// Stays null until LoadSettings runs. WriteConfig() decides its target from this value.
    /// </summary>
    string gsConfSettings;

    string gsExecPath; // application's path
    /// <summary>
    /// The user data path cut to two version parts by the constructor, always ending in a
    /// backslash.
    /// </summary>
    string gsAppPath; // application settings' path

    public string gsDefaultConfSettings = "settings.conf";
    public string gsSettingKeyPortableMode = "portableMode";
    public string gsDefaultProfileDir = @"default\";
    public string gsDefaultComment = @"; This file is generated automatically.";
    public char gcDefaultSeparator = ';';


    public lib_Config() {
      // Register application and user settings' path
      gsExecPath = Path.GetDirectoryName(Application.ExecutablePath);
      if (!gsExecPath.EndsWith(@"\"))
        gsExecPath += @"\";

      // see http://stackoverflow.com/questions/4785370/location-of-user-config-settings
      gsAppPath = Application.UserAppDataPath;
      int iPos = gsAppPath.LastIndexOf('\\');
      if (iPos > -1) {
        iPos = gsAppPath.IndexOf('.', iPos);
        if (iPos > -1) {
          iPos = gsAppPath.IndexOf('.', iPos + 1); // cut butt up to the second dot (ex. when ReleasePath=X.X.X.X, butt's X.X.EXE_Url_rhexpauwmim11dodtjabymlsqybpbxg\7.5.2012.2); if developper path (ex. Debug500), the butt remains the same
          if (iPos > -1)
            gsAppPath = gsAppPath.Substring(0, iPos);
        }
      }
      // Callers concatenate file names directly onto this path, so the trailing backslash is
      // required.
      if (!gsAppPath.EndsWith(@"\"))
        gsAppPath += @"\";
    }
    
    /// <summary>
    /// Reads gdSettings, so every path helper gives different results before and after the settings
    /// are loaded.
    /// </summary>
    public bool IsPortableMode() {
      return GetSettings(gsSettingKeyPortableMode, false);
    }

    /* WRITE CONFIGURATION */
    public void WriteConfig(List<string[]> lsData, string sConfigFile, char cSeparator, string sHeader) { // primarily for splitted file, more memory efficient using List instead of Dict
      StreamWriter sw;

      sw = new StreamWriter(sConfigFile, false, Encoding.UTF8);
      if (sw != null) {
        if (sHeader.Length > 0)
          sw.WriteLine(sHeader);

        string sSeparator = cSeparator.ToString();
        foreach (string[] lsItem in lsData)
          sw.WriteLine(string.Join(sSeparator, lsItem));

        sw.Close();
      }
    }

    /// <summary>
    /// Reading splits at the first separator only, so values may contain the separator but keys may
    /// not.
    /// </summary>
    public void WriteConfig(Dictionary<string, string> dData, string sConfigFile, char cSeparator, string sHeader) {
      StreamWriter sw;

      sw = new StreamWriter(sConfigFile, false, Encoding.UTF8);
      if (sw != null) {
        if (sHeader.Length > 0)
          sw.WriteLine(sHeader);

        string sSeparator = cSeparator.ToString();
        foreach (string sKey in dData.Keys)
          sw.WriteLine(sKey + sSeparator + dData[sKey]);

        sw.Close();
      }
    }

    /// <summary>
    /// Always writes the default comment first, followed by each string as its own line.
    /// </summary>
    public void WriteConfig(string sConfigFile, List<string> lsDatas) {
      StreamWriter sw = new StreamWriter(sConfigFile, false, Encoding.UTF8);

      if (sw != null) {
        try {
          sw.WriteLine(gsDefaultComment);
          foreach (string sData in lsDatas)
            sw.WriteLine(sData);
        } finally {
          sw.Close();
        }
      }
    }

    public void WriteConfig(string sConfigFile) {
      WriteConfig(gdSettings, sConfigFile, gcDefaultSeparator, gsDefaultComment);
    }

    public void WriteConfig() {
      // write to user file if comes from install direct
      string sFilePath;
      // Settings read from beside the program are saved to the per-user copy instead, keeping the
      // install folder unmodified; the portable mode's copy in the profile folder is that copy.
      if (gsConfSettings.StartsWith(gsExecPath) && !gsConfSettings.StartsWith(gsExecPath + gsDefaultProfileDir)) {
        // For example, if gsConfSettings is gsExecPath + "settings.conf", this gives
        // "settings.conf", and UserAppDataFile turns it into the per-user path, copying the
        // default profile file there if none exists yet. LoadSettings must have run first, because
        // gsConfSettings is null until then.
        sFilePath = gsConfSettings.Substring(gsExecPath.Length);
        sFilePath = UserAppDataFile(sFilePath);
      } else
        sFilePath = gsConfSettings;

      WriteConfig(gdSettings, sFilePath, gcDefaultSeparator, gsDefaultComment);
    }

    /* READ CONFIGURATION */
    public List<string[]> ReadConfig(string sConfigFile, int nMinNumCol) {
      return ReadConfig(sConfigFile, nMinNumCol, gcDefaultSeparator);
    }

    /// <summary>
    /// A line is kept only if it has at least nMinNumCol columns and a non-empty first column. With
    /// ';' as the separator, the generated header "; This file..." splits into an empty first
    /// column, so it is dropped.
    /// </summary>
    public List<string[]> ReadConfig(string sConfigFile, int nMinNumCol, char cSeparator) {
      List<string[]> lsReturn = new List<string[]>();

      StreamReader sr = new StreamReader(sConfigFile, Encoding.UTF8);
      if (sr != null) {
        try {
          while (!sr.EndOfStream) {
            string[] lsColumns = sr.ReadLine().Split(cSeparator);

            if (lsColumns.Length >= nMinNumCol && lsColumns[0].Length > 0)
              lsReturn.Add(lsColumns);
          }
        } finally {
          sr.Close();
        }
      }

      return lsReturn;
    }

    /// <summary>
    /// Pairs each kept row with its 1-based line number as a boxed long. Skipped lines still
    /// advance the count, so the numbers match the lines in the file.
    /// </summary>
    public List<object[]> ReadConfigLine(string sConfigFile, int nMinNumCol, char cSeparator) {
      List<object[]> lsReturn = new List<object[]>();

      StreamReader sr = new StreamReader(sConfigFile, Encoding.UTF8);
      if (sr != null) {
        try {
          long nPos = 1;
          while (!sr.EndOfStream) {

            string[] lsColumns = sr.ReadLine().Split(cSeparator);

            if (lsColumns.Length >= nMinNumCol && lsColumns[0].Length > 0)
              lsReturn.Add(new object[] { nPos, lsColumns });

            nPos++;
          }
        } finally {
          sr.Close();
        }
      }

      return lsReturn;
    }

    public void ReadConfig(List<string[]> lsAppendToData, string sConfigFile, int nMinNumCol) {
      ReadConfig(lsAppendToData, sConfigFile, nMinNumCol, gcDefaultSeparator);
    }

    /// <summary>
    /// Appends to the caller's list instead of returning a new one, which lets LoadLangConfig
    /// collect several files in order.
    /// </summary>
    public void ReadConfig(List<string[]> lsAppendToData, string sConfigFile, int nMinNumCol, char cSeparator) {
      StreamReader sr = new StreamReader(sConfigFile, Encoding.UTF8);
      if (sr != null) {
        try {
          while (!sr.EndOfStream) {
            string[] lsColumns = sr.ReadLine().Split(cSeparator);

            if (lsColumns.Length >= nMinNumCol && lsColumns[0].Length > 0)
              lsAppendToData.Add(lsColumns);
          }
        } finally {
          sr.Close();
        }
      }
    }

    /// <summary>
    /// A line whose separator is missing or at index 0 is skipped, which drops ';' comments. The
    /// first occurrence of a key wins, and later duplicates in the same file are ignored.
    /// </summary>
    public Dictionary<string, string> ReadConfig(string sConfigFile, char cSeparator) {
      Dictionary<string, string> dReturn = new Dictionary<string, string>();

      StreamReader sr = new StreamReader(sConfigFile, Encoding.UTF8);
      if (sr != null) {
        try {
          while (!sr.EndOfStream) {
            string sLine = sr.ReadLine();

            int iPos = sLine.IndexOf(cSeparator);
            if (iPos <= 0)
              continue;

            string sKey = sLine.Substring(0, iPos);
            string sValue = sLine.Substring(iPos + 1);

            if (!dReturn.ContainsKey(sKey))
              dReturn.Add(sKey, sValue);
          }
        } finally {
          sr.Close();
        }
      }

      return dReturn;
    }

    /// <summary>
    /// Blank lines and lines starting with ';' are skipped, and the rest are returned unsplit.
    /// </summary>
    public List<string> ReadConfig(string sConfigFile) {
      List<string> lsReturn = new List<string>();

      StreamReader sr = new StreamReader(sConfigFile, Encoding.UTF8);
      if (sr != null) {
        try {
          while (!sr.EndOfStream) {
            string sLine = sr.ReadLine();

            if (sLine.Length == 0 || sLine.StartsWith(";"))
              continue;

            lsReturn.Add(sLine);
          }
        } finally {
          sr.Close();
        }
      }

      return lsReturn;
    }


    public string GetConfigFile() {
      return gsConfSettings;
    }
    

    /// <summary>
    /// The file beside the executable is read outside any try, so if it is missing or unreadable
    /// the call throws. It must be read before UserAppDataFile, because the portable mode check
    /// reads gdSettings.
    /// </summary>
    public void LoadSettings() {
      // General Settings
      gsConfSettings = gsExecPath + gsDefaultConfSettings;
      gdSettings = ReadConfig(gsConfSettings, gcDefaultSeparator);

      // User Settings
      Dictionary<string, string> dUserSettings = new Dictionary<string, string>();
      try {
        string sFilePath = UserAppDataFile(gsDefaultConfSettings); // valid even if portable mode is ON

        dUserSettings = ReadConfig(sFilePath, gcDefaultSeparator);
        // Reached only if the user file was read. Otherwise gsConfSettings keeps the install path,
        // and WriteConfig() redirects the save to the user copy.
        gsConfSettings = sFilePath;
      } catch {
        // configuration file may be invalid/dropped/missing, go on
      }

      // User values override the install values, and keys that exist only in the user file are
      // added.
      foreach (string sKey in dUserSettings.Keys) {
        if (gdSettings.ContainsKey(sKey))
          gdSettings[sKey] = dUserSettings[sKey];
        else
          gdSettings.Add(sKey, dUserSettings[sKey]);
      }
    }

    /// <summary>
    /// Replaces the settings with this one file, with no per-user overlay.
    /// </summary>
    public void LoadSettings(string sConfigFile) {
      gsConfSettings = sConfigFile;
      gdSettings = ReadConfig(sConfigFile, gcDefaultSeparator);
    }

    public Dictionary<string, string> Convert(List<string[]> lsDataToConvert) {
      Dictionary<string, string> dReturn = new Dictionary<string, string>();

      foreach (string[] lsItem in lsDataToConvert) {
        // A later value replaces an earlier one of the same key; lsItem must have at least two entries.
        dReturn[lsItem[0]] = lsItem[1];
      }

      return dReturn;
    }

    public List<string[]> Convert(Dictionary<string, string> dDataToConvert) {
      // http://stackoverflow.com/questions/4806277/c-array-declaration-using-arraythis-int-this-string-array?rq=1
      List<string[]> lsReturn = new List<string[]>();

      foreach (string sKey in dDataToConvert.Keys) {
        string[] lsItem = new string[] { sKey, dDataToConvert[sKey] };
        lsReturn.Add(lsItem);
      }

      return lsReturn;
    }


    public string GetSettings(string sValue, string sDefault) {
      if (gdSettings == null || !gdSettings.ContainsKey(sValue))
        return sDefault;

      return gdSettings[sValue];
    }
    
    /// <summary>
    /// Only the exact text "1" is true. "true", "yes" and unparsable text all give false.
    /// </summary>
    public bool GetSettings(string sValue, bool bDefault) {
      if (gdSettings == null || !gdSettings.ContainsKey(sValue))
        return bDefault;

      string sData = gdSettings[sValue];
      if (sData == "1")
        return true;

      return false;
    }

    public long GetSettings(string sValue, long nDefault) {
      if (gdSettings == null || !gdSettings.ContainsKey(sValue))
        return nDefault;

      long nReturn = 0;
      // Text that does not parse as a long returns the default rather than 0.
      if (!long.TryParse(gdSettings[sValue], out nReturn))
        return nDefault;

      return nReturn;
    }

    public int GetSettings(string sValue, int nDefault) {
      if (gdSettings == null || !gdSettings.ContainsKey(sValue))
        return nDefault;

      int nReturn = 0;
      if (!int.TryParse(gdSettings[sValue], out nReturn))
        return nDefault;

      return nReturn;
    }

    /// <summary>
    /// SetSettings writes the "u" pattern in UTC. A missing or unparsable value returns dDefault
    /// unconverted, while a parsed value is returned through ToLocalTime.
    /// </summary>
    public DateTime GetSettings(string sValue, DateTime dDefault) {
      if (gdSettings == null || !gdSettings.ContainsKey(sValue))
        return dDefault;

      DateTime dReturn = dDefault;
      if (!DateTime.TryParse(gdSettings[sValue], out dReturn))
        return dDefault;

      return dReturn.ToLocalTime();
    }

    /// <summary>
    /// Changes memory only. The value persists only when a WriteConfig overload runs later.
    /// </summary>
    public string SetSettings(string sValue, string sNewValue) {
      if (gdSettings.ContainsKey(sValue))
        gdSettings[sValue] = sNewValue;
      else
        gdSettings.Add(sValue, sNewValue);

      return sNewValue;
    }

    /// <summary>
    /// Booleans are written as "1" or "0" to match what GetSettings(string, bool) accepts.
    /// </summary>
    public bool SetSettings(string sValue, bool bNewValue) {
      string sNewStringValue;
      if(bNewValue == true)
        sNewStringValue = "1";
      else
        sNewStringValue = "0";

      SetSettings(sValue, sNewStringValue);

      return bNewValue;
    }

    public long SetSettings(string sValue, long nNewValue) {
      SetSettings(sValue, nNewValue.ToString());

      return nNewValue;
    }

    public int SetSettings(string sValue, int nNewValue) {
      SetSettings(sValue, nNewValue.ToString());

      return nNewValue;
    }
    
    public DateTime SetSettings(string sValue, DateTime dNewValue) {
      SetSettings(sValue, dNewValue.ToUniversalTime().ToString("u")); // convert to universal time, so can be re-readable format, adding Z

      return dNewValue;
    }

    /// <summary>
    /// A missing item shows up in the UI as the key wrapped in a marker rather than as an empty
    /// text.
    /// </summary>
    public string GetLocaleString(string sItem) {
      return GetLocaleString(sItem, "<missingLanguageItem:" + sItem + ">");
    }

    public string GetLocaleString(string sItem, string sDefaultValue) {
      if (gdLang == null || !gdLang.ContainsKey(sItem))
        return sDefaultValue;

      // A stored two-character backslash-n becomes a real line break.
      return gdLang[sItem].Replace(@"\n", "\n");
    }

    /// <summary>
    /// Placeholders ${1}, ${2} and so on take the parameters in order. A call with exactly one
    /// extra string binds to the (string, string) overload instead and treats it as the default
    /// value.
    /// </summary>
    public string GetLocaleString(string sItem, params string[] sParameters) {
      string sPhrase = GetLocaleString(sItem);

      if(sParameters != null) {
        for (int i = 0; i < sParameters.Length; i++)
          sPhrase = sPhrase.Replace("${" + (i+1) + "}", sParameters[i].Replace(@"\", @"\/"));
      }

      // http://stackoverflow.com/questions/9113538/actionscript-string-replace-n-with-n-etc
      sPhrase = sPhrase.Replace(@"\n", "\n");
      // "\0n" in a phrase is the escape for a literal backslash-n that should stay visible.
      sPhrase = sPhrase.Replace(@"\0n", @"\n");
      // The parameters' backslashes, masked so that they make no line break, come back last.
      if(sParameters != null)
        sPhrase = sPhrase.Replace(@"\/", @"\");

      return sPhrase;
    }

    /// <summary>
    /// Only menu items and buttons with non-empty text are translated, and each item's Name is the
    /// lookup key.
    /// </summary>
    public void ApplyLocaleStrings(params ToolStripItemCollection[] tsmiColl) {
      foreach (ToolStripItemCollection tsiColl in tsmiColl) {
        foreach (ToolStripItem tsi in tsiColl) {
          if (!(tsi is ToolStripMenuItem || tsi is ToolStripButton))
            continue;

          if (tsi.Text.Length == 0)
            continue;

          tsi.Text = GetLocaleString(tsi.Name);
        }
      }
    }

    /// <summary>
    /// Controls with empty text are left alone, and child controls are not visited.
    /// </summary>
    public void ApplyLocaleStrings(params Control[] ctrFormControl) {
      foreach (Control ctrControl in ctrFormControl) {
        if (ctrControl.Text.Length == 0)
          continue;

        ctrControl.Text = GetLocaleString(ctrControl.Name);
      }
    }

    /// <summary>
    /// Columns are keyed by Name. Columns with an empty header stay blank.
    /// </summary>
    public void ApplyLocaleStrings(params DataGridViewColumnCollection[] dgcDataGridColumns) {
      foreach (DataGridViewColumnCollection dcoCols in dgcDataGridColumns) {
        foreach (DataGridViewColumn dgcCol in dcoCols) {
          if (dgcCol.HeaderText.Length == 0)
            continue;

          dgcCol.HeaderText = GetLocaleString(dgcCol.Name);
        }
      }
    }

    public bool LoadLangConfig(string[] sConfFileLang) {
      return LoadLangConfig(sConfFileLang, "${LOCALE}", gcDefaultSeparator);
    }

    /// <summary>
    /// Files are read in array order, and Convert lets later lines override earlier keys, so
    /// default files should come before the locale file. For example "lang.${LOCALE}.conf" becomes
    /// "lang.fr.conf". Files that do not exist are skipped.
    /// </summary>
    public bool LoadLangConfig(string[] sConfFileLang, string sVarLocale, char cSeparator) {
      // default values are loaded first, then the locale's, the later ones overriding the former (same key)

      gbLocaleLoaded = false;
      
      List<string[]> lsLang = new List<string[]>();
      for (int i = 0; i < sConfFileLang.Length; i++) {
        int nDefault = 0;
        string sConfigFile = sConfFileLang[i];
        
        if (sConfigFile.IndexOf(sVarLocale) > -1) {
          nDefault = 1;
          sConfigFile = sConfigFile.Replace(sVarLocale, gsLocaleId);
        }

        if (File.Exists(sConfigFile)) {
          if (nDefault == 1)
            gbLocaleLoaded = true;

          // At least two columns are required, so Convert can always read a key and a value.
          ReadConfig(lsLang, sConfigFile, 2, cSeparator);
        }
      }

      // gdLang keeps its previous contents when nothing was read.
      if (lsLang.Count == 0) // failed to find a lang file for this locale, use internal lang defaults
        return false;

      gdLang = Convert(lsLang);
      return true;
    }


    /// <summary>
    /// Adds %NAME% to value pairs in enumeration order. A SecurityException stops the loop and
    /// keeps the pairs added so far.
    /// </summary>
    public void AddEnvironment(ref List<string[]> lsReturn) {
      try {
        foreach (System.Collections.DictionaryEntry de in Environment.GetEnvironmentVariables()) {
          string[] lsEnv = new string[] { "%" + de.Key + "%", (string)de.Value };
          lsReturn.Add(lsEnv);
        }
      } catch (System.Security.SecurityException) {
      }
    }

    /// <summary>
    /// Adds ${Name} to path pairs. Enum names that share a value each get their own entry with the
    /// same path.
    /// </summary>
    public void AddSpecialFolders(ref List<string[]> lsReturn) {
      // lsReturn represent all mapping so far, ex. %SYSTEMROOT% or %SYSTEMDRIVE%
      
      foreach (string sSpecialFolderName in Enum.GetNames(typeof(Environment.SpecialFolder))) {
        string sVariable;
        try {
          sVariable = Environment.GetFolderPath((Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), sSpecialFolderName));
          // I need to parse since some are preceded by number (ex. System = 37)

          string[] lsSpec = new string[] { "${" + sSpecialFolderName + "}", sVariable };
          lsReturn.Add(lsSpec);
        } catch (System.Security.SecurityException) {
          // safe ignore when GetFolderPath raise a [SecurityException]
        }
      }
    }

    public void AddLocaleStrings(ref List<string[]> lsReturn) {
      // lsReturn represent all mapping so far, ex. %SYSTEMROOT% or %SYSTEMDRIVE%

      foreach (string sItemName in gdLang.Keys) {
        // Adds a ${lang:key} pair for each loaded item. gdLang must be loaded first.
        string[] lsSpec = new string[] { "${lang:" + sItemName + "}", gdLang[sItemName] };
        lsReturn.Add(lsSpec);
      }
    }

    
    /* User Preferences */

    public string UserAppDataFile(string sFile) {
      return UserAppDataPrepare(sFile, false, false);
    }

    public bool ReplaceWithDefaultFile(string sFile) {
      return ReplaceWithDefault(sFile, false);
    }

    public string UserAppDataDirectory(string sFile) {
      return UserAppDataPrepare(sFile, true, false);
    }

    public bool ReplaceWithDefaultDirectory(string sFile) {
      return ReplaceWithDefault(sFile, true);
    }

    /// <summary>
    /// Forces the default profile copy over the user copy. Returns whether the two paths differ
    /// when compared case-insensitively, so in portable mode it returns false because both resolve
    /// to the same file.
    /// </summary>
    public bool ReplaceWithDefault(string sFile, bool bIsDirectory) {
      string sPathDefaultFile = gsExecPath + gsDefaultProfileDir + sFile;
      string sPathUserFile = UserAppDataPrepare(sFile, bIsDirectory, true);

      return sPathDefaultFile.ToLower() != sPathUserFile.ToLower(); // is file overwriteable
    }

    public string LocateSettingsFile(string sFile) {
      return LocateSettings(sFile, false);
    }

    public string LocateSettingsDirectory(string sDirectory) {
      return LocateSettings(sDirectory, true);
    }

    /// <summary>
    /// Unlike UserAppDataPrepare, this only builds a path and never creates folders or copies
    /// files.
    /// </summary>
    public string LocateSettings(string sFile, bool bIsDirectory) {
      if (Path.IsPathRooted(sFile))
        return sFile; // weird path, still let's transmit it, it may fails anyway but it's not our concern

      if (IsPortableMode())
        return gsExecPath + gsDefaultProfileDir + sFile;

      return gsAppPath + sFile;
    }

    /// <summary>
    /// A path starting with a backslash, or with ":\" at index 1, is treated as absolute and
    /// returned unchanged.
    /// </summary>
    public string UserAppDataPrepare(string sFile, bool bIsDirectory, bool bForceReplace) {
      if (sFile.StartsWith(@"\") || (sFile.Length > 2 && sFile.Substring(1, 2) == @":\"))
        return sFile; // on path use as such, even it's out of our constraints

      if (IsPortableMode()) // We stay within the directory, no writes to user directory
        return gsExecPath + gsDefaultProfileDir + sFile;

      string sFilePath = gsAppPath + sFile;
      if (bIsDirectory) {
        if (!Directory.Exists(sFilePath) || bForceReplace) {
          // ensure that path to our directory exist
          Directory.CreateDirectory(Path.GetDirectoryName(sFilePath));

          string sSourceDir = gsExecPath + gsDefaultProfileDir + sFile;
          if (Directory.Exists(sSourceDir)) {
            Directory.CreateDirectory(sFilePath);
            // Only the top-level files of the default directory are copied, not its subfolders.
            foreach (string sPath in Directory.GetFiles(sSourceDir))
              File.Copy(sPath, sFilePath + @"\" + Path.GetFileName(sPath), true);
          }
        }
      } else {
        if (!File.Exists(sFilePath) || bForceReplace) {
          // ensure that path to our file exist
          string sFileDir = sFilePath.Substring(0, sFilePath.LastIndexOf('\\') + 1);
          Directory.CreateDirectory(sFileDir);

          string sSourceFile = gsExecPath + gsDefaultProfileDir + sFile;
          if (File.Exists(sSourceFile) || bForceReplace) {
            File.Copy(sSourceFile, sFilePath, true);
          }
        }
      }

      return sFilePath;
    }

    /* Application Preferences */
    public string GetAppFilePath(string sFilename) {
      // Relative names resolve beside the executable, not against the current directory.
      if (Path.IsPathRooted(sFilename))
        return sFilename;

      return gsExecPath + sFilename;
    }

    public string GetLocaleId() {
      return gsLocaleId;
    }

    /// <summary>
    /// Counts every process with the same name, including this one, so any other process with that
    /// name also makes this return false.
    /// </summary>
    public bool IsUniqueInstance() {
      Process oProcess = Process.GetCurrentProcess();

      return (Process.GetProcessesByName(oProcess.ProcessName).Length == 1);
    }
  }
}

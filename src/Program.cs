/*
 * Starts the Windows Forms application and holds helpers that forms share. Static fields build the
 * config, log, web and CSV helpers; Main calls Init, which loads settings, sets the log path,
 * creates the authoring helper and loads the language files. Main then refuses a second instance
 * unless settings allow it, and runs Form1. Init also fills glsSpec with token/replacement pairs,
 * which GetContextMenu later applies to user-defined menu entries, so Init must run first. The
 * remaining helpers copy tool strip items, append configured context menu items and open one URL
 * per grid row built from a template.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;

using System.Management;
using System.Web;
using System.Windows.Forms.VisualStyles;
namespace CloseTheDoor {
    static class Program {

        // Assistants
        public static lib_Log gLibLog = new lib_Log();
        /// <summary>
        /// Static initializers run in textual order, so this field must stay above gLibFileCsv,
        /// which receives it in its constructor; moved below, that constructor would get null.
        /// </summary>
        public static lib_Config gLibConfig = new lib_Config();
        /// <summary>
        /// Each entry is a pair: index 0 is the token to find, index 1 its replacement. It stays
        /// null until Init runs, and GetContextMenu loops over it, so calling that method earlier
        /// throws.
        /// </summary>
        public static List<string[]> glsSpec = null;

        // Variables
        public static string gsAppDesc = Application.ProductName + " v" + Application.ProductVersion;
        public static string gsSimpleOsVersion = lib_Conversion.GetSimpleOsVersion(Environment.OSVersion);

        /// <summary>
        // Global Webservices
        ///</summary>
        public static lib_Web gLibWeb = new lib_Web();
        /// <summary>
        /// Shared by all forms; built by Init once the settings are loaded, since it reads the update
        /// interval from them.
        /// </summary>
        public static lib_Authoring gLibAuthoring;
        public static lib_FileCsv gLibFileCsv = new lib_FileCsv(gLibConfig);

        /// <summary>
        /// Main function that create application
        /// </summary>
        [STAThread]
        static void Main() {

            try {
                Init();
            } catch (Exception e) {
                // Without log and language, the program cannot be started
                gLibLog.CatchError("Fatal error", e);
                return;
            }

            try {
                // Short-circuit evaluation means the instance check only runs when multiple
                // instances are not allowed; the setting defaults to false.
                if (!gLibConfig.GetSettings("allowMultipleInstances", false) && !gLibConfig.IsUniqueInstance()) {
                    MessageBox.Show(gLibConfig.GetLocaleString("errAlreadyRunning"), gsAppDesc, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                Application.EnableVisualStyles();
                // SetCompatibleTextRenderingDefault must be called before the first window is
                // created, so both calls stay ahead of new Form1().
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            } catch (Exception e) {
                gLibLog.CatchError(gLibConfig.GetLocaleString("errGeneralFatalError"), e);
            }
        }

        // Initialisation
        #region Initialisation
        private static void Init() {
            // Settings come first because the log file name, the disableLog flag and the
            // languageFile list are all read from them.
            gLibConfig.LoadSettings();
            // The log path is resolved into the user data folder before ActivateLogging runs
            // below.
            lib_Log.gsLogFile = gLibConfig.UserAppDataFile(lib_Log.gsLogFile);
            gLibAuthoring = new lib_Authoring(gLibConfig, gLibWeb, "closethedoor", 561350, 2277260);

            // Start logging if allowed by settings
            if (!gLibConfig.GetSettings("disableLog", false)) {
                gLibLog.ActivateLogging();
            }

            // Load language file
            string[] sConfigFiles = gLibConfig.GetSettings("languageFile", string.Empty).Split(';');
            // The list is rebuilt here from environment variables and special folders, so the
            // language file paths can contain those tokens.
            glsSpec = new List<string[]>();
            gLibConfig.AddEnvironment(ref glsSpec);
            gLibConfig.AddSpecialFolders(ref glsSpec);

            // Every pair is applied to every path, in list order, so the output of one replacement
            // can still be matched by a later token; paths are then resolved to full paths in the
            // next loop.
            foreach (string[] lsSpec in glsSpec) {
                for (int j = 0; j < sConfigFiles.Length; j++) {
                    sConfigFiles[j] = sConfigFiles[j].Replace(lsSpec[0], lsSpec[1]);
                }
            }
            for (int j = 0; j < sConfigFiles.Length; j++) {
                sConfigFiles[j] = gLibConfig.GetAppFilePath(sConfigFiles[j]);
            }

            // The thrown exception reaches Main's first catch, which logs it with a fixed English
            // text and exits, since no locale strings are available yet.
            if (sConfigFiles.Length == 0 || !gLibConfig.LoadLangConfig(sConfigFiles)) {
                throw new Exception("No language file has been found.");
            }
            // Locale entries are appended after the environment and folder pairs, so in later
            // substitution loops they are applied last.
            gLibConfig.AddLocaleStrings(ref glsSpec);
        }
        #endregion

        #region Class Tools
        // Functions (Program)
        public static void ExceptionMsg(Exception ex) {
            // Logs with the localized general message; SearchTheWeb uses this so one failed launch
            // does not stop the others.
            gLibLog.CatchError(gLibConfig.GetLocaleString("errGeneralManagedError"), ex);
        }

        public delegate void delegateTsmiClick(object sender, EventArgs e);

        /// <summary>
        /// Builds new item instances, leaving the source collection untouched. Menu items keep only
        /// Text, Name and Tag and get the click handler when one is given; separators become fresh
        /// separators; any other item type throws NotImplementedException.
        /// </summary>
        public static ToolStripItem[] CopyItems(ToolStripItemCollection tsiCollection, delegateTsmiClick dOnClick) {
            ToolStripItem[] tsiCopy = (ToolStripItem[]) Array.CreateInstance(typeof(ToolStripItem), tsiCollection.Count);
            int i = 0;
            foreach (ToolStripItem tsi in tsiCollection) {
                if (tsi is ToolStripMenuItem) {
                    ToolStripMenuItem tsmiItem = new ToolStripMenuItem(tsi.Text);
                    tsmiItem.Name = tsi.Name;
                    tsmiItem.Tag = tsi.Tag;
                    if (dOnClick != null) {
                        tsmiItem.Click += new EventHandler(dOnClick);
                    }
                    tsiCopy[i] = tsmiItem;
                } else if (tsi is ToolStripSeparator) {
                    tsiCopy[i] = new ToolStripSeparator();
                } else {
                    throw new NotImplementedException();
                }
                i++;
            }

            return tsiCopy;
        }

        /// <summary>
        /// User defined menu item list for main context menus
        /// </summary>
        public enum eContextMenuConf {
            Url,
        }

        /// <summary>
        /// The sConfigKeyItems setting lists ids separated by ';'. For each id, the setting
        /// "contextMenuItem" + id holds ';'-separated parameters, with the Url at index 0. For
        /// example, "Search;Wiki" reads contextMenuItemSearch and contextMenuItemWiki.
        /// </summary>
        public static void GetContextMenu(string sConfigKeyItems, string sToolStripMenuItemName, ContextMenuStrip cmsFormCommands, delegateTsmiClick dOnClick) {
            List<ToolStripItem> lMenuItem = new List<ToolStripItem>();

            // The above are added only if the list isn't empty.
            if (cmsFormCommands.Items.Count > 0) {
                lMenuItem.Add(new ToolStripSeparator());
            }

            // Adding user defined buttons
            string[] sContextMenuItems = gLibConfig.GetSettings(sConfigKeyItems, string.Empty).Split(';');
            // Splitting an empty setting yields one empty string, so this test skips the whole
            // block when nothing is configured.
            if (sContextMenuItems.Length > 1 || sContextMenuItems[0].Length > 0) {
                // Get number of parameters that should be in the line
                int nParam = Enum.GetNames(typeof(eContextMenuConf)).Length;
                string[] sParam;
                string sConfigKeyItem;
                ToolStripMenuItem tsmiItem;

                foreach (string sContextMenuItem in sContextMenuItems) {
                    sConfigKeyItem = "contextMenuItem" + sContextMenuItem;
                    string sLine = gLibConfig.GetSettings(sConfigKeyItem, string.Empty);
                    sParam = sLine.Split(';');
                    // With one enum member, nParam is 1. A missing per-item setting splits into
                    // one empty field and still passes, giving an empty Url.
                    if (sParam.Length < nParam) {
                        continue;
                    }

                    // The label starts as a ${lang:...} token and goes through the same glsSpec
                    // replacements as the parameters; if no pair matches, the raw token text is
                    // shown.
                    sConfigKeyItem = "${lang:" + sConfigKeyItem + "}";
                    foreach (string[] spec in glsSpec) {
                        for (int j = 0; j < sParam.Length; j++) {
                            sParam[j] = sParam[j].Replace(spec[0], spec[1]);
                        }
                        sConfigKeyItem = sConfigKeyItem.Replace(spec[0], spec[1]);
                    }

                    // All user items get the same Name, so they differ only by Text and by the Url
                    // held in Tag.
                    tsmiItem = new ToolStripMenuItem(sConfigKeyItem);
                    tsmiItem.Name = sToolStripMenuItemName;
                    tsmiItem.Tag = sParam[(int) eContextMenuConf.Url];
                    if (dOnClick != null) {
                        tsmiItem.Click += new EventHandler(dOnClick);
                    }

                    lMenuItem.Add(tsmiItem);
                }
            }

            cmsFormCommands.Items.AddRange(lMenuItem.ToArray());
            cmsFormCommands.PerformLayout();
        }

        /// <summary>
        /// The string only has to contain "://" somewhere; it is then handed to Process.Start as
        /// is.
        /// </summary>
        public static void SearchTheWeb(string sUrl) {
            if (sUrl.IndexOf("://") == -1) {
                throw new Exception(gLibConfig.GetLocaleString("errNotAnUrl"));
            }

            Process.Start(sUrl);
        }

        // User by right-click on file list
        public delegate Dictionary<string, object> delegateGetVariables(DataGridViewRow dgvRow);

        /// <summary>
        /// For each row, dGetVariables supplies name-to-value pairs; each value is cast to string,
        /// so a non-string value throws. A quoted placeholder "${key}" is replaced first, with the
        /// value wrapped in quotes if it holds a space or '.', then encoded. For example, "my
        /// file.txt" becomes %22my+file.txt%22. Bare ${key} gets the encoded value alone. The
        /// quoted form must go first, or the bare replacement would consume its inside and leave
        /// stray quotes.
        /// </summary>
        public static void SearchTheWeb(string sUrlTemplate, List<DataGridViewRow> lDgRow, delegateGetVariables dGetVariables) {
            if (sUrlTemplate.IndexOf("://") == -1) {
                throw new Exception(gLibConfig.GetLocaleString("errNotAnUrl"));
            }

            List<string> lsUrl = new List<string>();

            string sUrl;
            Dictionary<string, object> dSpecVariables;
            foreach (DataGridViewRow dgvRow in lDgRow) {
                sUrl = sUrlTemplate;
                dSpecVariables = dGetVariables(dgvRow);
                foreach (string key in dSpecVariables.Keys) {
                    string sVariable = "${" + key + "}";
                    string sValue = (string) dSpecVariables[key];
                    string sQuotedValue = sValue;
                    if (sQuotedValue.IndexOf(' ') > -1 || sQuotedValue.IndexOf('.') > -1) {
                        sQuotedValue = "\"" + sQuotedValue + "\"";
                    }
                    sUrl = sUrl.Replace("\"" + sVariable + "\"", HttpUtility.UrlEncodeUnicode(sQuotedValue));
                    sUrl = sUrl.Replace(sVariable, HttpUtility.UrlEncodeUnicode(sValue));
                }
                // Collapsing repeated plus signs
                while (sUrl.IndexOf("++") > -1) {
                    // A single Replace pass leaves runs behind ("a+++b" becomes "a++b"), hence the
                    // loop until "a+b".
                    sUrl = sUrl.Replace("++", "+");
                }

                // Rows that produce the same URL open it only once, in order of first appearance.
                if (!lsUrl.Contains(sUrl)) {
                    lsUrl.Add(sUrl);
                }
            }

            foreach (string url in lsUrl) {
                try {
                    Process.Start(url);
                } catch (Exception e) {
                    ExceptionMsg(e);
                }
            }
        }
        #endregion
    }
}

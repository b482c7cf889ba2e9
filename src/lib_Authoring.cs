/*
 * Builds links to the application's project site, fills a Help menu with items that open those
 * links or local text files, and checks the site for a newer release or a translation. Settings
 * and localized strings come from the config object given to the constructor, and pages are
 * fetched through the web object. A startup check runs only when it is enabled and the stored
 * last-check time is older than the configured interval. That check runs on a new thread and stays
 * silent when nothing is found. The Help menu's update item runs the same check on the calling
 * thread and reports when no update exists.
 */
using System;
using System.Linq;

using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.IO;

namespace CloseTheDoor
{
	class lib_Authoring      // v0.2.1-rc (2015.10.04)
	{
		/// <summary>
		/// Product name and version, used as the caption of the update dialogs and as the start of
		/// the window title.
		/// </summary>
		static string gsAppDesc =
			Application.ProductName +
			" v" + Application.ProductVersion;
		
		/// <summary>
		/// Setting keys read and written through the config object: whether to check at startup,
		/// the number of days between checks, and the time of the last recorded check.
		/// </summary>
		const string gsConfUpdateCheckAtStartUp = "updateCheckAtStartUp";
		const string gsConfUpdateIntervalDays = "updateIntervalDays";
		const string gsConfUpdateLastCheck = "updateLastCheck";

		/// <summary>
		/// Keys of localized strings for the two update prompts, the offer to enable startup
		/// checks, and the no-update message.
		/// </summary>
		const string gsLangConfirmUpdateAtStartUp = "confirmUpdateAtStartUp";
		const string gsLangConfirmUpdateMain = "confirmUpdateMain";
		const string gsLangConfirmUpdateLanguage = "confirmUpdateLanguage";
		const string gsLangMsgUpdateNoneAvailable = "msgUpdateNoneAvailable";

		private string gsSfProjectName;	// e.g. "closethedoor"
		/// <summary>
		/// Numeric project ids; a value of 0 counts as not set and makes the donate or bug-report
		/// link null.
		/// </summary>
		private int gnSfGroupId;
		private int gnSfAtId;
		private lib_Config gLibConfig;
		private lib_Web gLibWeb;

		//---

		private int gnCheckInterval;

		/// <summary>
		/// Keeps the collaborators and project ids. The check interval is read once here, with 15
		/// days as the default, so a later change to that setting only affects a new instance.
		/// </summary>
		public lib_Authoring(lib_Config libConfig, lib_Web libWeb, string sProjectName, int nGroupId, int nAtId)
		{
			gLibConfig = libConfig;
			gLibWeb = libWeb;
			
			gsSfProjectName = sProjectName;
			gnSfGroupId = nGroupId;
			gnSfAtId = nAtId;

			gnCheckInterval = gLibConfig.GetSettings(gsConfUpdateIntervalDays, 15);
		}

		#region public string Get*()

		/// <summary>
		/// Returns null when no project name was given. The URL ends with a slash, which
		/// CheckForApplicationUpdate relies on when it appends "files/".
		/// </summary>
		public string GetSfProjectPage()
		{
			if (gsSfProjectName == null)
			{
				return null;
			}

			return "http://sourceforge.net/projects/" + gsSfProjectName + "/";
		}

		public string GetSfSupportPage()
		{
			if (gsSfProjectName == null)
			{
				return null;
			}

			return "http://sourceforge.net/projects/" + gsSfProjectName + "/support";
		}

		public string GetSfDonatePage()
		{
			if (gnSfGroupId == 0)
			{
				return null;
			}

			return "https://sourceforge.net/donate/index.php?group_id=" + gnSfGroupId;
		}

		/// <summary>
		/// Needs both ids to be nonzero; if either is 0 the result is null.
		/// </summary>
		public string GetSfReportBugPage()
		{
			if ((gnSfGroupId== 0) || (gnSfAtId == 0))
			{
				return null;
			}

			return "https://sourceforge.net/tracker/?func=add&group_id=" + gnSfGroupId + "&atid=" + gnSfAtId;
		}

		/// <summary>
		/// Unlike the other links this never returns null; the mail subject carries the product
		/// name and version.
		/// </summary>
		public string GetSfAuthorEmail()
		{
			return "mailto:pelsalin@users.sourceforge.net?subject=" + Application.ProductName + " v" + Application.ProductVersion;
		}

		public string GetSfAuthorPage()
		{
			return "http://sourceforge.net/users/pelsalin";
		}

		#endregion public string Get*()

		//---

		delegate void delegateHelpMenuTsmiClicked(object sender, EventArgs e);

		/// <summary>
		/// The title is product and version, then the message if it is not empty, then the project
		/// page. For example, the message "Idle" gives "&lt;name&gt; v&lt;ver&gt; - Idle -
		/// &lt;project page&gt;". With no project name the page is null, which concatenates as
		/// empty, so the title ends in " - ".
		/// </summary>
		public void UpdateTitle(Form frm, string sMessage)		// v0.2.1-rc
		{
			string sHeader;
			sHeader = gsAppDesc;
			if (string.IsNullOrEmpty(sMessage) == false)
			{
				sHeader += " - " + sMessage;
			}
			frm.Text = sHeader + " - " + GetSfProjectPage();
		}

		#region public void UpdatesCheck_*()

		public void UpdatesCheck_StartingApp()		// v0.2.1-rc
		{
			// If check is not authorized: ignore this check
			if (gLibConfig.GetSettings(gsConfUpdateCheckAtStartUp, false) == false)
			{
				return;
			}

			// If new check is too early: ignore this check
			DateTime dtDefault;
			// The threshold is now minus the interval. With 15 days, a last check 10 days ago
			// compares later (result 1) and the check is skipped, while one 20 days ago compares
			// earlier and the check proceeds. When the setting yields the default passed here, the
			// values are equal (0) and the check runs.
			dtDefault = DateTime.Now.AddDays(-gnCheckInterval);
			DateTime dtLastCheck;
			dtLastCheck = gLibConfig.GetSettings(gsConfUpdateLastCheck, dtDefault);
			int nReturn;
			nReturn = DateTime.Compare(dtLastCheck, dtDefault);
			if (nReturn >= 1)
			{
				return;
			}

			CheckForUpdates(true);
		}

		private void CheckForUpdates(bool bQuiet)		// v0.2.1-rc 
		{
			// Quiet requests start a new thread with a boxed true, so the caller returns without
			// waiting for the web fetches.
			if (bQuiet)
			{
				Thread pThread = new Thread(CheckForUpdateThreaded);
				pThread.Start(true);
				return;
			}

			// For a manual check with startup checks disabled, the user is offered to enable them
			// first. The answer does not affect whether this check runs.
			if (gLibConfig.GetSettings(gsConfUpdateCheckAtStartUp, false) == false)
			{
				string sMsg;
				sMsg = gLibConfig.GetLocaleString(gsLangConfirmUpdateAtStartUp);
				if (MessageBox.Show(sMsg, gsAppDesc, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
				{
					gLibConfig.SetSettings(gsConfUpdateCheckAtStartUp, true);
				}
			}
			CheckForUpdateThreaded(false);	// v0.2.1-rc
		}

		/// <summary>
		/// Takes an object so it can serve as a thread start. An application update is offered
		/// first. A translation is looked up only when no newer application was found and the
		/// config reports no locale loaded.
		/// </summary>
		private void CheckForUpdateThreaded(object oParameter)			// v0.2.1-rc
		{
			try
			{
				bool bQuiet;
				bQuiet = (bool)oParameter;
				
				bool bUpdateNeeded;
				bUpdateNeeded = true;

				// Ask if newer main application is needed
				string sLatest, sUrlDownload;
				if (CheckForApplicationUpdate(out sLatest, out sUrlDownload))
				{
					// Cancel leaves before the check time is stored, so the next startup check
					// with checks enabled asks again.
					if (MessageBox.Show(gLibConfig.GetLocaleString(gsLangConfirmUpdateMain), gsAppDesc, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.Cancel)
					{
						return;
					}
					// Opens the download URL with the shell's default handler.
					Process.Start(sUrlDownload);
					bUpdateNeeded = false;
				}

				// Ask if translation needs to be updated
				if (bUpdateNeeded)
				{
					if (gLibConfig.gbLocaleLoaded == false)
					{
						sUrlDownload = GetLatestTranslation();
						if (sUrlDownload != null)
						{
							if (MessageBox.Show(gLibConfig.GetLocaleString(gsLangConfirmUpdateLanguage), gsAppDesc, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.Cancel)
							{
								return;
							}
							Process.Start(sUrlDownload);
							bUpdateNeeded = false;
							return;
						}
					}
				}

				// Reached when no update was found or after the application download was opened.
				// The check time is stored and the config written.
				gLibConfig.SetSettings(gsConfUpdateLastCheck, DateTime.Now);
				gLibConfig.WriteConfig();

				// If a new update was provided, don't say anything
				if (bUpdateNeeded == false)
				{
					return;
				}

				// If quiet request, don't say anything
				if (bQuiet)
				{
					return;
				}

				// If no update available: inform the user
				MessageBox.Show(gLibConfig.GetLocaleString(gsLangMsgUpdateNoneAvailable),gsAppDesc, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception ex)
			{
				// Failures, including fetch errors, go to Program.ExceptionMsg instead of
				// propagating. On the worker thread an escaping exception would end the process.
				Program.ExceptionMsg(ex);
			}
		}

		/// <summary>
		/// Scrapes the project page for the first link under its "files/" path and takes the folder
		/// that precedes the file name as the latest version. For example,
		/// "&lt;page&gt;files/v1.2.0/app.zip/download" gives the download URL
		/// "&lt;page&gt;files/v1.2.0/app.zip/download" and sLatest "v1.2.0".
		/// </summary>
		private bool CheckForApplicationUpdate(out string sLatest, out string sUrlDownload)		// v0.2.1-rc
		{
			sLatest = null;
			sUrlDownload = null;

			// Construct URL where to look into
			string sSfProjectPage;
			sSfProjectPage = GetSfProjectPage();
			if (sSfProjectPage == null)
			{
				return false;
			}

			// Fetch the main page
			string sHtml;
			sHtml = gLibWeb.FetchUrl(sSfProjectPage);

			// Find the most recent download link
			int nStart = sHtml.IndexOf(sSfProjectPage + "files/");
			if (nStart == -1)
			{
				return false;
			}

			int nEnd;
			nEnd = sHtml.IndexOf("/download", nStart);
			if (nEnd == -1)
			{
				return false;
			}
			string sHref = sHtml.Substring(nStart, nEnd - nStart);
			sUrlDownload = sHref + "/download";
			// The link is rejected when it does not form an absolute http or https URL.
			if (IsWebUrl(sUrlDownload) == false)
			{
				sUrlDownload = null;
				return false;
			}
			// The last two slashes of the href bracket the version folder; the start index is then
			// moved past the earlier slash.
			nEnd = sHref.LastIndexOf('/');
			if (nEnd == -1)
			{
				return false;
			}
			nStart = sHref.LastIndexOf('/',nEnd-1);
			if (nEnd == -1)
			{
				return false;
			}
			nStart++;
			sLatest = sHref.Substring(nStart, nEnd - nStart);

			// Compare version
			string sCurrent;
			sCurrent = "v" + Application.ProductVersion;
			int nReturn;
			// Numbers are compared as numbers, so "v1.10" is newer than "v1.9"; a version that
			// isn't only numbers is compared as text.
			Version vCurrent, vLatest;
			if (Version.TryParse(Application.ProductVersion, out vCurrent) && Version.TryParse(sLatest.TrimStart('v'), out vLatest))
				nReturn = vCurrent.CompareTo(vLatest);
			else
				nReturn = String.Compare(sCurrent, sLatest);
			// Equal or newer current versions mean no update. For example, current 1.2.0 against
			// latest v1.2.1 gives -1 and the method returns true.
			if (nReturn >= 0)
			{
				return false;
			}
			
			return true;
		}

		// v0.2.1-rc
		private string GetLatestTranslation()
		{
			// Looks for a language file for the current culture in the RSS feed of this version's
			// translations folder. Returns the first matching link, or null.
			if (gsSfProjectName == null)
			{
				return null;
			}

			// The language can't be downloaded from main website;
			//	the language files are not present into the 'files' page of the application.
			// Let's use, instead, the RSS feed of the specific translation folder
			string sVersion, sContainerFolder;
			sVersion = "v" + Application.ProductVersion;
			sContainerFolder = "https://sourceforge.net/api/file/index/project-name/" + gsSfProjectName + "/path/" + sVersion + "%252Fadditional translations/rss";
			
			// Construct the pattern to identify the lines to extract
			string sLookingFor; 
			// The match uses the two-letter culture code, e.g. "/language-fr.conf." for French.
			// Links are lowercased before matching, so case in the feed does not matter.
			sLookingFor = "/language-"+ Application.CurrentCulture.TwoLetterISOLanguageName.ToLower()+ ".conf.";
			
			// Fetch the RSS feed
			string sRss;
			sRss= gLibWeb.FetchUrl(sContainerFolder);

			// Extract the DOWNLOAD links which match
			string sValue;
			int nStart, nEnd;
			nStart = -1;
			// Each pass finds the next "<link>", skips its 6 characters, and reads up to
			// "</link>". Null is returned when no link remains or a link is not closed.
			for (;;)
			{
				nStart = sRss.IndexOf("<link>", nStart+1);
				if (nStart == -1)
				{
					return null;
				}
				
				nEnd = sRss.IndexOf("</link>", nStart);
				nStart += 6;
				if (nEnd == -1)
				{
					return null;
				}
				sValue = sRss.Substring(nStart,nEnd-nStart);
				string sLowValue; 
				sLowValue = sValue.ToLower();
				if ((sLowValue.IndexOf(sLookingFor) > -1) && IsWebUrl(sValue))
				{
					return sValue;
				}
				// 7 is the length of "</link>"; the next search starts one character after this.
				nStart = nEnd+7;
			}
		}

		/// <summary>
		/// Accepts only absolute URIs whose scheme is http or https, so relative paths, mailto and
		/// file URIs give false.
		/// </summary>
		private static bool IsWebUrl(string sUrl)
		{
			Uri uri;
			if (Uri.TryCreate(sUrl, UriKind.Absolute, out uri) == false)
			{
				return false;
			}
			return (uri.Scheme == Uri.UriSchemeHttp) || (uri.Scheme == Uri.UriSchemeHttps);
		}

		#endregion public void UpdatesCheck_*()

		#region public void HelpMenu_*()

		/// <summary>
		/// Appends three groups of items, adding a separator before the first group only when the
		/// collection already has items. Each link or file item is checked while it is built. A
		/// missing local file, a link without "://" or "mailto:", or a null link throws from here.
		/// </summary>
		public void HelpMenu_AddItems(ToolStripItemCollection tsiCollection)		// v0.2.1
		{
			if (tsiCollection.Count > 0)
			{
				// Add a space to the previous menus
				tsiCollection.Add(new ToolStripSeparator());
			}
				
			// Manage source code version
			tsiCollection.Add(HelpMenu_AddItem("tsmiHelpWebsite", false, GetSfProjectPage()));
			tsiCollection.Add(HelpMenu_AddItem("tsmiHelpLicense", true, "license.txt"));
			tsiCollection.Add(HelpMenu_AddItem("tsmiHelpDonate", false, GetSfDonatePage()));
			tsiCollection.Add(HelpMenu_AddItem("tsmiHelpOtherProjects", false, GetSfAuthorPage()));
			
			// Manage bug report link
			tsiCollection.Add(new ToolStripSeparator());
			tsiCollection.Add(HelpMenu_AddItem("tsmiHelpRequestSupport", false, GetSfSupportPage()));
			tsiCollection.Add(HelpMenu_AddItem("tsmiHelpReportBug", false, GetSfReportBugPage()));
			// Items built with a handler and no tag also get no tooltip.
			tsiCollection.Add(HelpMenu_AddItem("tsmiHelpCheckUpdate", HelpMenuClicked_UpdatesCheck, null, null));
			tsiCollection.Add(HelpMenu_AddItem("tsmiHelpChangesLog", true, "changeslog.txt"));	// v0.2.1-rc

			// i18n related
			tsiCollection.Add(new ToolStripSeparator());
			tsiCollection.Add(HelpMenu_AddItem("tsmiHelpHowToTranslate", HelpMenuClicked_HowToTranslate, null, null));
			tsiCollection.Add(HelpMenu_AddItem("tsmiHelpReadMe", true, "readme.txt"));
			tsiCollection.Add(HelpMenu_AddItem("tsmiHelpContactAuthors", false, GetSfAuthorEmail()));
		}

		/// <summary>
		/// For an app file, the name is resolved to its full path and must exist; otherwise the
		/// text must look like a URL or mailto. The tooltip shows the location as given, e.g.
		/// "license.txt" rather than the full path.
		/// </summary>
		private ToolStripMenuItem HelpMenu_AddItem(string sItemName, bool bIsAppFile, string sResourceLocation)
		{
			object oRecipient;
			if (bIsAppFile)
			{
				// Check if the specified file exist
				string sFilePath;
				sFilePath = gLibConfig.GetAppFilePath(sResourceLocation);
				if (File.Exists(sFilePath) == false)
				{
					throw new Exception("'" + sResourceLocation + "' is missing (" + sItemName + ")");
				}
				oRecipient = sFilePath;
			}
			else
			{
				// Check the specified URL contain at least '://' or starts with 'mailto:'
				if ((sResourceLocation.IndexOf("://") == -1) && (sResourceLocation.StartsWith("mailto:") == false))
				{
					throw new Exception("'" + sResourceLocation + "' is not an URL (" + sItemName + ")");
				}
				oRecipient = sResourceLocation;
			}
			return HelpMenu_AddItem(sItemName, HelpMenuClicked_OpenResource, oRecipient, sResourceLocation); 
		}

		/// <summary>
		/// The Tag set by HelpMenu_AddItem holds the path or URL, which is opened with the shell's
		/// default handler.
		/// </summary>
		private void HelpMenuClicked_OpenResource(object sender, EventArgs e)
		{
			ToolStripMenuItem tsiClicked;
			tsiClicked = (ToolStripMenuItem)sender;
			string sFileOrUrl;
			sFileOrUrl = (string)tsiClicked.Tag;
			Process.Start(sFileOrUrl);
		}

		private void HelpMenuClicked_UpdatesCheck(object sender, EventArgs e)
		{
			CheckForUpdates(false);		// v0.2.1-rc
		}

		/// <summary>
		/// Shows the localized translation instructions with the locale id filled in, then opens
		/// translate.txt from the application folder.
		/// </summary>
		private void HelpMenuClicked_HowToTranslate(object sender, EventArgs e)
		{
			string[] lsMsgParam;
			lsMsgParam = new string[]{Program.gLibConfig.GetLocaleId()};
			MessageBox.Show(Program.gLibConfig.GetLocaleString("msgTranslate", lsMsgParam),Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
			Process.Start(Program.gLibConfig.GetAppFilePath("translate.txt"));
		}

		/// <summary>
		/// The caption is the localized string whose key is the item name. A null handler leaves
		/// the item with no click action.
		/// </summary>
		private ToolStripMenuItem HelpMenu_AddItem(string sItemName, delegateHelpMenuTsmiClicked dHelpMenuTsmiClicked, object oTag, string sToolTipText)
		{
			ToolStripMenuItem tsi;
			tsi = new ToolStripMenuItem(gLibConfig.GetLocaleString(sItemName));
			if (dHelpMenuTsmiClicked != null)
			{
				tsi.Click += new System.EventHandler(dHelpMenuTsmiClicked);
			}
			tsi.Tag = oTag;
			tsi.ToolTipText = sToolTipText;
			return tsi;
		}

		#endregion public void HelpMenu_*()
	}
}

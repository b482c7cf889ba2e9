/*
 * Shows the network endpoints returned by libDllIp.GetAllConnections in a read-only grid, one row
 * per connection, and runs actions on the rows the user selects. The constructor localizes the
 * menus, builds the Tools, Commands and Websites menus from configuration and fills the grid
 * without a dialog; Shown then runs the update check and may show the summary. Menu and
 * context-menu clicks are posted with BeginInvoke and then dispatched by the clicked item's Name.
 * RefreshNetInfos fills gdIfEndpoints and SummaryDialog reads it. The row actions read cell values
 * by column name, so those names must match the designer's columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CloseTheDoor
{
	public partial class Form1 : Form
	{

		/// <summary>
		/// Read once, when the form is created, with true as the default; both the Shown handler
		/// and a non-quiet refresh check it.
		/// </summary>
		bool gbShowSummaryDialog = Program.gLibConfig.GetSettings("showSummaryDialog", true);

		public Form1()
		{
			InitializeComponent();

			Program.gLibConfig.ApplyLocaleStrings(mspMain.Items, tsmiTitleFile.DropDownItems, tsmiTitleHelp.DropDownItems, cmsDgvListening.Items);
			Program.gLibConfig.ApplyLocaleStrings(dgvListening.Columns);
			Program.gLibAuthoring.UpdateTitle(this, null);

			// This runs before the Selection menu is filled, so the copy made below also includes
			// the endpoint URL items added here.
			Program.GetContextMenu("endpointsUrl", "tsmiEndPointUrl", cmsDgvListening, ContextMenuItem_Click);

			GetToolStripButtons("Tool", "tsmiCommand", tsmiTitleTools);
			GetToolStripButtons("Command", "tsmiCommand", tsmiTitleCommands);
			GetToolStripButtons("Website", "tsmiCommand", tsmiTitleWebsites);

			tsmiTitleSelection.DropDownItems.AddRange(Program.CopyItems(cmsDgvListening.Items, ContextMenuItem_Click));

			Program.gLibAuthoring.HelpMenu_AddItems(tsmiTitleHelp.DropDownItems);

			mspMain.PerformLayout();	// to get the right height for the menu

			// Quiet refresh: no summary here, because Form1_Shown shows it after the update check.
			RefreshNetInfos(true);
		}

		private void Form1_Shown(object sender, EventArgs e)
		{
			Program.gLibAuthoring.UpdatesCheck_StartingApp();

			if (gbShowSummaryDialog)
			{
				SummaryDialog();
			}
		}


		/// <summary>
		/// Builds one drop-down menu from configuration. "menuItems"+key+"s" (e.g.
		/// "menuItemsTools") lists button names separated by ';', and "-" stands for a separator.
		/// Each name has its own setting, "tsmi"+key+name, whose first field is an option from 0 to
		/// 3. Any button whose setting fails a check is skipped.
		/// </summary>
		private void GetToolStripButtons(string sConfigKeyItems, string sToolStripMenuItemName, ToolStripMenuItem tsmiItemsOwner)
		{
			List<ToolStripItem> oDropDownItemsList = new List<ToolStripItem>();

			string[] sButtonNames = Program.gLibConfig.GetSettings("menuItems" + sConfigKeyItems + "s", string.Empty).Split(new char[] { ';' });

			// Splitting an empty setting gives one empty string, so this check treats it as "no
			// buttons".
			if ((sButtonNames.Length > 1) || (sButtonNames[0].Length > 0))
			{
				// The number of eButtonConf members (3) is the minimum number of fields a program
				// button needs.
				int nButtonConfSize = Enum.GetNames(typeof(eButtonConf)).Length;
				foreach (string sButtonName in sButtonNames)
				{
					ToolStripItem oToolStripItem;
					if (sButtonName == "-")
					{
						oToolStripItem = new ToolStripSeparator();
					}
					else
					{
						string sButtonConfKey = "tsmi" + sConfigKeyItems + sButtonName;
						string sButtonConf = Program.gLibConfig.GetSettings(sButtonConfKey, string.Empty);

						int nextSepIndex = sButtonConf.IndexOf(';');
						string sButtonOption;
						if (nextSepIndex == -1)
						{
							// With no ';', the option is the whole setting, and
							// Substring(nextSepIndex + 1) below, with index 0, keeps the whole
							// setting as the rest.
							sButtonOption = sButtonConf;
						}
						else
						{
							sButtonOption = sButtonConf.Substring(0, nextSepIndex);
						}

						int nButtonOption = 0;
						if ((!int.TryParse(sButtonOption, out nButtonOption))
							|| (nButtonOption < 0) || (nButtonOption > 3))
						{
							continue;
						}

						object oButtonConfs;
						sButtonConf = sButtonConf.Substring(nextSepIndex + 1);

						switch (nButtonOption)
						{
							// Option 3 keeps only the number as its Tag, so clicking the item runs
							// nothing.
							case 3:
								oButtonConfs = nButtonOption;
								break;

							case 2:	// url of website button
								if (sButtonConf.IndexOf("://") == -1)
								{
									continue;
								}
								oButtonConfs = sButtonConf;
								break;

							// Options 0 and 1: the full setting is split again, option included,
							// so the indexes match eButtonConf. Example: "0;app.exe;/a" gives
							// ["0","app.exe","/a"], which has 3 fields and is accepted if app.exe
							// exists after the glsSpec replacements.
							default: // strings of program button
								if (sButtonConf.Length == 0)
								{
									continue;
								}

								string[] sSubConfs = Program.gLibConfig.GetSettings(sButtonConfKey, string.Empty).Split(new char[] { ';' });
								if (sSubConfs.Length < nButtonConfSize)
								{
									continue;
								}

								// Each glsSpec entry replaces its first string with its second in
								// every field, before the existence check on the executable.
								foreach (string[] sTxtSpec in Program.glsSpec)
								{
									for (int s = 0; s < sSubConfs.Length; s++)
									{
										sSubConfs[s] = sSubConfs[s].Replace(sTxtSpec[0], sTxtSpec[1]);
									}
								}

								if (!File.Exists(sSubConfs[(int)eButtonConf.Executable]))
								{
									continue;
								}
								oButtonConfs = sSubConfs;
								break;
						}

						// The menu text is a "${lang:...}" placeholder built from the setting key,
						// passed through the same glsSpec replacements.
						sButtonConfKey = "${lang:" + sButtonConfKey + "}";
						foreach (string[] sTxtSpec in Program.glsSpec)
						{
							sButtonConfKey = sButtonConfKey.Replace(sTxtSpec[0], sTxtSpec[1]);
						}
						oToolStripItem = new ToolStripMenuItem(sButtonConfKey);

						// Every generated item gets the same Name, so MenuStripItemClicked sends
						// them all to the "tsmiCommand" branch and tells them apart by Tag.
						oToolStripItem.Name = sToolStripMenuItemName;
						oToolStripItem.Tag = oButtonConfs;
						oToolStripItem.Click += MenuStripItem_Click;
					}

					oDropDownItemsList.Add(oToolStripItem);
				}
			}

			// A separator is added before the generated items only when the menu already has
			// items.
			if (tsmiItemsOwner.DropDownItems.Count > 0)
			{
				tsmiItemsOwner.DropDownItems.Add(new ToolStripSeparator());
			}
			tsmiItemsOwner.DropDownItems.AddRange(oDropDownItemsList.ToArray());
		}


		private void MenuStripItem_Click(object sender, EventArgs e)
		{
			try
			{
				ToolStripMenuItem oClicked = (ToolStripMenuItem)sender;
				// Posts the work to the form's message queue, so it runs after this Click handler
				// has returned; exceptions thrown by the posted call are caught in
				// MenuStripItemClicked.
				BeginInvoke(new delegateMenuStripItemClicked(MenuStripItemClicked), oClicked);
			}
			catch (Exception ex)
			{
				Program.ExceptionMsg(ex);
			}
		}

		private void MenuStripItemClicked(ToolStripMenuItem tsmiClicked)
		{
			try
			{
				// Designer items are matched by their own names; every button built by
				// GetToolStripButtons arrives here as "tsmiCommand".
				switch (tsmiClicked.Name)
				{
					case "tsmiRefresh":
						RefreshNetInfos(false);
						break;

					case "tsmiSummaryDialog":
						SummaryDialog();
						break;

					case "tsmiCommand":
						object oButtonTag = tsmiClicked.Tag;
						// A string[] Tag comes from a program button and a string from a website
						// button; the number of an option 3 button does nothing.
						if (oButtonTag is string[])
						{
							RunButtonCommandInfos((string[])oButtonTag);
						}
						else if (oButtonTag is string)
						{
							Program.SearchTheWeb((string)oButtonTag);
						}
						break;

					case "tsmiQuit":
						Close();
						break;

					case "tsmiExportResults":
						ExportResults();
						break;
				}
			}
			catch (Exception ex)
			{
				Program.ExceptionMsg(ex);
			}
		}

		private void ContextMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				ToolStripMenuItem oClicked = (ToolStripMenuItem)sender;
				BeginInvoke(new delegateMenuStripItemClicked(ContextMenuItemClicked), oClicked);
			}
			catch (Exception ex)
			{
				Program.ExceptionMsg(ex);
			}
		}

		private void ContextMenuItemClicked(ToolStripMenuItem tsmiClicked)
		{
			try
			{
				// The selected rows are taken once, before dispatch, and every action receives the
				// same list.
				List<DataGridViewRow> lDgRow = lib_FileCsv.GetSelectedRows(dgvListening);

				switch (tsmiClicked.Name)
				{
					case "tsmiEndPointUrl":
						// Endpoint URL items carry their URL template in Tag; GetVariables is
						// handed over to supply the values for each selected row.
						Program.SearchTheWeb((string)tsmiClicked.Tag, lDgRow, GetVariables);
						break;

					case "tsmiLocateExecutable":
						LocateProcess(lDgRow);
						break;

					case "tsmiTerminateProcess":
						TerminateProcess(lDgRow);
						break;

					case "tsmiServicesDetails":
						ShowServicesDetails(lDgRow);
						break;
				}
			}
			catch (Exception ex)
			{
				Program.ExceptionMsg(ex);
			}
		}


		/// <summary>
		/// sConf is the field array built by GetToolStripButtons, so Options parses as 0 or 1 here.
		/// Option 1 runs the command through lib_Shell.RunDosCommand and option 0 starts the
		/// executable directly. Only Win32Exception is handled here; any other exception reaches
		/// the catch in MenuStripItemClicked.
		/// </summary>
		private void RunButtonCommandInfos(string[] sConf)
		{
			int nConfType = int.Parse(sConf[(int)eButtonConf.Options]);
			string sExec = sConf[(int)eButtonConf.Executable];
			string sArgs = sConf[(int)eButtonConf.Arguments];

			try
			{
				if (nConfType == 1)
				{	// run as a DOS command
					lib_Shell.RunDosCommand(sExec, sArgs);
				}
				else
				{
					System.Diagnostics.Process.Start(sExec, sArgs);
				}
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				Program.ExceptionMsg(ex);
			}
		}

		/// <summary>
		/// Applies the glsSpec replacements to each command string, then starts the first one with
		/// the second as its arguments.
		/// </summary>
		private void RunShellProgram(string[] sCommand)
		{
			string[] sCmdStrings = new string[2];
			for (int i = 0; i < sCommand.Length; i++)
			{
				sCmdStrings[i] = sCommand[i];
				foreach (string[] sTxtSpec in Program.glsSpec)
				{
					sCmdStrings[i] = sCmdStrings[i].Replace(sTxtSpec[0], sTxtSpec[1]);
				}
			}
			System.Diagnostics.Process.Start(sCmdStrings[0], sCmdStrings[1]);
		}


		/// <summary>
		/// Builds the named values for one row: PROTOCOL, PORT as text, WINDOWS, PROCESSNAME and
		/// SERVICES. The system PID gets the fixed name "System" instead of the grid's localized
		/// text.
		/// </summary>
		private Dictionary<string, object> GetVariables(DataGridViewRow dgvRow)
		{
			Dictionary<string, object> oRet = new Dictionary<string, object>();

			oRet.Add("PROTOCOL", dgvRow.Cells["colProtocol"].Value);
			oRet.Add("PORT", dgvRow.Cells["colIpPort"].Value.ToString());
			oRet.Add("WINDOWS", Program.gsSimpleOsVersion);

			int nPid = (int)dgvRow.Cells["colProcessId"].Value;
			if (nPid == libDllIp.gnPidSystem)
			{
				oRet.Add("PROCESSNAME", "System");
			}
			else
			{
				oRet.Add("PROCESSNAME", dgvRow.Cells["colProcessName"].Value);
			}

			string sServices = (string)dgvRow.Cells["colServices"].Value;
			string sRetServices = null;
			// No services gives an empty string and one service is used unchanged. Several are
			// trimmed and joined as an alternation: "A, B" becomes "(A|B)".
			if (sServices == null)
			{
				sRetServices = string.Empty;
			}
			else
			{
				string[] sServiceList = sServices.Split(new char[] { ',' });
				if (sServiceList.Length == 1)
				{
					sRetServices = sServiceList[0];
				}
				else
				{
					foreach (string sService in sServiceList)
					{
						string sServiceName = sService.TrimStart();
						if (sRetServices == null)
						{
							sRetServices = "(" + sServiceName;
						}
						else
						{
							sRetServices += "|" + sServiceName;
						}
					}
					sRetServices += ")";
				}
			}
			oRet.Add("SERVICES", sRetServices);

			return oRet;
		}


		/// <summary>
		/// Each PID and each path is handled at most once. A failure on one row is shown and the
		/// loop goes on with the next row.
		/// </summary>
		private void LocateProcess(List<DataGridViewRow> lDgRow)
		{
			List<int> lnPidHandled = new List<int>();
			List<string> lsPathNameHandled = new List<string>();

			foreach (DataGridViewRow dgvRow in lDgRow)
			{
				try
				{
					int nPid = (int)dgvRow.Cells["colProcessId"].Value;
					if (lnPidHandled.Contains(nPid))
					{
						continue;
					}
					lnPidHandled.Add(nPid);
					if (nPid == libDllIp.gnPidSystem)
					{
						throw new Exception(Program.gLibConfig.GetLocaleString("errCantLocateSystem"));
					}

					string sPathName = (string)dgvRow.Cells["colPathName"].Value;
					// A null path means the executable of that row can't be located, so the row is
					// reported as an error.
					if (sPathName == null)
					{
						throw new Exception(Program.gLibConfig.GetLocaleString("errCantLocateProcessFile",
							(string)dgvRow.Cells["colProcessName"].Value,
							nPid.ToString()
						));
					}

					if (!lsPathNameHandled.Contains(sPathName))
					{
						lsPathNameHandled.Add(sPathName);
						lib_Shell.DocumentSelect(sPathName);
					}
				}
				catch (Exception ex)
				{
					Program.ExceptionMsg(ex);
				}
			}
		}

		private void TerminateProcess(List<DataGridViewRow> lDgRow)
		{
			List<int> lnPidHandled = new List<int>();

			foreach (DataGridViewRow dgvRow in lDgRow)
			{
				try
				{
					int nPid = (int)dgvRow.Cells["colProcessId"].Value;
					if (lnPidHandled.Contains(nPid))
					{
						continue;
					}
					lnPidHandled.Add(nPid);
					if (nPid == libDllIp.gnPidSystem)
					{
						throw new Exception(Program.gLibConfig.GetLocaleString("errCantTerminateSystem"));
					}

					// The process is looked up before the confirmation prompt, so a PID that no
					// longer exists fails here and is reported without asking.
					System.Diagnostics.Process oProcess = System.Diagnostics.Process.GetProcessById(nPid);

					string[] sArgs = {
						(string)dgvRow.Cells["colProcessName"].Value, nPid.ToString()
					};
					string sConfirm = Program.gLibConfig.GetLocaleString("confirmKillProcess", sArgs);
					// Cancel is the default button, and choosing it skips only this process.
					if (MessageBox.Show(sConfirm, Program.gsAppDesc, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2)
						== DialogResult.Cancel)
					{
						continue;
					}
					oProcess.Kill();
				}
				catch (Exception ex)
				{
					Program.ExceptionMsg(ex);
				}
			}
		}


		/// <summary>
		/// Returns the row's comma-separated service names with leading spaces trimmed. A row with
		/// no services throws the localized "errNotAService" message.
		/// </summary>
		private string[] GetServices(DataGridViewRow dgvRow, string sProcessName, int nPid)
		{
			string sServices = (string)dgvRow.Cells["colServices"].Value;
			if (sServices == null)
			{
				throw new Exception(Program.gLibConfig.GetLocaleString("errNotAService", sProcessName, nPid.ToString()));
			}

			string[] sServicesList = sServices.Split(new char[] { ',' });
			for (int i = 0; i < sServicesList.Length; i++)
			{
				sServicesList[i] = sServicesList[i].TrimStart();
			}

			return sServicesList;
		}

		/// <summary>
		/// Opens one modal Form2 for each distinct PID among the rows.
		/// </summary>
		private void ShowServicesDetails(List<DataGridViewRow> lDgRow)
		{
			List<int> lnPidHandled = new List<int>();
			foreach (DataGridViewRow dgvRow in lDgRow)
			{
				try
				{
					int nPid = (int)dgvRow.Cells["colProcessId"].Value;
					if (lnPidHandled.Contains(nPid))
					{
						continue;
					}
					lnPidHandled.Add(nPid);

					string sProtocolName = (string)dgvRow.Cells["colProtocol"].Value;
					string sPort = dgvRow.Cells["colIpPort"].Value.ToString();
					string sProcessName = (string)dgvRow.Cells["colProcessName"].Value;

					using (Form2 of2 = new Form2(sProtocolName, sPort, Program.gsSimpleOsVersion, sProcessName, nPid))
					{
						// GetServices can throw after Form2 is created; because the call is inside
						// the using block, the dialog is still disposed.
						of2.FeedServices(GetServices(dgvRow, sProcessName, nPid));

						of2.ShowDialog(this);
					}
				}
				catch (Exception ex)
				{
					Program.ExceptionMsg(ex);
				}
			}
		}


		/// <summary>
		/// Maps each displayed address to the number of rows that use it. It is rebuilt on every
		/// refresh, and SummaryDialog reads it.
		/// </summary>
		Dictionary<string, int> gdIfEndpoints;
		/// <summary>
		/// Clears the grid and adds one row per connection. Each connection has its own try, so an
		/// entry that fails is reported and the others are still added.
		/// </summary>
		private void RefreshNetInfos(bool bQuiet)
		{
			gdIfEndpoints = new Dictionary<string, int>();

			dgvListening.Rows.Clear();

			libDllIp.CONNECTION_INFO[] aConnections = libDllIp.GetAllConnections();
			foreach (var ci in aConnections)
			{
				try
				{
					string sPathName = ci.sPathName;
					string sProcessName;
					if (ci.nPid == libDllIp.gnPidSystem)
					{
						sProcessName = Program.gLibConfig.GetLocaleString("processNameSystem");
					}
					else
					{
						sProcessName = ci.sProcessName;
						if (sProcessName == null)
						{
							sProcessName = Program.gLibConfig.GetLocaleString("processNameUnknown");
						}
						else if (sPathName != null)
						{
							int nLastBSlashIndex = sPathName.LastIndexOf('\\');
							if (nLastBSlashIndex > -1)
							{
								sProcessName = sPathName.Substring(nLastBSlashIndex + 1);
							}
						}
					}

					System.Net.IPEndPoint ipEndPoint = ci.ipEndPoint;
					string sIpAddress = ipEndPoint.Address.ToString();

					// IPv6 addresses are bracketed, e.g. "::1" becomes "[::1]". An address equal
					// to libDllIp.gsIPv6Any first gets a "0" appended.
					if (ipEndPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
					{
						if (sIpAddress == libDllIp.gsIPv6Any)
						{
							sIpAddress += "0";
						}
						sIpAddress = "[" + sIpAddress + "]";
					}

					if (gdIfEndpoints.ContainsKey(sIpAddress))
					{
						gdIfEndpoints[sIpAddress] += 1;
					}
					else
					{
						gdIfEndpoints.Add(sIpAddress, 1);
					}

					string sProtocol = Enum.GetName(typeof(libDllIp.teProtocol), ci.eProtocol);
					// The values must stay in the designer's column order, from colIpAddress to
					// colDescription.
					object[] oValues = new object[] {
						sIpAddress,
						ipEndPoint.Port,
						sProtocol,
						sProcessName,
						ci.nPid,
						ci.sServices,
						sPathName,
						ci.sCompany,
						ci.sProductName,
						ci.sDescription,
					};

					dgvListening.Rows.Add(oValues);
				}
				catch (Exception ex)
				{
					Program.ExceptionMsg(ex);
				}
			}

			// The title counts every connection returned, while the summary counts the rows
			// actually added.
			Program.gLibAuthoring.UpdateTitle(this, lib_Conversion.Variable_ReplaceList(Program.gLibConfig.GetLocaleString("titleMainRefresh"), aConnections.Length));

			if (!bQuiet && gbShowSummaryDialog)
			{
				SummaryDialog();
			}
		}

		/// <summary>
		/// Joins one "msgIfRefresh" line per address with its count, then puts that text and the
		/// total row count into "msgRefreshDone".
		/// </summary>
		private void SummaryDialog()
		{
			string sDialogMsg = string.Empty;
			foreach (string sIpAddr in gdIfEndpoints.Keys)
			{
				sDialogMsg += lib_Conversion.Variable_ReplaceList(Program.gLibConfig.GetLocaleString("msgIfRefresh"), sIpAddr, gdIfEndpoints[sIpAddr]);
			}
			sDialogMsg = lib_Conversion.Variable_ReplaceList(Program.gLibConfig.GetLocaleString("msgRefreshDone"), sDialogMsg, dgvListening.Rows.Count);

			MessageBox.Show(sDialogMsg, Program.gsAppDesc, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		private void ExportResults()
		{
			object[] aArgsDefaultFileName = { Environment.MachineName };
			string sDefaultFileName = lib_Conversion.Variable_ReplaceList(Program.gLibConfig.GetLocaleString("exportDefaultFileNameMain"), aArgsDefaultFileName);

			// Grid column names in display order, including colPathName, which is hidden in the
			// grid.
			string[] sColumnNames = new string[] {
				"colIpAddress",
				"colIpPort",
				"colProtocol",
				"colProcessName",
				"colProcessId",
				"colServices",
				"colPathName",
				"colCompany",
				"colProductName",
				"colDescription"
			};
			Program.gLibFileCsv.ExportTable(dgvListening, sColumnNames, sDefaultFileName);
		}


		private void dgvListening_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
		{
			int nSelIndex = e.RowIndex;
			// RowIndex is -1 for the column header row.
			if (nSelIndex == -1)
			{	// click is on header
				return;
			}

			List<DataGridViewRow> lDgRow = new List<DataGridViewRow>();

			lDgRow.Add(dgvListening.Rows[nSelIndex]);

			ShowServicesDetails(lDgRow);
		}


		/// <summary>
		/// Signature that BeginInvoke uses for both deferred click handlers.
		/// </summary>
		private delegate void delegateMenuStripItemClicked(ToolStripMenuItem tsmiClicked);

		/// <summary>
		/// Field positions in a program button's setting; the member count is also the minimum
		/// number of fields.
		/// </summary>
		private enum eButtonConf : int
		{
			Options,
			Executable,
			Arguments
		}

	}
}

/*
 * Fills a grid with the services behind one process and lets the user stop, disable or uninstall
 * them, search the web for a row, or export the grid. The constructor stores the process context,
 * and FeedServices then adds the rows and sets the title. Buttons act on the checked rows and
 * close the form once the user confirms. Context-menu items act on the selected rows and leave the
 * form open. Menu clicks are queued with BeginInvoke, and ServicesStop does the actual service and
 * registry work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.ServiceProcess;
using Microsoft.Win32;

// ------------------------------------------------------------------
//  Description:   Window to display a list of services
// ------------------------------------------------------------------
namespace CloseTheDoor {
  public partial class Form2 : Form {
    /// <summary>
    /// Context values from the caller, reused by GetVariables for web-search placeholders and by
    /// ExportResults for the default file name.
    /// </summary>
    private string gsVarProtocol;
    private string gsVarPort;
    private string gsVarWindows;
    private string gsVarProcessName;
    private int gnVarPid;
    private delegate void delegateMenuStripItemClicked (ToolStripMenuItem tsmiClicked);

    /// <summary>
    /// Locale strings replace the placeholder texts set in InitializeComponent. GetContextMenu is
    /// given cmsDgvServices and ContextMenuItem_Click, so any item it adds is dispatched by name in
    /// ContextMenuItemClicked.
    /// </summary>
    public Form2 (string sVarProtocol, string sVarPort, string sVarWindows, string sVarProcessName, int nVarPid) {
      InitializeComponent();

      Program.gLibConfig.ApplyLocaleStrings (cmsDgvServices.Items, cmsSvcMain.Items);

      Program.gLibConfig.ApplyLocaleStrings (btnSrvcClose, btnSrvcStop, btnSrvcDisable, btnSrvcUninstall,
          btnSvcExportResults);

      Program.gLibConfig.ApplyLocaleStrings (dgvServices.Columns);


      this.Text              = Program.gsAppDesc;

      this.gsVarProtocol     = sVarProtocol;
      this.gsVarPort         = sVarPort;
      this.gsVarWindows      = sVarWindows;
      this.gsVarProcessName  = sVarProcessName;
      this.gnVarPid          = nVarPid;

      Program.GetContextMenu ("servicesUrl", "tsmiServiceUrl", this.cmsDgvServices, new Program.delegateTsmiClick (ContextMenuItem_Click));
    }

    /// <summary>
    /// Each name becomes a row of unchecked, name and display name. If building a row throws, the
    /// error is shown and that row is skipped. The title count still uses sService.Length, so 3
    /// names with one failure give 2 rows and a count of 3.
    /// </summary>
    public void FeedServices (string[] sService) {
      for (int i = 0; i < sService.Length; i++) {
        try {
          object[] asObj;
          using (ServiceController objService = new ServiceController (sService[i]))
            asObj = new object[] { false, sService[i], objService.DisplayName };

          dgvServices.Rows.Add (asObj);

        } catch (Exception e) {
          Program.ExceptionMsg (e);

        }
      }

      object[] asVar = { gsVarProcessName, gnVarPid, sService.Length };
      string sTmp = lib_Conversion.Variable_ReplaceList (Program.gLibConfig.GetLocaleString ("titleProcessServices"),
          asVar);
      // The separator is added only when the template produced text, so the title never ends in a
      // bare dash.
      if (sTmp.Length > 0) {
        sTmp = " - " + sTmp;
      }

      this.Text = Program.gsAppDesc + sTmp;
    }

#region "Buttons"

    /// <summary>
    /// Dispatches on the control's Name. ServicesStop returns true only when the user cancels,
    /// which keeps the form open. After a confirmed run the form closes even if single services
    /// failed, since those are reported inside the loop.
    /// </summary>
    private void Button_Click (object sender, EventArgs e) {
      try {
        Button btnSender       = (Button) sender;
        switch (btnSender.Name) {
          case "btnSrvcStop":
            if (ServicesStop (nLevel: 0, bButtonClicked: true)) return;
            Close();
            break;

          case "btnSrvcDisable":
            if (ServicesStop (nLevel: 1, bButtonClicked: true)) return;
            Close();
            break;

          case "btnSrvcUninstall":
            if (ServicesStop (nLevel: 2, bButtonClicked: true)) return;
            Close();
            break;

          case "btnSrvcClose":
            Close();
            break;

          case "btnSvcExportResults":
            ExportResults();
            break;
        }

      } catch (Exception ex) {
        Program.ExceptionMsg (ex);
      }
    }

    // --------------------  services stop  --------------------

    private List<string> GetServices (bool bButtonClicked) {
      // Buttons read the checkbox column of every row, while the context menu uses the selected
      // rows. Copying the rows into an array lets both paths share one loop.
      DataGridViewRow[] aDgRow;
      if (bButtonClicked) {
        aDgRow = (DataGridViewRow[]) Array.CreateInstance (typeof (DataGridViewRow), dgvServices.Rows.Count);
        dgvServices.Rows.CopyTo (aDgRow, 0);
      } else {
        aDgRow = lib_FileCsv.GetSelectedRows (dgvServices).ToArray();
      }

      List<string> asReturn = new List<string>();
      foreach (DataGridViewRow dgvRow in aDgRow) {
        // FeedServices adds every row with false, so this cast holds unless a cell's value has
        // been changed to something else.
        if (bButtonClicked && ! (bool) dgvRow.Cells ["colSvcSelected"].Value) continue;

        string sName = (string) dgvRow.Cells ["colServiceName"].Value;
        asReturn.Add (sName);
      }

      // When nothing qualifies, this throws instead of returning an empty list. The caller's catch
      // shows the message, and no confirmation dialog appears.
      if (asReturn.Count == 0) throw new Exception (Program.gLibConfig.GetLocaleString ("errNoServiceSelected"));

      return asReturn;
    }

    /// <summary>
    /// nLevel 0 stops, 1 stops and sets the service to disabled, and 2 or higher stops and deletes
    /// the service's registry key. Cancel is the default button, so pressing Enter does nothing
    /// harmful.
    /// </summary>
    private bool ServicesStop (int nLevel, bool bButtonClicked) {
      List<string> asServices = GetServices (bButtonClicked);

      MessageBoxIcon myIcon = MessageBoxIcon.Warning;
      // Fills the confirmation template, so services A and B give "A, B" and 2.
      object[] asVar = { string.Join (", ", asServices.ToArray()), asServices.Count };
      string         sMsg;
      if (nLevel < 1) {
        sMsg     = lib_Conversion.Variable_ReplaceList (Program.gLibConfig.GetLocaleString ("confirmStopServices"), asVar);
        myIcon   = MessageBoxIcon.Question;

      } else if (nLevel < 2) {
        sMsg     = lib_Conversion.Variable_ReplaceList (Program.gLibConfig.GetLocaleString ("confirmDisableServices"), asVar);

      } else {
        sMsg     = lib_Conversion.Variable_ReplaceList (Program.gLibConfig.GetLocaleString ("confirmUninstallServices"), asVar);
      }

      if (MessageBox.Show (sMsg, Program.gsAppDesc, MessageBoxButtons.OKCancel, myIcon, MessageBoxDefaultButton.Button2) == DialogResult.Cancel) return true;

      foreach (string sService in asServices) {
        ServiceController objService = null;
        try {
          // https://docs.microsoft.com/de-de/dotnet/api/system.serviceprocess.servicecontroller.servicename
          objService = new ServiceController (sService);
          // Stop is only requested when CanStop is true. ServiceController.Stop returns without
          // waiting for the Stopped state, so the registry change below can run while the service
          // is still shutting down.
          if (objService.CanStop) objService.Stop();

          if (nLevel < 1) continue;

          // Uses the controller's ServiceName, so the key path comes from the controller rather
          // than from the grid text.
          string sRegistryPath = "SYSTEM\\CurrentControlSet\\services\\" + objService.ServiceName;
          if (nLevel == 1) {
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey (sRegistryPath, true);
            try {
              // In the service registry configuration, a Start value of 4 means disabled.
              regKey.SetValue ("Start", 4);
            } finally {
              regKey.Close();
            }
          } else {
            Registry.LocalMachine.DeleteSubKeyTree (sRegistryPath);
          }

        } catch (Exception e) {
          // A failure for one service is shown, and the loop goes on with the next service.
          Program.ExceptionMsg (e);
        } finally {
          if (objService != null) objService.Dispose();
        }
      }

      return false;
    }

#endregion "Buttons"

    private void dgvServices_CellClick (object sender, DataGridViewCellEventArgs e) {
      // Only a click on the header cell of the checkbox column (column 0, row -1) toggles the
      // checks.
      if ((e.ColumnIndex != 0) || (e.RowIndex != -1)) return;
      if (dgvServices.Rows.Count == 0) return;

      // Title of first row clicked, toggle all checks
      bool bNewCheckVal = ! (bool) dgvServices.Rows [0].Cells ["colSvcSelected"].Value;
      foreach (DataGridViewRow dgvRow in dgvServices.Rows) dgvRow.Cells ["colSvcSelected"].Value = bNewCheckVal;

      // Makes a cell that is currently being edited show the new value.
      dgvServices.RefreshEdit();
    }

#region "Context Menu"

    private void MenuStripItem_Click (object sender, EventArgs e) {
      try {
        ToolStripMenuItem tsmiClicked = (ToolStripMenuItem) sender;

        // Defers the action until this click event has returned, so dialogs open after the menu
        // has closed.
        this.BeginInvoke (new delegateMenuStripItemClicked (MenuStripItemClicked), tsmiClicked);
      } catch (Exception ex) {
        Program.ExceptionMsg (ex);
      }
    }

    private void MenuStripItemClicked (ToolStripMenuItem tsmiClicked) {
      try {
        switch (tsmiClicked.Name) {
          case "tsmiSvcExportResults":
            ExportResults();
            break;
          default:
            break;
        }

      } catch (Exception ex) {
        Program.ExceptionMsg (ex);
      }
    }

    private void ContextMenuItem_Click (object sender, EventArgs e) {
      try {
        ToolStripMenuItem tsmiClicked = (ToolStripMenuItem) sender;

        this.BeginInvoke (new delegateMenuStripItemClicked (ContextMenuItemClicked), tsmiClicked);
      } catch (Exception ex) {
        Program.ExceptionMsg (ex);
      }
    }

    private void ContextMenuItemClicked (ToolStripMenuItem tsmiClicked) {
      try {
        // The selected rows are read when the action runs. These actions never close the form.
        List<DataGridViewRow>  lDgRow = lib_FileCsv.GetSelectedRows (dgvServices);
        switch (tsmiClicked.Name) {
          case "tsmiServiceUrl":
            // The item's Tag carries the search template, and GetVariables supplies the
            // placeholder values for each row.
            Program.SearchTheWeb ((string) tsmiClicked.Tag, lDgRow, GetVariables);
            break;

          case "tsmiServiceStop":
            if (ServicesStop (nLevel : 0, bButtonClicked: false)) return;
            break;

          case "tsmiServiceDisable":
            if (ServicesStop (nLevel : 1, bButtonClicked: false)) return;
            break;

          case "tsmiServiceUninstall":
            if (ServicesStop (nLevel : 2, bButtonClicked: false)) return;
            break;

          default:
            break;
        }

      } catch (Exception ex) {
        Program.ExceptionMsg (ex);
      }
    }
#endregion "Context Menu"

    private Dictionary<string, object> GetVariables (DataGridViewRow dgvRow) {
      Dictionary<string, object> tdVar = new Dictionary<string, object>();
      tdVar.Add ("PROTOCOL",    this.gsVarProtocol);
      tdVar.Add ("PORT",        this.gsVarPort);
      tdVar.Add ("WINDOWS",     this.gsVarWindows);

      // A PID equal to libDllIp.gnPidSystem is reported as "System" instead of the stored process
      // name.
      if (this.gnVarPid == libDllIp.gnPidSystem) {
        tdVar.Add ("PROCESSNAME", "System");
      } else {
        tdVar.Add ("PROCESSNAME", this.gsVarProcessName);
      }

      tdVar.Add ("SERVICES",    (string) dgvRow.Cells ["colServiceName"].Value);

      return tdVar;
    }

    /// <summary>
    /// The default file name is filled from the machine name, process name and PID. Only the name
    /// and label columns are exported, so the checkbox column is left out.
    /// </summary>
    private void ExportResults() {
      object[] asVar = { System.Environment.MachineName, gsVarProcessName, gnVarPid.ToString() };
      string sFileName = lib_Conversion.Variable_ReplaceList (Program.gLibConfig.GetLocaleString ("exportDefaultFileNameServices"), asVar);

      string[] asExportCols = { "colServiceName", "colServiceLabel" };
      Program.gLibFileCsv.ExportTable (this.dgvServices, asExportCols, sFileName);
    }
  }
}

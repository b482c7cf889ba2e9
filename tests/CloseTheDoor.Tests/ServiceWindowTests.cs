/*
 * Drives the services window opened from "Services details" on the main grid: the listing, stop,
 * disable, uninstall, tick and selection handling, the header toggle and the export. xUnit builds
 * a new instance for each test, so each test gets its own listening child, two services named with
 * a fresh prefix, and a main form. Dispose closes the form, kills the child if it is still running
 * and deletes whichever of the two service keys remain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CloseTheDoor.Tests {
  /// <summary>Each test registers services run by a child of its own and opens their window from the main one.</summary>
  public class ServiceWindowTests : IDisposable {
    const string gsKeys = @"SYSTEM\CurrentControlSet\services\";
    /// <summary>
    /// Eight hex digits from a new Guid, e.g. "ctd3f9a0b1c", keep each test's service names apart
    /// from those of other tests.
    /// </summary>
    readonly string gsPrefix = "ctd" + Guid.NewGuid().ToString("N").Substring(0, 8);
    readonly Process gpChild;
    readonly Form1 gfrmMain;

    public ServiceWindowTests() {
      int nPort;
      gpChild = Ui.Listener(out nPort);
      Ui.Service(gsPrefix + "a", Ui.CommandLine(gpChild));
      Ui.Service(gsPrefix + "b", Ui.CommandLine(gpChild));
      Ui.Init("showSummaryDialog;0");
      gfrmMain = Ui.Main();
    }

    public void Dispose() {
      gfrmMain.Close();
      if (!gpChild.HasExited) gpChild.Kill();
      // The existence check is needed because some tests delete a key themselves, and
      // DeleteSubKeyTree throws for a key that is missing.
      foreach (string sName in new[] { "a", "b" })
        if (Registry.LocalMachine.OpenSubKey(gsKeys + gsPrefix + sName) != null)
          Registry.LocalMachine.DeleteSubKeyTree(gsKeys + gsPrefix + sName);
    }

    /// <summary>Opens the services window of the child's rows, as "Services details" does, then answers as given.</summary>
    void OpenServices(params object[] aoAnswers) {
      Ui.Select(Ui.Rows(gfrmMain, gpChild.Id));
      Ui.Answer(aoAnswers);
      Ui.Click(Ui.ContextItem(gfrmMain, "cmsDgvListening", "tsmiServicesDetails"));
    }

    static DataGridView Grid(Form frm) {
      return (DataGridView)Ui.Get(frm, "dgvServices");
    }

    static void Tick(Form frm, params int[] anRows) {
      // Ticks a row by setting its check cell to true; anRows are row indexes in the grid.
      foreach (int n in anRows) Grid(frm).Rows[n].Cells["colSvcSelected"].Value = true;
    }

    static void Press(Form frm, string sButton) {
      ((Button)Ui.Get(frm, sButton)).PerformClick();
    }

    string Name(Form frm, int nRow) {
      return (string)Grid(frm).Rows[nRow].Cells["colServiceName"].Value;
    }

    int Start(string sName) {
      // Reads the Start value of the key; for a deleted key OpenSubKey gives null and this line
      // throws.
      return (int)Registry.LocalMachine.OpenSubKey(gsKeys + sName).GetValue("Start");
    }

    [Fact]
    public void ListsTheProcessServicesUntickedAndCloses() {
      string sShown = (string)Ui.Rows(gfrmMain, gpChild.Id)[0].Cells["colServices"].Value;
      bool bClosed = false;
      OpenServices((Action<Form>)(frm => {
        DataGridView dgv = Grid(frm);
        // The grid's order is expected to match the ", "-joined colServices text of the main row,
        // while 711 checks the names regardless of order.
        Assert.Equal(sShown.Split(new[] { ", " }, StringSplitOptions.None), dgv.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["colServiceName"].Value));
        Assert.Equal(new[] { gsPrefix + "a", gsPrefix + "b" }, dgv.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["colServiceName"].Value).OrderBy(s => s));
        Assert.All(dgv.Rows.Cast<DataGridViewRow>(), r => Assert.Equal("Test service " + r.Cells["colServiceName"].Value, r.Cells["colServiceLabel"].Value));
        Assert.All(dgv.Rows.Cast<DataGridViewRow>(), r => Assert.False((bool)r.Cells["colSvcSelected"].Value));
        Assert.EndsWith(" - " + gpChild.ProcessName + " (PID " + gpChild.Id + "): 2 services", frm.Text);
        Press(frm, "btnSrvcClose");
        // The close button is expected to hide the window.
        bClosed = !frm.Visible;
      }));
      Assert.True(bClosed);
      Assert.Empty(Ui.Shown);
    }

    [Fact]
    public void AProcessWithoutServicesAndAServiceGoneAreReported() {
      Registry.LocalMachine.DeleteSubKeyTree(gsKeys + gsPrefix + "b");
      int nRows = -1;
      // The first answer, OK, is for the error about the deleted service b; the window is still
      // expected to count 2 services while listing one row.
      OpenServices(DialogResult.OK, (Action<Form>)(frm => { nRows = Grid(frm).Rows.Count; Assert.EndsWith(": 2 services", frm.Text); frm.Close(); }));
      Assert.Equal(1, nRows);
      Assert.Equal("An error occurred.\n\nService " + gsPrefix + "b was not found on computer '.'.", Assert.Single(Ui.Shown));

      Ui.Shown.Clear();
      // A listener of the test process gives it a row on Refresh; stopping it right after the
      // Refresh leaves the row in the grid to be selected.
      System.Net.Sockets.TcpListener tcp = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse("127.0.0.2"), 0);
      tcp.Start();
      Ui.Click(Ui.Find(gfrmMain.MainMenuStrip.Items, "tsmiRefresh"));
      tcp.Stop();
      Ui.Select(Ui.Rows(gfrmMain, Process.GetCurrentProcess().Id));
      Ui.Click(Ui.ContextItem(gfrmMain, "cmsDgvListening", "tsmiServicesDetails"));
      // The test process runs no registered service, so a message instead of the window is
      // expected.
      Assert.EndsWith(" (PID " + Process.GetCurrentProcess().Id + ") runs no service.", Assert.Single(Ui.Shown));
    }

    [Fact]
    public void StopEndsTheTickedServiceProcessAfterConfirmingAndClosesOnlyThen() {
      string sTicked = null;
      bool bOpenAfterCancel = false, bOpenAfterOk = true;
      OpenServices((Action<Form>)(frm => {
        Tick(frm, 1);
        sTicked = Name(frm, 1);
        // The first Stop is answered with Cancel and must leave the window open; the second, with
        // OK, must close it, and both questions have the same text.
        Press(frm, "btnSrvcStop");
        bOpenAfterCancel = frm.Visible;
        Press(frm, "btnSrvcStop");
        bOpenAfterOk = frm.Visible;
      }), DialogResult.Cancel, DialogResult.OK);
      Assert.True(bOpenAfterCancel);
      Assert.False(bOpenAfterOk);
      Assert.Equal(new[] { "Stop 1 service: " + sTicked + "?", "Stop 1 service: " + sTicked + "?" }, Ui.Shown);
      Assert.True(gpChild.WaitForExit(5000));
      // Start is expected to stay 2 after a plain stop, unlike disable at 764, which sets 4.
      Assert.Equal(2, Start(sTicked));
    }

    [Fact]
    public void DisableAlsoSetsStartToFourAndUninstallDeletesTheKey() {
      OpenServices((Action<Form>)(frm => { Tick(frm, 0, 1); Press(frm, "btnSrvcDisable"); }), DialogResult.OK);
      // The question is expected to list the services in the order the main row's colServices
      // gives them.
      Assert.Equal("Stop and disable 2 services: " + string.Join(", ", Ui.Rows(gfrmMain, gpChild.Id)[0].Cells["colServices"].Value.ToString().Split(new[] { ", " }, StringSplitOptions.None)) + "?", Ui.Shown.Single());
      Assert.True(gpChild.WaitForExit(5000));
      Assert.Equal(4, Start(gsPrefix + "a"));
      Assert.Equal(4, Start(gsPrefix + "b"));

      string sTicked = null;
      // The main grid isn't refreshed, so the exited child's rows can still be selected to open
      // the window again.
      OpenServices((Action<Form>)(frm => { Tick(frm, 0); sTicked = Name(frm, 0); Press(frm, "btnSrvcUninstall"); }), DialogResult.OK);
      Assert.StartsWith("Stop and uninstall 1 service: " + sTicked + "?", Ui.Shown.Last());
      Assert.Null(Registry.LocalMachine.OpenSubKey(gsKeys + sTicked));
      // Exactly one of the two keys must remain after uninstalling the ticked one.
      Assert.Single(new[] { "a", "b" }, s => Registry.LocalMachine.OpenSubKey(gsKeys + gsPrefix + s) != null);
    }

    [Fact]
    public void ButtonsTakeTickedRowsAndTheMenuTakesSelectedRows() {
      List<string> lsSelected = new List<string>();
      OpenServices((Action<Form>)(frm => {
        // Nothing is ticked, so Stop is expected to report that no service is selected; the
        // cleared selection makes the menu item report the same.
        Press(frm, "btnSrvcStop");
        Grid(frm).ClearSelection();
        Ui.ContextItem(frm, "cmsDgvServices", "tsmiServiceDisable").PerformClick();
        Ui.Pump();
        Ui.Select(new[] { Grid(frm).Rows[1] });
        lsSelected.Add(Name(frm, 1));
        Ui.ContextItem(frm, "cmsDgvServices", "tsmiServiceDisable").PerformClick();
        Ui.Pump();
        Assert.True(frm.Visible);
        frm.Close();
      }), DialogResult.OK, DialogResult.OK, DialogResult.OK);
      Assert.Equal(new[] { "An error occurred.\n\nNo service is selected.", "An error occurred.\n\nNo service is selected.",
        "Stop and disable 1 service: " + lsSelected[0] + "?" }, Ui.Shown);
      Assert.Equal(4, Start(lsSelected[0]));
    }

    [Fact]
    public void ClickOnTheCheckColumnHeaderTogglesEveryRow() {
      List<bool[]> lTicks = new List<bool[]>();
      OpenServices((Action<Form>)(frm => {
        DataGridView dgv = Grid(frm);
        Tick(frm, 1);
        // Starting from ticks [false, true], the header of column 0 is expected to tick all, a
        // second click to untick all, and the header of column 1 to change nothing.
        foreach (int nColumn in new[] { 0, 0, 1 }) {
          // Mono's grid raises no CellClick for a header click: the event is raised as .NET's grid does
          Delegate dCellClick = ((System.ComponentModel.EventHandlerList)Ui.Call(dgv, "get_Events"))[Ui.Get(typeof(DataGridView), "CellClickEvent")];
          dCellClick.DynamicInvoke(dgv, new DataGridViewCellEventArgs(nColumn, -1));
          lTicks.Add(dgv.Rows.Cast<DataGridViewRow>().Select(r => (bool)r.Cells["colSvcSelected"].Value).ToArray());
        }
        frm.Close();
      }));
      Assert.Equal(new[] { new[] { true, true }, new[] { false, false }, new[] { false, false } }, lTicks);
    }

    [Fact]
    public void ExportWritesNameAndDisplayNameFromTheButtonAndCtrlS() {
      string sDir = Ui.TempDir();
      OpenServices((Action<Form>)(frm => {
        Press(frm, "btnSvcExportResults");
        // The export is run once from the button and once from the menu item, each answered with
        // its own path and OK.
        Ui.ContextItem(frm, "cmsSvcMain", "tsmiSvcExportResults").PerformClick();
        Ui.Pump();
        frm.Close();
      }), sDir + "/one.csv", DialogResult.OK, sDir + "/two.csv", DialogResult.OK);
      // The proposed name combines the machine name, process name and PID, e.g.
      // services-<machine>-<process>-<pid>.csv.
      string sProposed = "services-" + Environment.MachineName + "-" + gpChild.ProcessName + "-" + gpChild.Id + ".csv";
      Assert.Equal(new[] { sProposed, "The list has been exported.", sProposed, "The list has been exported." }, Ui.Shown);
      foreach (string sFile in new[] { "one.csv", "two.csv" }) {
        string[] asLines = File.ReadAllLines(sDir + "/" + sFile);
        Assert.Equal("Service name,Display name", asLines[0]);
        // The rows are sorted before comparing, so the test doesn't depend on the order in which
        // the services are written.
        Assert.Equal(new[] { gsPrefix + "a,Test service " + gsPrefix + "a", gsPrefix + "b,Test service " + gsPrefix + "b" }, asLines.Skip(1).OrderBy(s => s));
      }
    }
  }
}

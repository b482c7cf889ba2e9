/*
 * Checks the actions on selected rows of the listening grid: locating executables, terminating
 * processes, exporting the list to CSV, and the quoting of CSV cells. Rows come from listeners or
 * a listening child of the test, or are added to the grid by hand for processes that can't be
 * started, such as System. Sockets and children are closed or killed in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace CloseTheDoor.Tests {
  public class RowActionTests {
    [Fact]
    public void LocateSelectsEachExecutableOnceInExplorer() {
      string sExplorerLog = Path.Combine(Ui.TempDir(), "explorer.log");
      // The assertion reads this file and expects one "select <path>" line for each executable
      // located.
      Environment.SetEnvironmentVariable("EXPLORER_LOG", sExplorerLog);
      TcpListener tcp = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
      // Two listeners give the test process at least two rows with the same executable, so a
      // single "select" line shows each path is located once.
      TcpListener tcp2 = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
      tcp.Start();
      tcp2.Start();
      try {
        Ui.Init("showSummaryDialog;0");
        Form1 frm = Ui.Main();
        Process pOwn = Process.GetCurrentProcess();
        Ui.Select(Ui.Rows(frm, pOwn.Id));
        Ui.Click(Ui.ContextItem(frm, "cmsDgvListening", "tsmiLocateExecutable"));
        Ui.Pump(() => File.Exists(sExplorerLog), 5000);
        // A further pump after the file appears gives any late second line a chance to be written
        // before the file is read.
        Ui.Pump();
        Assert.Equal(new[] { "select " + pOwn.MainModule.FileName }, File.ReadAllLines(sExplorerLog));
        Assert.Empty(Ui.Shown);
        frm.Close();
      } finally {
        tcp.Stop();
        tcp2.Stop();
      }
    }

    [Fact]
    public void LocateAndTerminateRefuseTheSystemProcessAndLocateAPathlessOne() {
      Ui.Init("showSummaryDialog;0");
      Form1 frm = Ui.Main();
      DataGridView dgv = (DataGridView)Ui.Get(frm, "dgvListening");
      // The cells are address, port, protocol, process name, PID and five empty ones; PID 4 is
      // named System, and 999999 stands for a process that isn't running.
      dgv.Rows.Add("0.0.0.0", 445, "TCP", "System", 4, null, null, null, null, null);
      dgv.Rows.Add("0.0.0.0", 7, "UDP", "ghost", 999999, null, null, null, null, null);
      Ui.Select(dgv.Rows.Cast<DataGridViewRow>().Skip(dgv.Rows.Count - 2));

      Ui.Click(Ui.ContextItem(frm, "cmsDgvListening", "tsmiLocateExecutable"));
      Assert.Equal(new[] { "An error occurred.\n\nThe System process has no executable file to locate.",
        "An error occurred.\n\nThe executable file of ghost (PID 999999) can't be found." }, Ui.Shown);

      Ui.Shown.Clear();
      // Skip then Take(1) keeps only the System row for the terminate check.
      Ui.Select(dgv.Rows.Cast<DataGridViewRow>().Skip(dgv.Rows.Count - 2).Take(1));
      Ui.Click(Ui.ContextItem(frm, "cmsDgvListening", "tsmiTerminateProcess"));
      Assert.Equal(new[] { "An error occurred.\n\nThe System process can't be terminated." }, Ui.Shown);
      frm.Close();
    }

    [Fact]
    public void TerminateAsksOncePerProcessAndKillsOnlyOnOk() {
      int nPort;
      Process pChild = Ui.Listener(out nPort);
      try {
        Ui.Init("showSummaryDialog;0");
        Form1 frm = Ui.Main();
        // The child is expected to have two rows, yet at 592 only one question names it.
        Assert.Equal(2, Ui.Rows(frm, pChild.Id).Count);
        Ui.Select(Ui.Rows(frm, pChild.Id));

        Ui.Answer(DialogResult.Cancel);
        Ui.Click(Ui.ContextItem(frm, "cmsDgvListening", "tsmiTerminateProcess"));
        Assert.Equal(new[] { "Terminate " + pChild.ProcessName + " (PID " + pChild.Id + ")?" }, Ui.Shown);
        // After Cancel the child must still be alive 500 ms later.
        Assert.False(pChild.WaitForExit(500));

        Ui.Answer(DialogResult.OK);
        Ui.Click(Ui.ContextItem(frm, "cmsDgvListening", "tsmiTerminateProcess"));
        // The OK round adds only the second question, so the count becomes 2, and the child must
        // then exit within 5000 ms.
        Assert.Equal(2, Ui.Shown.Count);
        Assert.True(pChild.WaitForExit(5000));
        frm.Close();
      } finally {
        if (!pChild.HasExited) pChild.Kill();
      }
    }

    [Fact]
    public void ExportWritesEveryRowInTheExportedColumns() {
      int nPort;
      Process pChild = Ui.Listener(out nPort);
      try {
        Ui.Init("showSummaryDialog;0");
        Form1 frm = Ui.Main();
        string sFile = Path.Combine(Ui.TempDir(), "ports");
        // The chosen name has no extension; ".csv" is expected to be added, as the file read at
        // 617 shows.
        Ui.Answer(sFile, DialogResult.OK);
        Ui.Click(Ui.Find(frm.MainMenuStrip.Items, "tsmiExportResults"));

        // The first entry is the proposed file name, "ports-" plus the machine name, then the
        // confirmation.
        Assert.Equal(new[] { "ports-" + Environment.MachineName + ".csv", "The list has been exported." }, Ui.Shown);
        string[] asLines = File.ReadAllLines(sFile + ".csv");
        Assert.Equal("Address,Port,Protocol,Process,PID,Services,Path,Company,Product,Description", asLines[0]);
        Assert.Equal(((DataGridView)Ui.Get(frm, "dgvListening")).Rows.Count + 1, asLines.Length);
        // The child's row has empty Services, Company, Product and Description, hence the runs of
        // commas.
        Assert.Contains("127.0.0.2," + nPort + ",TCP," + pChild.ProcessName + "," + pChild.Id + ",," + pChild.MainModule.FileName + ",,,", asLines);

        // A null file name answers the save dialog as cancelled: only the proposed name is added
        // to Ui.Shown, and no second file appears in the folder.
        Ui.Answer((string)null);
        Ui.Click(Ui.Find(frm.MainMenuStrip.Items, "tsmiExportResults"));
        Assert.Equal(3, Ui.Shown.Count);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(sFile)));
        frm.Close();
      } finally {
        pChild.Kill();
      }
    }

    [Fact]
    public void CsvCellsAreQuotedOnlyWhenTheyHoldASeparatorQuoteOrLineBreak() {
      Assert.Equal("plain text", lib_FileCsv.ProtectCell("plain text", -1));
      Assert.Equal("\"a,b\"", lib_FileCsv.ProtectCell("a,b", -1));
      // Inner quotes are doubled and the whole cell is quoted; a null cell becomes the empty
      // string.
      Assert.Equal("\"say \"\"hi\"\"\"", lib_FileCsv.ProtectCell("say \"hi\"", -1));
      Assert.Equal("\"two\nlines\"", lib_FileCsv.ProtectCell("two\nlines", -1));
      Assert.Equal("", lib_FileCsv.ProtectCell(null, -1));
    }
  }
}

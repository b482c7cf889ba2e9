using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace CloseTheDoor.Tests {
  public class MainWindowTests {
    [Fact]
    public void StartListsListeningEndpointsWithProcessAndServices() {
      int nPort;
      Process pChild = Ui.Listener(out nPort);
      // Port 0 lets the system choose the port; the chosen one is read back at 363 to find this
      // socket's row.
      UdpClient udp6 = new UdpClient(new IPEndPoint(IPAddress.IPv6Any, 0));
      try {
        Ui.Service("ctdstartsvc", Ui.CommandLine(pChild));
        Ui.Init("showSummaryDialog;0");
        Form1 frm = Ui.Main();

        DataGridViewRow row = Ui.Rows(frm, pChild.Id).Single(r => (string)r.Cells["colProtocol"].Value == "TCP");
        Assert.Equal("127.0.0.2", row.Cells["colIpAddress"].Value);
        // The port cell is compared with an int, so the grid is expected to hold the number, not
        // its text.
        Assert.Equal(nPort, row.Cells["colIpPort"].Value);
        Assert.Equal("TCP", row.Cells["colProtocol"].Value);
        Assert.Equal(pChild.ProcessName, row.Cells["colProcessName"].Value);
        Assert.Equal(pChild.MainModule.FileName, row.Cells["colPathName"].Value);
        Assert.Equal("ctdstartsvc", row.Cells["colServices"].Value);

        int nOwnPort = ((IPEndPoint)udp6.Client.LocalEndPoint).Port;
        DataGridViewRow rowUdp = Ui.Rows(frm, Process.GetCurrentProcess().Id).Single(r => (int)r.Cells["colIpPort"].Value == nOwnPort);
        // A socket bound to IPv6 any is expected to show as "[::0]" with protocol "UDPv6" and no
        // services.
        Assert.Equal("[::0]", rowUdp.Cells["colIpAddress"].Value);
        Assert.Equal("UDPv6", rowUdp.Cells["colProtocol"].Value);
        Assert.Null(rowUdp.Cells["colServices"].Value);

        int nRows = ((DataGridView)Ui.Get(frm, "dgvListening")).Rows.Count;
        // The title is expected to give the row count between " - " separators.
        Assert.Contains(" - " + nRows + " listening endpoints - ", frm.Text);
        frm.Close();
      } finally {
        udp6.Close();
        pChild.Kill();
      }
    }

    [Fact]
    public void RefreshShowsNewEndpointsAndDropsClosedOnes() {
      Ui.Init("showSummaryDialog;0");
      Form1 frm = Ui.Main();
      int nPid = Process.GetCurrentProcess().Id;
      TcpListener tcp = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
      tcp.Start();
      int nPort = ((IPEndPoint)tcp.LocalEndpoint).Port;
      // The listener is opened after the form, so it must be missing until Refresh; after Stop,
      // the next Refresh must drop it again.
      Func<bool> bListed = () => Ui.Rows(frm, nPid).Any(r => (int)r.Cells["colIpPort"].Value == nPort);
      Assert.False(bListed());

      Ui.Click(Ui.Find(frm.MainMenuStrip.Items, "tsmiRefresh"));
      Assert.True(bListed());

      tcp.Stop();
      Ui.Click(Ui.Find(frm.MainMenuStrip.Items, "tsmiRefresh"));
      Assert.False(bListed());
      Assert.Empty(Ui.Shown);
      frm.Close();
    }

    [Fact]
    public void SummaryCountsEndpointsByAddressAtStartAndOnF4() {
      TcpListener tcp = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
      TcpListener tcp2 = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
      tcp.Start();
      tcp2.Start();
      try {
        Ui.Init("showSummaryDialog;1");
        Form1 frm = Ui.Main();
        DataGridView dgv = (DataGridView)Ui.Get(frm, "dgvListening");
        int nRows = dgv.Rows.Count;
        int nOn127002 = dgv.Rows.Cast<DataGridViewRow>().Count(r => (string)r.Cells["colIpAddress"].Value == "127.0.0.2");
        Assert.True(nOn127002 >= 2);
        string sAtStart = Assert.Single(Ui.Shown);
        // The summary is expected to hold one "address: n endpoints" line per address and to end
        // with "Total: n endpoints" for all rows.
        Assert.Contains("127.0.0.2: " + nOn127002 + " endpoints\n", sAtStart);
        Assert.EndsWith("\nTotal: " + nRows + " endpoints", sAtStart);

        Ui.Click(Ui.Find(frm.MainMenuStrip.Items, "tsmiSummaryDialog"));
        // Nothing changes between the two dialogs, so the F4 dialog must repeat the start text
        // word for word.
        Assert.Equal(new[] { sAtStart, sAtStart }, Ui.Shown);
        frm.Close();
      } finally {
        tcp.Stop();
        tcp2.Stop();
      }
    }

    [Fact]
    public void QuitClosesTheWindow() {
      Ui.Init("showSummaryDialog;0");
      Form1 frm = Ui.Main();
      Ui.Click(Ui.Find(frm.MainMenuStrip.Items, "tsmiQuit"));
      Assert.True(frm.IsDisposed);
    }

    [Fact]
    public void LogHoldsTheStartAndErrorsUnlessDisabled() {
      Ui.Init("showSummaryDialog;0");
      Ui.Run(() => Program.ExceptionMsg(new Exception("ctd test failure")));
      // The log file name holds the <YYYY><MM><DD> placeholder, replaced here with today's date,
      // and its backslashes are turned into slashes for a Linux path.
      string sLog = File.ReadAllText(lib_Log.gsLogFile.Replace("<YYYY><MM><DD>", DateTime.Now.ToString("yyyyMMdd")).Replace('\\', '/'));
      Assert.StartsWith("Date time,", sLog);
      Assert.Contains("Program started on the ", sLog);
      // The log is read as CSV: the message, the exception type and the exception message are
      // expected as consecutive fields.
      Assert.Contains("An error occurred.,System.Exception,ctd test failure", sLog);

      Ui.Init("showSummaryDialog;0", "disableLog;1");
      Ui.Run(() => Program.ExceptionMsg(new Exception("ctd test failure")));
      Assert.Empty(Directory.GetFiles(Ui.UserDir, "*.csv"));
    }

    [Fact]
    public void SecondStartShowsAlreadyRunningUnlessMultipleInstancesAreAllowed() {
      Ui.Pump(); // the windows that earlier tests closed leave the screen, so that only the started copies' windows are found
      string sConfig = Ui.TempDir();
      // The settings path contains the product version, so it is read from the built executable to
      // build XDG_CONFIG_HOME/CloseTheDoor/CloseTheDoor/<version>/settings.conf.
      string sVersion = FileVersionInfo.GetVersionInfo(Ui.RootDir + "/bin/Debug/net48/CloseTheDoor.exe").ProductVersion;
      string sSettings = Directory.CreateDirectory(sConfig + "/CloseTheDoor/CloseTheDoor/" + sVersion).FullName + "/settings.conf";
      File.WriteAllText(sSettings, "showSummaryDialog;0\n");
      Func<Process> fStart = () => {
        ProcessStartInfo psi = new ProcessStartInfo("sh", Ui.RootDir + "/start.sh");
        psi.UseShellExecute = false;
        // Pointing XDG_CONFIG_HOME at sConfig makes every started copy read the settings file
        // written above.
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = sConfig;
        return Process.Start(psi);
      };
      // Main windows are matched by a title that continues with " - " after the version; the
      // dialog search at 468 matches a title that ends at the version.
      Func<string[]> fMainWindows = () => Ui.Output("xdotool", "search --onlyvisible --name \"^CloseTheDoor v[0-9.]+ - \"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

      Process pFirst = fStart(), pSecond = null, pThird = null;
      try {
        // Waits at most 30 seconds, via timeout and xdotool --sync, for the first copy's main
        // window before starting the second.
        Ui.Output("timeout", "30 xdotool search --sync --onlyvisible --name \"^CloseTheDoor v[0-9.]+ - \"");
        pSecond = fStart();
        bool bDialog = false;
        // Up to 40 rounds of 500 ms, about 20 seconds, pressing Return in any dialog found, until
        // the second copy exits.
        for (int i = 0; i < 40 && !pSecond.HasExited; i++) {
          foreach (string sDialog in Ui.Output("xdotool", "search --onlyvisible --name \"^CloseTheDoor v[0-9.]+$\"").Split('\n').Where(s => s.Length > 0)) {
            bDialog = true;
            Ui.Output("xdotool", "key --window " + sDialog + " Return");
          }
          pSecond.WaitForExit(500);
        }
        Assert.True(bDialog);
        Assert.True(pSecond.HasExited);
        Assert.Single(fMainWindows());

        // With allowMultipleInstances;1 appended, the third copy is expected to open its own
        // window; the loop waits up to 300 × 100 ms = 30 seconds.
        File.AppendAllText(sSettings, "allowMultipleInstances;1\n");
        pThird = fStart();
        for (int i = 0; i < 300 && fMainWindows().Length < 2; i++) System.Threading.Thread.Sleep(100);
        Assert.Equal(2, fMainWindows().Length);
      } finally {
        foreach (Process p in new[] { pFirst, pSecond, pThird })
          if (p != null && !p.HasExited) p.Kill();
      }
    }

    [Fact]
    public void LanguageFileOfTheUsersLanguageOverridesLanguageConf() {
      // The file sits beside the binaries and is named after the locale id; it is deleted in
      // finally so that other tests load only language.conf.
      string sLocaleFile = Ui.BinDir + "/language-" + Program.gLibConfig.GetLocaleId() + ".conf";
      File.WriteAllText(sLocaleFile, "tsmiTitleFile;Fichier\n");
      try {
        Ui.Init("showSummaryDialog;0");
        Form1 frm = Ui.Main();
        Assert.Equal("Fichier", Ui.Find(frm.MainMenuStrip.Items, "tsmiTitleFile").Text);
        // Refresh isn't in the locale file, so its text is expected to come from language.conf
        // unchanged.
        Assert.Equal("&Refresh", Ui.Find(frm.MainMenuStrip.Items, "tsmiRefresh").Text);
        frm.Close();
      } finally {
        File.Delete(sLocaleFile);
      }
    }

    [Fact]
    public void EachOptionTagOfALanguageTextEncodesThePlainValue() {
      string sLanguageFile = Ui.TempDir() + "/test.conf";
      // Both tags render the same value, once with option 16 and once with option 1; the regex
      // expects "0x" plus hex for the first and the decimal for the second, e.g. "0x1a hex, 26 in
      // all", where 1a in base 16 is 26.
      File.WriteAllText(sLanguageFile, "titleMainRefresh;${1:16} hex, ${1:1} in all\n");
      Ui.Init("showSummaryDialog;0", "languageFile;language.conf;" + sLanguageFile);
      Form1 frm = Ui.Main();
      System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(frm.Text, " - 0x([0-9a-f]+) hex, (.*) in all - ");
      Assert.Equal(Convert.ToInt32(m.Groups[1].Value, 16).ToString(), m.Groups[2].Value);
      frm.Close();
    }

    [Fact]
    public void MissingLanguageFileStopsTheStartWithALogEntry() {
      Ui.Settings("languageFile;none.conf");
      // Main is private, so it is called by name; with languageFile pointing at none.conf the
      // start is expected to end with a single CSV log holding the fatal error.
      Ui.Run(() => Ui.Call(typeof(Program), "Main"));
      string sLog = File.ReadAllText(Directory.GetFiles(Ui.UserDir, "*.csv").Single());
      Assert.Contains("Fatal error,System.Exception,No language file has been found.", sLog);
    }
  }
}

/*
 * Tests the Help menu and the update check of the main window. Each update test writes release
 * files under a temporary root, starts a Python HTTPS server for them on a free port with a
 * certificate for sourceforge.net, and sets it as WebRequest.DefaultWebProxy so the program's
 * requests reach it. Ui.Init writes the user settings. CheckForUpdates then opens the main window,
 * queues dialog answers and clicks "Check for updates". The tests check the message texts Ui
 * recorded and the settings file written afterwards, and Dispose kills the server after each test.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CloseTheDoor.Tests {
  /// <summary>The Help menu, and the update check against the site's stand-in (stubs/sourceforge) as proxy.</summary>
  public class UpdateTests : IDisposable {
    static readonly string gsCertDir = TrustedCertificate();
    /// <summary>
    /// Release folders carry a leading "v", so a product version 1.2 gives "v1.2", and "v1.2.1" is
    /// then a newer release.
    /// </summary>
    static readonly string gsVersion = "v" + FileVersionInfo.GetVersionInfo(Ui.BinDir + "/CloseTheDoor.exe").ProductVersion;
    /// <summary>
    /// The translation file for the current culture, such as "language-de.conf.zip" for German.
    /// </summary>
    static readonly string gsTranslation = "language-" + CultureInfo.CurrentCulture.TwoLetterISOLanguageName + ".conf.zip";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own server.
    /// </summary>
    Process gpSite;

    /// <summary>A certificate for the site, trusted by Mono as cert-sync --user makes it (the test command gives XDG_CONFIG_HOME); made once there.</summary>
    static string TrustedCertificate() {
      string sDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/closethedoor-site";
      // When cert.pem is already there, openssl and cert-sync are not run again.
      if (File.Exists(sDir + "/cert.pem"))
        return sDir;
      Directory.CreateDirectory(sDir);
      // A self-signed certificate whose key has no passphrase (-nodes), so server.py can load it
      // directly.
      Ui.Output("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=sourceforge.net -addext subjectAltName=DNS:sourceforge.net -keyout "
        + sDir + "/key.pem -out " + sDir + "/cert.pem");
      // Adding it to Mono's user store lets the HTTPS requests for sourceforge.net validate
      // against this certificate.
      Ui.Output("cert-sync", "--user " + sDir + "/cert.pem");
      return sDir;
    }

    static int FreePort() {
      // Port 0 lets the system pick a port, which is released at once. AFailedFetchIsReported
      // relies on nothing listening there.
      TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
      tcp.Start();
      int nPort = ((IPEndPoint)tcp.LocalEndpoint).Port;
      tcp.Stop();
      return nPort;
    }

    /// <summary>Starts the stand-in serving these files of the project's "files" folder, and makes it the proxy.</summary>
    void Site(params string[] asFiles) {
      string sRoot = Ui.TempDir();
      foreach (string sFile in asFiles) {
        // Names may hold folders, such as "additional translations/...", so the parent folder is
        // created first.
        Directory.CreateDirectory(Path.GetDirectoryName(sRoot + "/closethedoor/files/" + sFile));
        File.WriteAllText(sRoot + "/closethedoor/files/" + sFile, "release");
      }
      int nPort = FreePort();
      // server.py is given the port, the served root, the certificate and the key, in that order.
      ProcessStartInfo psi = new ProcessStartInfo("python3", string.Join(" ", Ui.RootDir + "/stubs/sourceforge/server.py", nPort, sRoot, gsCertDir + "/cert.pem", gsCertDir + "/key.pem"));
      psi.UseShellExecute = false;
      psi.RedirectStandardOutput = true;
      gpSite = Process.Start(psi);
      // Reading one line makes the test wait until the server has printed something before any
      // request is made.
      gpSite.StandardOutput.ReadLine();
      WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + nPort);
    }

    public void Dispose() {
      // Only tests that called Site have a server to kill.
      if (gpSite != null) gpSite.Kill();
    }

    static string[] UserSettings() {
      return File.ReadAllLines(Ui.UserDir + "/settings.conf");
    }

    static void CheckForUpdates(params object[] aoAnswers) {
      Form1 frm = Ui.Main();
      // Answers are queued after Ui.Main has finished pumping, so no dialog shown while the window
      // opens can take them.
      Ui.Answer(aoAnswers);
      Ui.Click(Ui.Find(frm.MainMenuStrip.Items, "tsmiTitleHelp").DropDownItems.Cast<ToolStripItem>().Single(tsi => tsi.Text == "Check for updates"));
      frm.Close();
    }

    [Fact]
    public void HelpMenuHoldsTheLinksAndDocumentsAsTags() {
      Ui.Init("showSummaryDialog;0");
      Form1 frm = Ui.Main();
      lib_Authoring la = Program.gLibAuthoring;
      ToolStripItemCollection tsiHelp = Ui.Find(frm.MainMenuStrip.Items, "tsmiTitleHelp").DropDownItems;
      Assert.Equal(new[] { "Website", "License", "Donate", "Other projects", "-", "Request support", "Report a bug", "Check for updates", "Changes log",
        "-", "How to translate", "Read me", "Contact the authors" }, tsiHelp.Cast<ToolStripItem>().Select(tsi => tsi is ToolStripSeparator ? "-" : tsi.Text));
      // Tags are compared in menu order, with nulls for the separators and for the items that
      // carry none.
      Assert.Equal(new object[] { la.GetSfProjectPage(), Ui.BinDir + "\\license.txt", la.GetSfDonatePage(), la.GetSfAuthorPage(), null,
        la.GetSfSupportPage(), la.GetSfReportBugPage(), null, Ui.BinDir + "\\changeslog.txt", null, null, Ui.BinDir + "\\readme.txt", la.GetSfAuthorEmail() },
        tsiHelp.Cast<ToolStripItem>().Select(tsi => tsi.Tag));
      frm.Close();
    }

    [Fact]
    public void ANewerVersionIsOfferedAndTheDateIsNotSaved() {
      // Releases older than, newer than and equal to the running version, so the newest one must
      // be chosen.
      Site("v0.1/CloseTheDoor.zip", gsVersion + ".1/CloseTheDoor.zip", gsVersion + "/CloseTheDoor.zip");
      Ui.Init("showSummaryDialog;0");
      // No to the startup question, then Cancel to the download offer.
      CheckForUpdates(DialogResult.No, DialogResult.Cancel);
      Assert.Equal(new[] { "Check for updates each time the program starts?", "A newer version is available. Open its download page?" }, Ui.Shown);
      Assert.DoesNotContain(UserSettings(), s => s.StartsWith("updateLastCheck;"));
    }

    [Fact]
    public void TheSameVersionGivesNoUpdateAndSavesTheDateAndTheStartupChoice() {
      // The translation here is not the current culture's, so only "No update" is expected.
      Site("v0.1/CloseTheDoor.zip", gsVersion + "/CloseTheDoor.zip", gsVersion + "/additional translations/language-xx.conf.zip");
      Ui.Init("showSummaryDialog;0");
      // Yes saves updateCheckAtStartUp;1. The expected date prefix ends in a space, as the date
      // part of a "u" time does.
      CheckForUpdates(DialogResult.Yes, DialogResult.OK);
      Assert.Equal(new[] { "Check for updates each time the program starts?", "No update is available." }, Ui.Shown);
      Assert.Contains("updateCheckAtStartUp;1", UserSettings());
      Assert.Contains(UserSettings(), s => s.StartsWith("updateLastCheck;" + DateTime.UtcNow.ToString("yyyy-MM-dd ")));
    }

    [Fact]
    public void InPortableModeTheDateIsSavedInTheProfileFolderBesideTheProgram() {
      Site(gsVersion + "/CloseTheDoor.zip");
      string sProgramDir = Ui.TempDir();
      foreach (string sFile in Directory.GetFiles(Ui.BinDir, "*.txt").Concat(new[] { Ui.BinDir + "/language.conf" }))
        File.Copy(sFile, sProgramDir + "/" + Path.GetFileName(sFile));
      File.WriteAllText(sProgramDir + "/settings.conf", "languageFile;language.conf\nportableMode;1\n");
      Directory.CreateDirectory(sProgramDir + "/default");
      File.WriteAllText(sProgramDir + "/default/settings.conf", "showSummaryDialog;0\n");
      Ui.Settings();
      // Ui.Settings pointed the program folder at BinDir, so it is moved to the copied folder,
      // where portableMode is read.
      typeof(lib_Config).GetField("gsExecPath", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Program.gLibConfig, sProgramDir + "\\");
      Ui.Call(typeof(Program), "Init");
      CheckForUpdates(DialogResult.No, DialogResult.OK);
      Assert.Equal(new[] { "Check for updates each time the program starts?", "No update is available." }, Ui.Shown);
      Assert.Contains(File.ReadAllLines(sProgramDir + "/default/settings.conf"), s => s.StartsWith("updateLastCheck;"));
    }

    [Fact]
    public void ATranslationForTheLocaleIsOfferedWhenNoneIsLoaded() {
      Site(gsVersion + "/CloseTheDoor.zip", gsVersion + "/additional translations/" + gsTranslation);
      // The check ran just now and startup checks are on, so no startup question comes and only
      // the translation offer is shown.
      Ui.Init("showSummaryDialog;0", "updateCheckAtStartUp;1", "updateLastCheck;" + DateTime.UtcNow.ToString("u"));
      CheckForUpdates(DialogResult.Cancel);
      Assert.Equal(new[] { "A translation for your language is available. Open its download page?" }, Ui.Shown);
    }

    [Fact]
    public void AFailedFetchIsReported() {
      // No server is started, so the proxy's port has no listener and the fetch fails.
      WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + FreePort());
      Ui.Init("showSummaryDialog;0", "updateCheckAtStartUp;1", "updateLastCheck;" + DateTime.UtcNow.ToString("u"));
      CheckForUpdates(DialogResult.OK);
      Assert.StartsWith("An error occurred.\n\n", Assert.Single(Ui.Shown));
    }

    [Fact]
    public void TheCheckAtStartRunsOnlyOnceTheIntervalHasPassed() {
      Site(gsVersion + "/CloseTheDoor.zip");
      // With a two-day interval, a check one day ago must not rerun at start, but one three days
      // ago must.
      foreach (int nDaysAgo in new[] { 1, 3 }) {
        string sLastCheck = "updateLastCheck;" + DateTime.UtcNow.AddDays(-nDaysAgo).ToString("u");
        Ui.Init("showSummaryDialog;0", "updateCheckAtStartUp;1", "updateIntervalDays;2", sLastCheck);
        Form1 frm = Ui.Main();
        // Pumps for up to five seconds until updateLastCheck changes. For the one-day case it runs
        // the full time.
        Ui.Pump(() => !UserSettings().Contains(sLastCheck), 5000);
        Assert.Equal(nDaysAgo == 3, !UserSettings().Contains(sLastCheck));
        frm.Close();
      }
      Assert.Contains(UserSettings(), s => s.StartsWith("updateLastCheck;" + DateTime.UtcNow.ToString("yyyy-MM-dd ")));
      // The startup check finds the same version and shows no dialog.
      Assert.Empty(Ui.Shown);
    }
  }
}

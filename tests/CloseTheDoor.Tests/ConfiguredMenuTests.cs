/*
 * Checks that menu entries and URL items named in the settings and texted in a language file reach
 * the main window and the services window, and that URL items carry the grid row's variables. Each
 * test writes its own language lines to a file in gsDir and passes that file with its settings
 * before opening the main form. Tests that need listening endpoints start a child process and kill
 * it in a finally block, so it ends even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CloseTheDoor.Tests {
  public class ConfiguredMenuTests {
    readonly string gsDir = Ui.TempDir();

    /// <summary>Program.Init with these settings and a language file of the test's own beside language.conf.</summary>
    void Init(string[] asLanguage, params string[] asSettings) {
      File.WriteAllLines(gsDir + "/test.conf", asLanguage);
      // The caller's settings are appended after the two fixed lines; each line is
      // semicolon-separated fields with the setting name first.
      Ui.Init(new[] { "showSummaryDialog;0", "languageFile;language.conf;" + gsDir + "/test.conf" }.Concat(asSettings).ToArray());
    }

    static string[] Texts(ToolStripMenuItem tsmiOwner) {
      // Separators are turned into "-" so an expected array can show where they sit, as in {
      // "Touch a file", "-", "A label" }.
      return tsmiOwner.DropDownItems.Cast<ToolStripItem>().Select(tsi => tsi is ToolStripSeparator ? "-" : tsi.Text).ToArray();
    }

    [Fact]
    public void ToolsCommandsAndWebsitesHoldTheAcceptedLinesAndAToolStartsItsProgram() {
      // The Touch tool's argument begins with %CTD_DIR%, so the variable has to be set before Init
      // for the created file to land in gsDir.
      Environment.SetEnvironmentVariable("CTD_DIR", gsDir);
      Init(new[] { "tsmiToolTouch;Touch a file", "fileName;made-by-tool", "tsmiCommandEcho;Echo", "tsmiWebsiteSite;Site", "tsmiToolLabel;A label" },
        "menuItemsTools;Touch;-;Missing;Unknown;Short;Label", "tsmiToolTouch;0;/usr/bin/touch;%CTD_DIR%/${lang:fileName}", "tsmiToolLabel;3",
        "tsmiToolMissing;0;/nonexistent/program;x", "tsmiToolUnknown;7;/usr/bin/touch;x", "tsmiToolShort;0;/usr/bin/touch",
        "menuItemsCommands;Echo", "tsmiCommandEcho;1;/bin/echo;${Personal}",
        "menuItemsWebsites;Site;NoScheme", "tsmiWebsiteSite;2;https://example.org/x?y", "tsmiWebsiteNoScheme;2;example.org");
      Form1 frm = Ui.Main();
      ToolStripMenuItem tsmiTools = Ui.Find(frm.MainMenuStrip.Items, "tsmiTitleTools");
      // Of the six tool names only Touch, the separator and Label are expected: Missing names a
      // program that doesn't exist, Unknown has type 7, and Short lacks its argument field.
      Assert.Equal(new[] { "Touch a file", "-", "A label" }, Texts(tsmiTools));
      Assert.Equal(new[] { "Echo" }, Texts(Ui.Find(frm.MainMenuStrip.Items, "tsmiTitleCommands")));
      // The command's Tag is expected as its three fields, with ${Personal} already replaced by
      // the Personal special folder.
      Assert.Equal(new[] { "1", "/bin/echo", Environment.GetFolderPath(Environment.SpecialFolder.Personal) }, Ui.Find(frm.MainMenuStrip.Items, "tsmiTitleCommands").DropDownItems[0].Tag);
      // NoScheme's address has no scheme, so only Site is expected in the Websites menu.
      Assert.Equal(new[] { "Site" }, Texts(Ui.Find(frm.MainMenuStrip.Items, "tsmiTitleWebsites")));
      Assert.Equal("https://example.org/x?y", Ui.Find(frm.MainMenuStrip.Items, "tsmiTitleWebsites").DropDownItems[0].Tag);

      // The label item is clicked first; the empty Ui.Shown at the end expects that click to show
      // nothing.
      Ui.Click(tsmiTools.DropDownItems[2]);
      Ui.Click(tsmiTools.DropDownItems[0]);
      // The expected file is gsDir + "/made-by-tool", i.e. %CTD_DIR%/${lang:fileName} with both
      // parts replaced; the test waits up to 5000 ms for it to appear.
      Ui.Pump(() => File.Exists(gsDir + "/made-by-tool"), 5000);
      Assert.True(File.Exists(gsDir + "/made-by-tool"));
      Assert.Empty(Ui.Shown);
      frm.Close();
    }

    [Fact]
    public void CommandOutputIsReadWithTheRegistryCodePage() {
      Ui.Init("showSummaryDialog;0");
      // The text holds é and €, outside ASCII, so it only comes back equal if the output is
      // decoded with the code page it was written in; the trailing "\n" is echo's own.
      Assert.Equal("h\u00e9llo \u20ac\n", lib_Shell.RunDosCommand_ReadToEnd("/bin/echo", "h\u00e9llo \u20ac"));
    }

    [Fact]
    public void EndpointUrlItemsAreInTheGridMenuAndTheSelectionMenuWithTheRowValues() {
      int nPort;
      Process pChild = Ui.Listener(out nPort);
      try {
        Ui.Service("ctdurla", Ui.CommandLine(pChild));
        Ui.Service("ctdurlb", Ui.CommandLine(pChild));
        Init(new[] { "contextMenuItemSearch;Search the web", "contextMenuItemNoScheme;No scheme" },
          "endpointsUrl;Search;NoScheme", "contextMenuItemSearch;https://example.org/?q=${PROCESSNAME}+${PORT}", "contextMenuItemNoScheme;example.org/${PORT}");
        Form1 frm = Ui.Main();
        ContextMenuStrip cms = (ContextMenuStrip)Ui.Get(frm, "cmsDgvListening");
        // The same URL items are expected both in the grid's context menu and in the Selection
        // menu of the main menu strip.
        foreach (ToolStripItemCollection tsiColl in new[] { cms.Items, Ui.Find(frm.MainMenuStrip.Items, "tsmiTitleSelection").DropDownItems }) {
          ToolStripItem[] tsiUrls = tsiColl.Cast<ToolStripItem>().Where(tsi => tsi.Name == "tsmiEndPointUrl").ToArray();
          Assert.Equal(new[] { "Search the web", "No scheme" }, tsiUrls.Select(tsi => tsi.Text));
          // Tags keep the raw templates, with ${PROCESSNAME} and ${PORT} not yet replaced.
          Assert.Equal(new[] { "https://example.org/?q=${PROCESSNAME}+${PORT}", "example.org/${PORT}" }, tsiUrls.Select(tsi => tsi.Tag));
          Assert.IsType<ToolStripSeparator>(tsiColl[3]);
        }

        DataGridViewRow row = Ui.Rows(frm, pChild.Id).First(r => (string)r.Cells["colProtocol"].Value == "UDP");
        Dictionary<string, object> dVariables = (Dictionary<string, object>)Ui.Call(frm, "GetVariables", row);
        Assert.Equal("UDP", dVariables["PROTOCOL"]);
        Assert.Equal(nPort.ToString(), dVariables["PORT"]);
        Assert.Equal(pChild.ProcessName, dVariables["PROCESSNAME"]);
        // Both services were given the child's command line, so SERVICES is expected as both names
        // in parentheses joined by "|", in either order.
        Assert.Contains((string)dVariables["SERVICES"], new[] { "(ctdurla|ctdurlb)", "(ctdurlb|ctdurla)" });
        Assert.Equal(Program.gsSimpleOsVersion, dVariables["WINDOWS"]);

        Ui.Select(new[] { row });
        // The last item is NoScheme, whose "example.org/${PORT}" has no scheme, so the only
        // expected result is the "This is not a URL." error.
        Ui.Click(cms.Items.Cast<ToolStripItem>().Last());
        Assert.Equal(new[] { "An error occurred.\n\nThis is not a URL." }, Ui.Shown);
        frm.Close();
      } finally {
        pChild.Kill();
      }
    }

    [Fact]
    public void ServiceUrlItemsAreInTheServicesWindowMenuWithTheServiceValues() {
      int nPort;
      Process pChild = Ui.Listener(out nPort);
      try {
        Ui.Service("ctdsvcurl", Ui.CommandLine(pChild));
        Init(new[] { "contextMenuItemSvc;Look up the service" }, "servicesUrl;Svc", "contextMenuItemSvc;https://example.org/${SERVICES}/${PORT}");
        Form1 frm = Ui.Main();
        // Only the child's TCP rows are selected, which is why PROTOCOL is expected as "TCP"
        // below.
        Ui.Select(Ui.Rows(frm, pChild.Id).Where(r => (string)r.Cells["colProtocol"].Value == "TCP"));
        ToolStripItem tsiUrl = null;
        Dictionary<string, object> dVariables = null;
        // The action is given before the click that opens the services window, and it reads the
        // window's URL item and first-row variables before closing it.
        Ui.Answer((Action<Form>)(frm2 => {
          tsiUrl = ((ContextMenuStrip)Ui.Get(frm2, "cmsDgvServices")).Items.Cast<ToolStripItem>().Last();
          dVariables = (Dictionary<string, object>)Ui.Call(frm2, "GetVariables", ((DataGridView)Ui.Get(frm2, "dgvServices")).Rows[0]);
          frm2.Close();
        }));
        Ui.Click(Ui.ContextItem(frm, "cmsDgvListening", "tsmiServicesDetails"));
        Assert.Equal("tsmiServiceUrl", tsiUrl.Name);
        Assert.Equal("Look up the service", tsiUrl.Text);
        Assert.Equal("https://example.org/${SERVICES}/${PORT}", tsiUrl.Tag);
        // Exactly these five keys are expected, and here SERVICES is the single service name
        // without the parentheses used at 292.
        Assert.Equal(new Dictionary<string, object> { { "PROTOCOL", "TCP" }, { "PORT", nPort.ToString() }, { "WINDOWS", Program.gsSimpleOsVersion },
          { "PROCESSNAME", pChild.ProcessName }, { "SERVICES", "ctdsvcurl" } }, dVariables);
        frm.Close();
      } finally {
        pChild.Kill();
      }
    }
  }
}

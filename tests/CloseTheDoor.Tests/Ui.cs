// Test harness: starts the program's code inside the test host, as Program does, and answers its modal
// dialogs from its own message loop.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CloseTheDoor.Tests {
  static class Ui {
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    static readonly string gsLogName = lib_Log.gsLogFile;
    static readonly Queue<object> gqAnswers = new Queue<object>();
    static readonly HashSet<Form> gsetHandled = new HashSet<Form>();
    static Exception gexInWindow;

    /// <summary>Message box texts and the file names that save dialogs proposed, in order.</summary>
    public static readonly List<string> Shown = new List<string>();
    /// <summary>The user's data folder of the last Init: settings and log.</summary>
    public static string UserDir;
    public static string BinDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
    public static string RootDir = Path.GetFullPath(BinDir + "/../../../../..");

    public static string TempDir() {
      string sDir = Path.Combine(Path.GetTempPath(), "ctd-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(sDir);
      return sDir;
    }

    /// <summary>Runs a program to its end and gives its output.</summary>
    public static string Output(string sProgram, string sArgs) {
      ProcessStartInfo psi = new ProcessStartInfo(sProgram, sArgs);
      psi.UseShellExecute = false;
      psi.RedirectStandardOutput = true;
      using (Process p = Process.Start(psi)) {
        string sOut = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return sOut;
      }
    }

    public static object Get(object o, string sName) {
      Type t = o as Type ?? o.GetType();
      for (; t != null; t = t.BaseType) {
        FieldInfo fi = t.GetField(sName, Any);
        if (fi != null) return fi.GetValue(o is Type ? null : o);
      }
      throw new MissingMemberException(sName);
    }

    public static object Call(object o, string sName, params object[] aoArgs) {
      Type t = o as Type ?? o.GetType();
      return t.GetMethod(sName, Any).Invoke(o is Type ? null : o, aoArgs);
    }

    /// <summary>
    /// Program.Init with these user settings. The test host's exe isn't the program's, so the program's
    /// folder is pointed at the test's output, and its user folder at a new temporary one.
    /// </summary>
    public static void Init(params string[] asSettings) {
      Settings(asSettings);
      Call(typeof(Program), "Init");
    }

    /// <summary>A new user folder holding these settings, a new log and no dialog answers.</summary>
    public static void Settings(params string[] asSettings) {
      // A window that a failed test left open goes
      foreach (Form frm in Application.OpenForms.Cast<Form>().ToArray()) frm.Dispose();
      // The keys every Windows has (stubs/registry.sh makes them for the program)
      Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\services").Close();
      using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Nls\CodePage")) {
        regKey.SetValue("OEMCP", "65001");
        regKey.SetValue("ACP", "65001");
      }
      UserDir = TempDir();
      File.WriteAllLines(Path.Combine(UserDir, "settings.conf"), asSettings);
      typeof(lib_Config).GetField("gsExecPath", Any).SetValue(Program.gLibConfig, BinDir + "\\");
      typeof(lib_Config).GetField("gsAppPath", Any).SetValue(Program.gLibConfig, UserDir + "\\");
      Program.gLibLog = new lib_Log();
      lib_Log.gsLogFile = gsLogName;
      gqAnswers.Clear();
      Shown.Clear();
    }

    /// <summary>The main window as Program builds it, shown.</summary>
    public static Form1 Main() {
      Form1 frm = new Form1();
      Run(frm.Show);
      return frm;
    }

    /// <summary>The first item named sName in a menu, its sub-menus included.</summary>
    public static ToolStripMenuItem Find(ToolStripItemCollection tsiColl, string sName) {
      foreach (ToolStripMenuItem tsmi in tsiColl.OfType<ToolStripMenuItem>()) {
        ToolStripMenuItem tsmiFound = tsmi.Name == sName ? tsmi : Find(tsmi.DropDownItems, sName);
        if (tsmiFound != null) return tsmiFound;
      }
      return null;
    }

    /// <summary>The item named sName of the context menu that frm holds in its field sMenu.</summary>
    public static ToolStripMenuItem ContextItem(Form frm, string sMenu, string sName) {
      return Find(((ContextMenuStrip)Get(frm, sMenu)).Items, sName);
    }

    /// <summary>
    /// Answers for the next dialogs, in order: a DialogResult for a message box, a path (or null to
    /// cancel) for a save dialog, an Action&lt;Form&gt; run in any other modal window.
    /// </summary>
    public static void Answer(params object[] aoAnswers) {
      foreach (object o in aoAnswers) gqAnswers.Enqueue(o);
    }

    /// <summary>
    /// Runs act, then the message loop until bDone or nMs, answering dialogs all the while; a dialog
    /// left without an answer is cancelled.
    /// </summary>
    public static void Run(Action act, Func<bool> bDone = null, int nMs = 300) {
      using (System.Windows.Forms.Timer tmr = new System.Windows.Forms.Timer { Interval = 40 }) {
        tmr.Tick += delegate { AnswerDialog(); };
        tmr.Start();
        if (act != null) act();
        DateTime dtEnd = DateTime.Now.AddMilliseconds(nMs);
        while (DateTime.Now < dtEnd && (bDone == null || !bDone())) {
          Application.DoEvents();
          Thread.Sleep(10);
        }
      }
      Exception ex = gexInWindow;
      gexInWindow = null;
      if (ex != null) throw new Exception("In a modal window: " + ex.Message, ex);
    }

    /// <summary>
    /// A child listening on TCP and UDP port nPort of 127.0.0.2 (the program leaves 127.0.0.1 out), so
    /// that the main grid has two rows of it. Its command line is its own.
    /// </summary>
    public static Process Listener(out int nPort) {
      ProcessStartInfo psi = new ProcessStartInfo("python3", "-c \"import socket,time;s=socket.socket();s.bind(('127.0.0.2',0));s.listen();u=socket.socket(type=socket.SOCK_DGRAM);u.bind(s.getsockname());print(s.getsockname()[1],flush=True);time.sleep(600)#" + Guid.NewGuid().ToString("N") + "\"");
      psi.UseShellExecute = false;
      psi.RedirectStandardOutput = true;
      Process p = Process.Start(psi);
      nPort = int.Parse(p.StandardOutput.ReadLine());
      return p;
    }

    public static string CommandLine(Process p) {
      return File.ReadAllText("/proc/" + p.Id + "/cmdline").TrimEnd('\0').Replace('\0', ' ');
    }

    /// <summary>Registers a service run by the command line sImagePath, as the service manager keeps it.</summary>
    public static void Service(string sName, string sImagePath) {
      using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\services\" + sName)) {
        regKey.SetValue("ImagePath", sImagePath);
        regKey.SetValue("Type", 0x10);
        regKey.SetValue("DisplayName", "Test service " + sName);
        regKey.SetValue("Start", 2);
      }
    }

    /// <summary>The main grid's rows of process nPid.</summary>
    public static List<DataGridViewRow> Rows(Form1 frm, int nPid) {
      DataGridView dgv = (DataGridView)Get(frm, "dgvListening");
      return dgv.Rows.Cast<DataGridViewRow>().Where(r => (int)r.Cells["colProcessId"].Value == nPid).ToList();
    }

    /// <summary>Selects these rows of the grid, and only them.</summary>
    public static void Select(IEnumerable<DataGridViewRow> rows) {
      rows.First().DataGridView.ClearSelection();
      foreach (DataGridViewRow row in rows) row.Selected = true;
    }

    public static void Pump(Func<bool> bDone = null, int nMs = 300) {
      Run(null, bDone, nMs);
    }

    public static void Click(ToolStripItem tsi) {
      Run(tsi.PerformClick);
    }

    static void AnswerDialog() {
      foreach (Form frm in Application.OpenForms.Cast<Form>().ToArray()) {
        if (!frm.Visible || !frm.Modal || gsetHandled.Contains(frm)) continue;
        gsetHandled.Add(frm);
        object oAnswer = gqAnswers.Count > 0 ? gqAnswers.Dequeue() : null;
        if (frm.GetType().Name == "MessageBoxForm") {
          Shown.Add((string)Get(frm, "msgbox_text"));
          frm.DialogResult = oAnswer is DialogResult ? (DialogResult)oAnswer : DialogResult.Cancel;
        } else if (frm.GetType().Name == "DialogForm") {
          FileDialog fd = (FileDialog)Get(frm, "owner");
          Shown.Add(fd.FileName);
          if (oAnswer is string)
            ((ComboBox)Get(fd, "fileNameComboBox")).Text = (string)oAnswer;
          frm.BeginInvoke((Action)delegate { ((Button)Get(fd, oAnswer is string ? "openSaveButton" : "cancelButton")).PerformClick(); });
        } else {
          Action<Form> act = oAnswer as Action<Form> ?? (f => f.Close());
          frm.BeginInvoke((Action)delegate {
            try {
              act(frm);
            } catch (Exception ex) {
              gexInWindow = ex;
              frm.Close();
            }
          });
        }
        return;
      }
    }
  }
}

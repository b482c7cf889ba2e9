using System.Windows.Forms;

// ------------------------------------------------------------------
//  Description:   Designed for window to display a list of services
// ------------------------------------------------------------------
namespace CloseTheDoor {

  public partial class Form2 : Form {

    /// <summary>
    /// Releases the components container, which owns both context menus.
    /// </summary>
    protected override void Dispose (bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose (disposing);
    }

#region "main"
    /// <summary>
    /// Texts in angle brackets are replaced by locale strings in the constructor, matched by
    /// control name, so names must stay in step with the locale keys.
    /// </summary>
    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form2));
      this.dgvServices = new System.Windows.Forms.DataGridView();
      this.colSvcSelected = new System.Windows.Forms.DataGridViewCheckBoxColumn();
      this.colServiceName = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.colServiceLabel = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.cmsDgvServices = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.tsmiServiceStop = new System.Windows.Forms.ToolStripMenuItem();
      this.tsmiServiceDisable = new System.Windows.Forms.ToolStripMenuItem();
      this.tsmiServiceUninstall = new System.Windows.Forms.ToolStripMenuItem();

      this.btnSrvcClose       = new System.Windows.Forms.Button();
      this.btnSrvcStop      = new System.Windows.Forms.Button();
      this.btnSrvcUninstall = new System.Windows.Forms.Button();
      this.btnSrvcDisable = new System.Windows.Forms.Button();

      this.btnSvcExportResults = new System.Windows.Forms.Button();

      this.cmsSvcMain = new System.Windows.Forms.ContextMenuStrip(this.components);

      this.tsmiSvcExportResults = new System.Windows.Forms.ToolStripMenuItem();

      ((System.ComponentModel.ISupportInitialize)(this.dgvServices)).BeginInit();
      this.cmsDgvServices.SuspendLayout();
      this.cmsSvcMain.SuspendLayout();
      this.SuspendLayout();

      // dgvServices
      this.dgvServices.AllowUserToAddRows = false;
      this.dgvServices.AllowUserToDeleteRows = false;
      this.dgvServices.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.dgvServices.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      this.dgvServices.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
                this.colSvcSelected,
                this.colServiceName,
                this.colServiceLabel});
      this.dgvServices.ContextMenuStrip = this.cmsDgvServices;
      this.dgvServices.Location = new System.Drawing.Point(12, 12);
      this.dgvServices.Name = "dgvServices";
      this.dgvServices.RowHeadersWidth = 21;
      this.dgvServices.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
      this.dgvServices.RowTemplate.Height = 18;
      this.dgvServices.ShowEditingIcon = false;
      this.dgvServices.Size = new System.Drawing.Size(768, 356);
      this.dgvServices.TabIndex = 0;
      this.dgvServices.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvServices_CellClick);

      // colSvcSelected
      this.colSvcSelected.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
      this.colSvcSelected.HeaderText = "";
      this.colSvcSelected.Name = "colSvcSelected";
      this.colSvcSelected.Width = 21;
      // colServiceName
      this.colServiceName.HeaderText = "<colServiceName>";
      this.colServiceName.Name = "colServiceName";
      this.colServiceName.ReadOnly = true;
      this.colServiceName.Width = 130;
      // colServiceLabel
      this.colServiceLabel.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
      this.colServiceLabel.HeaderText = "<colServiceLabel>";
      this.colServiceLabel.Name = "colServiceLabel";
      this.colServiceLabel.ReadOnly = true;

      // cmsDgvServices
      this.cmsDgvServices.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.tsmiServiceStop,
                this.tsmiServiceDisable,
                this.tsmiServiceUninstall});
      this.cmsDgvServices.Name = "cmsDgvServices";
      this.cmsDgvServices.Size = new System.Drawing.Size(197, 70);
      // tsmiServiceStop
      this.tsmiServiceStop.Name = "tsmiServiceStop";
      this.tsmiServiceStop.Size = new System.Drawing.Size(196, 22);
      this.tsmiServiceStop.Text = "<tsmiServiceStop>";
      this.tsmiServiceStop.Click += new System.EventHandler(this.ContextMenuItem_Click);
      // tsmiServiceDisable
      this.tsmiServiceDisable.Name = "tsmiServiceDisable";
      this.tsmiServiceDisable.Size = new System.Drawing.Size(196, 22);
      this.tsmiServiceDisable.Text = "<tsmiServiceDisable>";
      this.tsmiServiceDisable.Click += new System.EventHandler(this.ContextMenuItem_Click);
      // tsmiServiceUninstall
      this.tsmiServiceUninstall.Name = "tsmiServiceUninstall";
      this.tsmiServiceUninstall.Size = new System.Drawing.Size(196, 22);
      this.tsmiServiceUninstall.Text = "<tsmiServiceUninstall>";
      this.tsmiServiceUninstall.Click += new System.EventHandler(this.ContextMenuItem_Click);


      // btnSrvcClose
      this.btnSrvcClose.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
      this.btnSrvcClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.btnSrvcClose.Location = new System.Drawing.Point(690, 374);
      this.btnSrvcClose.Name = "btnSrvcClose";
      this.btnSrvcClose.Size = new System.Drawing.Size(90, 23);
      this.btnSrvcClose.TabIndex = 5;
      this.btnSrvcClose.TabStop = false;
      this.btnSrvcClose.Text = "<btnSrvcClose>";
      this.btnSrvcClose.UseVisualStyleBackColor = true;
      this.btnSrvcClose.Click += new System.EventHandler(this.Button_Click);
      // btnSrvcStop
      this.btnSrvcStop.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
      this.btnSrvcStop.Location = new System.Drawing.Point(374, 374);
      this.btnSrvcStop.Name = "btnSrvcStop";
      this.btnSrvcStop.Size = new System.Drawing.Size(90, 23);
      this.btnSrvcStop.TabIndex = 2;
      this.btnSrvcStop.TabStop = false;
      this.btnSrvcStop.Text = "<btnSrvcStop>";
      this.btnSrvcStop.UseVisualStyleBackColor = true;
      this.btnSrvcStop.Click += new System.EventHandler(this.Button_Click);
      // btnSrvcUninstall
      this.btnSrvcUninstall.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
      this.btnSrvcUninstall.Location = new System.Drawing.Point(566, 374);
      this.btnSrvcUninstall.Name = "btnSrvcUninstall";
      this.btnSrvcUninstall.Size = new System.Drawing.Size(90, 23);
      this.btnSrvcUninstall.TabIndex = 4;
      this.btnSrvcUninstall.TabStop = false;
      this.btnSrvcUninstall.Text = "<btnSrvcUninstall>";
      this.btnSrvcUninstall.UseVisualStyleBackColor = true;
      this.btnSrvcUninstall.Click += new System.EventHandler(this.Button_Click);
      // btnSrvcDisable
      this.btnSrvcDisable.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
      this.btnSrvcDisable.Location = new System.Drawing.Point(470, 374);
      this.btnSrvcDisable.Name = "btnSrvcDisable";
      this.btnSrvcDisable.Size = new System.Drawing.Size(90, 23);
      this.btnSrvcDisable.TabIndex = 3;
      this.btnSrvcDisable.TabStop = false;
      this.btnSrvcDisable.Text = "<btnSrvcDisable>";
      this.btnSrvcDisable.UseVisualStyleBackColor = true;
      this.btnSrvcDisable.Click += new System.EventHandler(this.Button_Click);


      // btnSvcExportResults
      this.btnSvcExportResults.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
      this.btnSvcExportResults.Location = new System.Drawing.Point(12, 374);
      this.btnSvcExportResults.Name = "btnSvcExportResults";
      this.btnSvcExportResults.Size = new System.Drawing.Size(135, 23);
      this.btnSvcExportResults.TabIndex = 1;
      this.btnSvcExportResults.TabStop = false;
      this.btnSvcExportResults.Text = "<btnSvcExportResults>";
      this.btnSvcExportResults.UseVisualStyleBackColor = true;
      this.btnSvcExportResults.Click += new System.EventHandler(this.Button_Click);


      // cmsSvcMain
      this.cmsSvcMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.tsmiSvcExportResults});
      this.cmsSvcMain.Name = "cmsSvcMain";
      this.cmsSvcMain.Size = new System.Drawing.Size(242, 48);
      // tsmiSvcExportResults
      this.tsmiSvcExportResults.Name = "tsmiSvcExportResults";
      this.tsmiSvcExportResults.ShortcutKeys = ((Keys)(Keys.S | Keys.Control));
      this.tsmiSvcExportResults.Size = new System.Drawing.Size(241, 22);
      this.tsmiSvcExportResults.Text = "<tsmiSvcExportResults>";
      this.tsmiSvcExportResults.Click += new System.EventHandler(this.MenuStripItem_Click);


      // Form2
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.btnSrvcClose;
      this.ClientSize = new System.Drawing.Size(792, 409);
      this.ContextMenuStrip = cmsSvcMain;
      this.Controls.Add(this.btnSvcExportResults);
      this.Controls.Add(this.btnSrvcDisable);
      this.Controls.Add(this.btnSrvcUninstall);
      this.Controls.Add(this.btnSrvcStop);
      this.Controls.Add(this.btnSrvcClose);
      this.Controls.Add(this.dgvServices);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Name = "Form2";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Form2";

      ((System.ComponentModel.ISupportInitialize)(this.dgvServices)).EndInit();
      this.cmsDgvServices.ResumeLayout(false);
      this.cmsSvcMain.ResumeLayout(false);
      this.ResumeLayout(false);
    }
#endregion "main"

    /// <summary>
    /// Button_Click and the context menu handlers dispatch on these names. The grid code reads
    /// cells by the column names given here.
    /// </summary>
    private System.Windows.Forms.DataGridView dgvServices;
    private System.Windows.Forms.Button btnSrvcClose;
    private System.Windows.Forms.Button btnSrvcStop;
    private System.Windows.Forms.Button btnSrvcUninstall;
    private System.Windows.Forms.DataGridViewCheckBoxColumn colSvcSelected;
    private System.Windows.Forms.DataGridViewTextBoxColumn colServiceName;
    private System.Windows.Forms.DataGridViewTextBoxColumn colServiceLabel;
    private System.Windows.Forms.Button btnSrvcDisable;
    private System.Windows.Forms.ContextMenuStrip cmsDgvServices;
    private ToolStripMenuItem tsmiServiceStop;
    private ToolStripMenuItem tsmiServiceDisable;
    private ToolStripMenuItem tsmiServiceUninstall;
    private Button btnSvcExportResults;
    private ContextMenuStrip cmsSvcMain;
    private ToolStripMenuItem tsmiSvcExportResults;

    private System.ComponentModel.IContainer components;
  }
}

namespace CloseTheDoor
{
	partial class Form1
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.dgvListening = new System.Windows.Forms.DataGridView();
			this.colIpAddress = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colIpPort = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colProtocol = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colProcessName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colProcessId = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colServices = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colPathName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colCompany = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colProductName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colDescription = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.cmsDgvListening = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.tsmiLocateExecutable = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiTerminateProcess = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiServicesDetails = new System.Windows.Forms.ToolStripMenuItem();
			this.mspMain = new System.Windows.Forms.MenuStrip();
			this.tsmiTitleFile = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiSummaryDialog = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiRefresh = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiExportResults = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.tsmiQuit = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiTitleSelection = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiTitleTools = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiTitleCommands = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiTitleWebsites = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiTitleHelp = new System.Windows.Forms.ToolStripMenuItem();
			((System.ComponentModel.ISupportInitialize)(this.dgvListening)).BeginInit();
			this.cmsDgvListening.SuspendLayout();
			this.mspMain.SuspendLayout();
			this.SuspendLayout();
			// 
			// dgvListening
			// 
			this.dgvListening.AllowUserToAddRows = false;
			this.dgvListening.AllowUserToDeleteRows = false;
			this.dgvListening.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dgvListening.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
			this.colIpAddress,
			this.colIpPort,
			this.colProtocol,
			this.colProcessName,
			this.colProcessId,
			this.colServices,
			this.colPathName,
			this.colCompany,
			this.colProductName,
			this.colDescription});
			this.dgvListening.ContextMenuStrip = this.cmsDgvListening;
			this.dgvListening.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dgvListening.Location = new System.Drawing.Point(0, 24);
			this.dgvListening.Name = "dgvListening";
			this.dgvListening.ReadOnly = true;
			this.dgvListening.RowHeadersWidth = 21;
			this.dgvListening.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
			this.dgvListening.RowTemplate.Height = 18;
			this.dgvListening.Size = new System.Drawing.Size(859, 398);
			this.dgvListening.TabIndex = 1;
			this.dgvListening.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvListening_CellDoubleClick);
			// 
			// colIpAddress
			// 
			this.colIpAddress.HeaderText = "<colIpAddress>";
			this.colIpAddress.Name = "colIpAddress";
			this.colIpAddress.ReadOnly = true;
			// 
			// colIpPort
			// 
			this.colIpPort.HeaderText = "<colIpPort>";
			this.colIpPort.Name = "colIpPort";
			this.colIpPort.ReadOnly = true;
			this.colIpPort.Width = 50;
			// 
			// colProtocol
			// 
			this.colProtocol.HeaderText = "<colProtocol>";
			this.colProtocol.Name = "colProtocol";
			this.colProtocol.ReadOnly = true;
			this.colProtocol.Width = 50;
			// 
			// colProcessName
			// 
			this.colProcessName.HeaderText = "<colProcessName>";
			this.colProcessName.Name = "colProcessName";
			this.colProcessName.ReadOnly = true;
			// 
			// colProcessId
			// 
			this.colProcessId.HeaderText = "<colProcessId>";
			this.colProcessId.Name = "colProcessId";
			this.colProcessId.ReadOnly = true;
			this.colProcessId.Width = 50;
			// 
			// colServices
			// 
			this.colServices.HeaderText = "<colServices>";
			this.colServices.Name = "colServices";
			this.colServices.ReadOnly = true;
			this.colServices.Width = 150;
			// 
			// colPathName
			// 
			this.colPathName.HeaderText = "<colPathName>";
			this.colPathName.Name = "colPathName";
			this.colPathName.ReadOnly = true;
			this.colPathName.Visible = false;
			this.colPathName.Width = 150;
			// 
			// colCompany
			// 
			this.colCompany.HeaderText = "<colCompany>";
			this.colCompany.Name = "colCompany";
			this.colCompany.ReadOnly = true;
			this.colCompany.Width = 150;
			// 
			// colProductName
			// 
			this.colProductName.HeaderText = "<colProductName>";
			this.colProductName.Name = "colProductName";
			this.colProductName.ReadOnly = true;
			this.colProductName.Width = 150;
			// 
			// colDescription
			// 
			this.colDescription.HeaderText = "<colDescription>";
			this.colDescription.Name = "colDescription";
			this.colDescription.ReadOnly = true;
			this.colDescription.Width = 250;
			// 
			// cmsDgvListening
			// 
			this.cmsDgvListening.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.tsmiLocateExecutable,
			this.tsmiTerminateProcess,
			this.tsmiServicesDetails});
			this.cmsDgvListening.Name = "cmsDgvListening";
			this.cmsDgvListening.Size = new System.Drawing.Size(208, 92);
			// 
			// tsmiLocateExecutable
			// 
			this.tsmiLocateExecutable.Name = "tsmiLocateExecutable";
			this.tsmiLocateExecutable.Size = new System.Drawing.Size(207, 22);
			this.tsmiLocateExecutable.Text = "<tsmiLocateExecutable>";
			this.tsmiLocateExecutable.Click += new System.EventHandler(this.ContextMenuItem_Click);
			// 
			// tsmiTerminateProcess
			// 
			this.tsmiTerminateProcess.Name = "tsmiTerminateProcess";
			this.tsmiTerminateProcess.Size = new System.Drawing.Size(207, 22);
			this.tsmiTerminateProcess.Text = "<tsmiTerminateProcess>";
			this.tsmiTerminateProcess.Click += new System.EventHandler(this.ContextMenuItem_Click);
			// 
			// tsmiServicesDetails
			// 
			this.tsmiServicesDetails.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
			this.tsmiServicesDetails.Name = "tsmiServicesDetails";
			this.tsmiServicesDetails.Size = new System.Drawing.Size(207, 22);
			this.tsmiServicesDetails.Text = "<tsmiServicesDetails>";
			this.tsmiServicesDetails.Click += new System.EventHandler(this.ContextMenuItem_Click);
			// 
			// mspMain
			// 
			this.mspMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.tsmiTitleFile,
			this.tsmiTitleSelection,
			this.tsmiTitleTools,
			this.tsmiTitleCommands,
			this.tsmiTitleWebsites,
			this.tsmiTitleHelp});
			this.mspMain.Location = new System.Drawing.Point(0, 0);
			this.mspMain.Name = "mspMain";
			this.mspMain.Size = new System.Drawing.Size(859, 24);
			this.mspMain.TabIndex = 0;
			this.mspMain.Text = "mspMain";
			// 
			// tsmiTitleFile
			// 
			this.tsmiTitleFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.tsmiSummaryDialog,
			this.tsmiRefresh,
			this.tsmiExportResults,
			this.toolStripSeparator1,
			this.tsmiQuit});
			this.tsmiTitleFile.Name = "tsmiTitleFile";
			this.tsmiTitleFile.Size = new System.Drawing.Size(99, 20);
			this.tsmiTitleFile.Text = "<tsmiTitleFile>";
			// 
			// tsmiSummaryDialog
			// 
			this.tsmiSummaryDialog.Name = "tsmiSummaryDialog";
			this.tsmiSummaryDialog.ShortcutKeys = System.Windows.Forms.Keys.F4;
			this.tsmiSummaryDialog.Size = new System.Drawing.Size(223, 22);
			this.tsmiSummaryDialog.Text = "<tsmiSummaryDialog>";
			this.tsmiSummaryDialog.Click += new System.EventHandler(this.MenuStripItem_Click);
			// 
			// tsmiRefresh
			// 
			this.tsmiRefresh.Name = "tsmiRefresh";
			this.tsmiRefresh.ShortcutKeys = System.Windows.Forms.Keys.F5;
			this.tsmiRefresh.Size = new System.Drawing.Size(223, 22);
			this.tsmiRefresh.Text = "<tsmiRefresh>";
			this.tsmiRefresh.Click += new System.EventHandler(this.MenuStripItem_Click);
			// 
			// tsmiExportResults
			// 
			this.tsmiExportResults.Name = "tsmiExportResults";
			this.tsmiExportResults.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
			this.tsmiExportResults.Size = new System.Drawing.Size(223, 22);
			this.tsmiExportResults.Text = "<tsmiExportResults>";
			this.tsmiExportResults.Click += new System.EventHandler(this.MenuStripItem_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(220, 6);
			// 
			// tsmiQuit
			// 
			this.tsmiQuit.Name = "tsmiQuit";
			this.tsmiQuit.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.F4)));
			this.tsmiQuit.Size = new System.Drawing.Size(223, 22);
			this.tsmiQuit.Text = "<tsmiQuit>";
			this.tsmiQuit.Click += new System.EventHandler(this.MenuStripItem_Click);
			// 
			// tsmiTitleSelection
			// 
			this.tsmiTitleSelection.Name = "tsmiTitleSelection";
			this.tsmiTitleSelection.Size = new System.Drawing.Size(129, 20);
			this.tsmiTitleSelection.Text = "<tsmiTitleSelection>";
			// 
			// tsmiTitleTools
			// 
			this.tsmiTitleTools.Name = "tsmiTitleTools";
			this.tsmiTitleTools.Size = new System.Drawing.Size(110, 20);
			this.tsmiTitleTools.Text = "<tsmiTitleTools>";
			// 
			// tsmiTitleCommands
			// 
			this.tsmiTitleCommands.Name = "tsmiTitleCommands";
			this.tsmiTitleCommands.Size = new System.Drawing.Size(143, 20);
			this.tsmiTitleCommands.Text = "<tsmiTitleCommands>";
			// 
			// tsmiTitleWebsites
			// 
			this.tsmiTitleWebsites.Name = "tsmiTitleWebsites";
			this.tsmiTitleWebsites.Size = new System.Drawing.Size(128, 20);
			this.tsmiTitleWebsites.Text = "<tsmiTitleWebsites>";
			// 
			// tsmiTitleHelp
			// 
			this.tsmiTitleHelp.Name = "tsmiTitleHelp";
			this.tsmiTitleHelp.Size = new System.Drawing.Size(106, 20);
			this.tsmiTitleHelp.Text = "<tsmiTitleHelp>";
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(859, 422);
			this.Controls.Add(this.dgvListening);
			this.Controls.Add(this.mspMain);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.mspMain;
			this.Name = "Form1";
			this.Text = "Form1";
			this.Shown += new System.EventHandler(this.Form1_Shown);
			((System.ComponentModel.ISupportInitialize)(this.dgvListening)).EndInit();
			this.cmsDgvListening.ResumeLayout(false);
			this.mspMain.ResumeLayout(false);
			this.mspMain.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.DataGridView dgvListening;
		private System.Windows.Forms.ContextMenuStrip cmsDgvListening;
		private System.Windows.Forms.ToolStripMenuItem tsmiLocateExecutable;
		private System.Windows.Forms.ToolStripMenuItem tsmiTerminateProcess;
		private System.Windows.Forms.ToolStripMenuItem tsmiServicesDetails;
		private System.Windows.Forms.MenuStrip mspMain;
		private System.Windows.Forms.ToolStripMenuItem tsmiTitleFile;
		private System.Windows.Forms.ToolStripMenuItem tsmiTitleTools;
		private System.Windows.Forms.ToolStripMenuItem tsmiTitleCommands;
		private System.Windows.Forms.ToolStripMenuItem tsmiRefresh;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem tsmiQuit;
		private System.Windows.Forms.ToolStripMenuItem tsmiTitleHelp;
		private System.Windows.Forms.ToolStripMenuItem tsmiExportResults;
		private System.Windows.Forms.DataGridViewTextBoxColumn colIpAddress;
		private System.Windows.Forms.DataGridViewTextBoxColumn colIpPort;
		private System.Windows.Forms.DataGridViewTextBoxColumn colProtocol;
		private System.Windows.Forms.DataGridViewTextBoxColumn colProcessName;
		private System.Windows.Forms.DataGridViewTextBoxColumn colProcessId;
		private System.Windows.Forms.DataGridViewTextBoxColumn colServices;
		private System.Windows.Forms.DataGridViewTextBoxColumn colPathName;
		private System.Windows.Forms.DataGridViewTextBoxColumn colCompany;
		private System.Windows.Forms.DataGridViewTextBoxColumn colProductName;
		private System.Windows.Forms.DataGridViewTextBoxColumn colDescription;
		private System.Windows.Forms.ToolStripMenuItem tsmiTitleWebsites;
		private System.Windows.Forms.ToolStripMenuItem tsmiTitleSelection;
		private System.Windows.Forms.ToolStripMenuItem tsmiSummaryDialog;
	}
}

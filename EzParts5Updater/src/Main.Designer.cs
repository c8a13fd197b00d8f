using System;
using System.Windows.Forms;
namespace EzParts5Updater
{
	partial class Main
	{
		const int GWL_EXSTYLE = (-20);

		const int WS_EX_TOOLWINDOW = 0x0080;
		const int WS_EX_APPWINDOW = 0x40000;

		[System.Runtime.InteropServices.DllImport(Strings.dllName)]
		public static extern int SetWindowLong(IntPtr window, int index, int value);

		[System.Runtime.InteropServices.DllImport(Strings.dllName)]
		public static extern int GetWindowLong(IntPtr window, int index);

		#region Windows Form Designer generated code

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Panel plleft;
		public System.Windows.Forms.TabControl tcWizard;
		public System.Windows.Forms.TabPage tpSelectManufacturer;
		private System.Windows.Forms.TabPage tpUpdateProgress;
		public System.Windows.Forms.TabPage tpFinish;
		private System.Windows.Forms.Label lbUpdateStatus;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Button btBack;
		private System.Windows.Forms.Button btNext;
		protected internal System.Windows.Forms.ListView lvMFG;
		protected System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.TabPage tpIntro;
		private System.Windows.Forms.Label lbDatabaseDownloadProgress;
		private System.Windows.Forms.ProgressBar pbDatabaseUpdate;
		private System.Windows.Forms.Label lbResourcesUpdateProgress;
		private System.Windows.Forms.ProgressBar pbResourceDownload;
		private System.Windows.Forms.ProgressBar pbResourcesUpdate;
		private System.Windows.Forms.Label lbResourceDownloadProgress;
		private System.Windows.Forms.Label lbStep1;
		private System.Windows.Forms.Label lbStep2;
		private System.Windows.Forms.Label lbIntro;
		private System.Windows.Forms.Label lbStep3;

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
			this.plleft = new System.Windows.Forms.Panel();
			this.tcWizard = new System.Windows.Forms.TabControl();
			this.tpIntro = new System.Windows.Forms.TabPage();
			this.lbIntro = new System.Windows.Forms.Label();
			this.tpSelectManufacturer = new System.Windows.Forms.TabPage();
			this.lvMFG = new System.Windows.Forms.ListView();
			this.columnHeader1 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.columnHeader2 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.columnHeader3 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.tpUpdateProgress = new System.Windows.Forms.TabPage();
			this.lbStep3 = new System.Windows.Forms.Label();
			this.lbStep2 = new System.Windows.Forms.Label();
			this.lbDatabaseDownloadProgress = new System.Windows.Forms.Label();
			this.pbDatabaseUpdate = new System.Windows.Forms.ProgressBar();
			this.lbResourcesUpdateProgress = new System.Windows.Forms.Label();
			this.pbResourceDownload = new System.Windows.Forms.ProgressBar();
			this.pbResourcesUpdate = new System.Windows.Forms.ProgressBar();
			this.lbResourceDownloadProgress = new System.Windows.Forms.Label();
			this.lbStep1 = new System.Windows.Forms.Label();
			this.tpFinish = new System.Windows.Forms.TabPage();
			this.lbUpdateStatus = new System.Windows.Forms.Label();
			this.panel1 = new System.Windows.Forms.Panel();
			this.btBack = new System.Windows.Forms.Button();
			this.btNext = new System.Windows.Forms.Button();
			this.plleft.SuspendLayout();
			this.tcWizard.SuspendLayout();
			this.tpIntro.SuspendLayout();
			this.tpSelectManufacturer.SuspendLayout();
			this.tpUpdateProgress.SuspendLayout();
			this.tpFinish.SuspendLayout();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// plleft
			// 
			this.plleft.Controls.Add(this.tcWizard);
			this.plleft.Controls.Add(this.panel1);
			this.plleft.Dock = System.Windows.Forms.DockStyle.Fill;
			this.plleft.Location = new System.Drawing.Point(0, 0);
			this.plleft.Name = "plleft";
			this.plleft.Size = new System.Drawing.Size(750, 307);
			this.plleft.TabIndex = 3;
			// 
			// tcWizard
			// 
			this.tcWizard.Appearance = System.Windows.Forms.TabAppearance.Buttons;
			this.tcWizard.Controls.Add(this.tpIntro);
			this.tcWizard.Controls.Add(this.tpSelectManufacturer);
			this.tcWizard.Controls.Add(this.tpUpdateProgress);
			this.tcWizard.Controls.Add(this.tpFinish);
			this.tcWizard.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tcWizard.ItemSize = new System.Drawing.Size(80, 20);
			this.tcWizard.Location = new System.Drawing.Point(0, 0);
			this.tcWizard.Name = "tcWizard";
			this.tcWizard.SelectedIndex = 0;
			this.tcWizard.Size = new System.Drawing.Size(750, 274);
			this.tcWizard.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
			this.tcWizard.TabIndex = 19;
			// 
			// tpIntro
			// 
			this.tpIntro.Controls.Add(this.lbIntro);
			this.tpIntro.Location = new System.Drawing.Point(4, 24);
			this.tpIntro.Name = "tpIntro";
			this.tpIntro.Size = new System.Drawing.Size(742, 246);
			this.tpIntro.TabIndex = 3;
			this.tpIntro.Text = "Intro";
			this.tpIntro.UseVisualStyleBackColor = true;
			// 
			// lbIntro
			// 
			this.lbIntro.AutoSize = true;
			this.lbIntro.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.lbIntro.Location = new System.Drawing.Point(8, 15);
			this.lbIntro.Name = "lbIntro";
			this.lbIntro.Size = new System.Drawing.Size(520, 17);
			this.lbIntro.TabIndex = 1;
			this.lbIntro.Text = "Welcome to EzParts5 Updater program. Press Next button to continue.";
			// 
			// tpSelectManufacturer
			// 
			this.tpSelectManufacturer.Controls.Add(this.lvMFG);
			this.tpSelectManufacturer.Location = new System.Drawing.Point(4, 24);
			this.tpSelectManufacturer.Name = "tpSelectManufacturer";
			this.tpSelectManufacturer.Padding = new System.Windows.Forms.Padding(3);
			this.tpSelectManufacturer.Size = new System.Drawing.Size(742, 246);
			this.tpSelectManufacturer.TabIndex = 0;
			this.tpSelectManufacturer.Text = "Select Manufacturer";
			this.tpSelectManufacturer.UseVisualStyleBackColor = true;
			// 
			// lvMFG
			// 
			this.lvMFG.CheckBoxes = true;
			this.lvMFG.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
			this.lvMFG.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lvMFG.FullRowSelect = true;
			this.lvMFG.Location = new System.Drawing.Point(3, 3);
			this.lvMFG.MultiSelect = false;
			this.lvMFG.Name = "lvMFG";
			this.lvMFG.Size = new System.Drawing.Size(736, 240);
			this.lvMFG.TabIndex = 4;
			this.lvMFG.UseCompatibleStateImageBehavior = false;
			this.lvMFG.View = System.Windows.Forms.View.Details;
			this.lvMFG.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.lvMFG_ItemChecked);
			this.lvMFG.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.lvMFG_ItemCheck);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Manufacturer";
			this.columnHeader1.Width = 177;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Database";
			this.columnHeader2.Width = 132;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Resources Path";
			this.columnHeader3.Width = 324;
			// 
			// tpUpdateProgress
			// 
			this.tpUpdateProgress.Controls.Add(this.lbStep3);
			this.tpUpdateProgress.Controls.Add(this.lbStep2);
			this.tpUpdateProgress.Controls.Add(this.lbDatabaseDownloadProgress);
			this.tpUpdateProgress.Controls.Add(this.pbDatabaseUpdate);
			this.tpUpdateProgress.Controls.Add(this.lbResourcesUpdateProgress);
			this.tpUpdateProgress.Controls.Add(this.pbResourceDownload);
			this.tpUpdateProgress.Controls.Add(this.pbResourcesUpdate);
			this.tpUpdateProgress.Controls.Add(this.lbResourceDownloadProgress);
			this.tpUpdateProgress.Controls.Add(this.lbStep1);
			this.tpUpdateProgress.Location = new System.Drawing.Point(4, 24);
			this.tpUpdateProgress.Name = "tpUpdateProgress";
			this.tpUpdateProgress.Padding = new System.Windows.Forms.Padding(3);
			this.tpUpdateProgress.Size = new System.Drawing.Size(742, 246);
			this.tpUpdateProgress.TabIndex = 2;
			this.tpUpdateProgress.Text = "Update Progress";
			this.tpUpdateProgress.UseVisualStyleBackColor = true;
			// 
			// lbStep3
			// 
			this.lbStep3.AutoSize = true;
			this.lbStep3.Location = new System.Drawing.Point(9, 159);
			this.lbStep3.Name = "lbStep3";
			this.lbStep3.Size = new System.Drawing.Size(139, 13);
			this.lbStep3.TabIndex = 13;
			this.lbStep3.Text = "Step 3 - Updating Database";
			this.lbStep3.Visible = false;
			// 
			// lbStep2
			// 
			this.lbStep2.AutoSize = true;
			this.lbStep2.Location = new System.Drawing.Point(9, 45);
			this.lbStep2.Name = "lbStep2";
			this.lbStep2.Size = new System.Drawing.Size(144, 13);
			this.lbStep2.TabIndex = 12;
			this.lbStep2.Text = "Step 2 - Updating Resources";
			this.lbStep2.Visible = false;
			// 
			// lbDatabaseDownloadProgress
			// 
			this.lbDatabaseDownloadProgress.AutoSize = true;
			this.lbDatabaseDownloadProgress.Location = new System.Drawing.Point(19, 186);
			this.lbDatabaseDownloadProgress.Name = "lbDatabaseDownloadProgress";
			this.lbDatabaseDownloadProgress.Size = new System.Drawing.Size(129, 13);
			this.lbDatabaseDownloadProgress.TabIndex = 11;
			this.lbDatabaseDownloadProgress.Text = "DatabaseUpdateProgress";
			this.lbDatabaseDownloadProgress.Visible = false;
			// 
			// pbDatabaseUpdate
			// 
			this.pbDatabaseUpdate.Location = new System.Drawing.Point(22, 202);
			this.pbDatabaseUpdate.Name = "pbDatabaseUpdate";
			this.pbDatabaseUpdate.Size = new System.Drawing.Size(696, 13);
			this.pbDatabaseUpdate.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this.pbDatabaseUpdate.TabIndex = 10;
			this.pbDatabaseUpdate.Visible = false;
			// 
			// lbResourcesUpdateProgress
			// 
			this.lbResourcesUpdateProgress.AutoSize = true;
			this.lbResourcesUpdateProgress.Location = new System.Drawing.Point(19, 116);
			this.lbResourcesUpdateProgress.Name = "lbResourcesUpdateProgress";
			this.lbResourcesUpdateProgress.Size = new System.Drawing.Size(134, 13);
			this.lbResourcesUpdateProgress.TabIndex = 8;
			this.lbResourcesUpdateProgress.Text = "ResourcesUpdateProgress";
			this.lbResourcesUpdateProgress.Visible = false;
			// 
			// pbResourceDownload
			// 
			this.pbResourceDownload.Location = new System.Drawing.Point(22, 87);
			this.pbResourceDownload.Name = "pbResourceDownload";
			this.pbResourceDownload.Size = new System.Drawing.Size(696, 13);
			this.pbResourceDownload.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this.pbResourceDownload.TabIndex = 7;
			this.pbResourceDownload.Visible = false;
			// 
			// pbResourcesUpdate
			// 
			this.pbResourcesUpdate.Location = new System.Drawing.Point(22, 132);
			this.pbResourcesUpdate.Name = "pbResourcesUpdate";
			this.pbResourcesUpdate.Size = new System.Drawing.Size(696, 13);
			this.pbResourcesUpdate.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this.pbResourcesUpdate.TabIndex = 6;
			this.pbResourcesUpdate.Visible = false;
			// 
			// lbResourceDownloadProgress
			// 
			this.lbResourceDownloadProgress.AutoSize = true;
			this.lbResourceDownloadProgress.Location = new System.Drawing.Point(19, 71);
			this.lbResourceDownloadProgress.Name = "lbResourceDownloadProgress";
			this.lbResourceDownloadProgress.Size = new System.Drawing.Size(142, 13);
			this.lbResourceDownloadProgress.TabIndex = 5;
			this.lbResourceDownloadProgress.Text = "ResourceDownloadProgress";
			this.lbResourceDownloadProgress.Visible = false;
			// 
			// lbStep1
			// 
			this.lbStep1.AutoSize = true;
			this.lbStep1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.lbStep1.Location = new System.Drawing.Point(9, 15);
			this.lbStep1.Name = "lbStep1";
			this.lbStep1.Size = new System.Drawing.Size(92, 13);
			this.lbStep1.TabIndex = 1;
			this.lbStep1.Text = "Step 1 - Initializing";
			// 
			// tpFinish
			// 
			this.tpFinish.Controls.Add(this.lbUpdateStatus);
			this.tpFinish.Location = new System.Drawing.Point(4, 24);
			this.tpFinish.Name = "tpFinish";
			this.tpFinish.Padding = new System.Windows.Forms.Padding(3);
			this.tpFinish.Size = new System.Drawing.Size(742, 246);
			this.tpFinish.TabIndex = 1;
			this.tpFinish.Text = "Finish";
			this.tpFinish.UseVisualStyleBackColor = true;
			// 
			// lbUpdateStatus
			// 
			this.lbUpdateStatus.AutoSize = true;
			this.lbUpdateStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.lbUpdateStatus.Location = new System.Drawing.Point(45, 15);
			this.lbUpdateStatus.Name = "lbUpdateStatus";
			this.lbUpdateStatus.Size = new System.Drawing.Size(119, 17);
			this.lbUpdateStatus.TabIndex = 0;
			this.lbUpdateStatus.Text = "lbUpdateStatus";
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.btBack);
			this.panel1.Controls.Add(this.btNext);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel1.Location = new System.Drawing.Point(0, 274);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(750, 33);
			this.panel1.TabIndex = 1;
			// 
			// btBack
			// 
			this.btBack.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btBack.Location = new System.Drawing.Point(582, 3);
			this.btBack.Name = "btBack";
			this.btBack.Size = new System.Drawing.Size(75, 23);
			this.btBack.TabIndex = 9;
			this.btBack.Text = "<< Back";
			this.btBack.UseVisualStyleBackColor = true;
			this.btBack.Click += new System.EventHandler(this.btBack_Click);
			// 
			// btNext
			// 
			this.btNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btNext.Location = new System.Drawing.Point(663, 3);
			this.btNext.Name = "btNext";
			this.btNext.Size = new System.Drawing.Size(75, 23);
			this.btNext.TabIndex = 8;
			this.btNext.Text = "Next >>";
			this.btNext.UseVisualStyleBackColor = true;
			this.btNext.Click += new System.EventHandler(this.btNext_Click);
			// 
			// Main
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(750, 307);
			this.Controls.Add(this.plleft);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimumSize = new System.Drawing.Size(756, 332);
			this.Name = "Main";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Main";
			this.Load += new System.EventHandler(this.Main_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
			this.plleft.ResumeLayout(false);
			this.tcWizard.ResumeLayout(false);
			this.tpIntro.ResumeLayout(false);
			this.tpIntro.PerformLayout();
			this.tpSelectManufacturer.ResumeLayout(false);
			this.tpUpdateProgress.ResumeLayout(false);
			this.tpUpdateProgress.PerformLayout();
			this.tpFinish.ResumeLayout(false);
			this.tpFinish.PerformLayout();
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion
	}
}

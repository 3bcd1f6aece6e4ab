using System.Drawing;
using System.Windows.Forms;

namespace Startnet
{
    partial class Main
    {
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
            components = new System.ComponentModel.Container();
            tlpMain = new TableLayoutPanel();
            lbTitle = new Label();
            lbInfo = new Label();
            tlpRunTime = new TableLayoutPanel();
            lbRunTitle = new Label();
            lbTime = new Label();
            rbLog = new RichTextBox();
            progressBar = new ProgressBar();
            lbVersion = new Label();
            lbCopyright = new Label();
            gbMain = new GroupBox();
            tlpMenu = new TableLayoutPanel();
            tlpLeft = new TableLayoutPanel();
            gbBiosVendor = new GroupBox();
            tlpBios = new TableLayoutPanel();
            rbtnAmi = new RadioButton();
            rbtnInsyde = new RadioButton();
            rbtnOtherBios = new RadioButton();
            gbInboxDisk = new GroupBox();
            tlpDisk = new TableLayoutPanel();
            rbtneMMC = new RadioButton();
            rbtnSSD = new RadioButton();
            rbtnDisk = new RadioButton();
            gbOsSwitch = new GroupBox();
            tlpOsSwitch = new TableLayoutPanel();
            rbtnSingleOS = new RadioButton();
            rbtnDualOS = new RadioButton();
            tlpGhost = new TableLayoutPanel();
            rbtnBackup = new RadioButton();
            rbtnRestore = new RadioButton();
            gbRight = new GroupBox();
            tlpRight = new TableLayoutPanel();
            cbFormatDisk = new CheckBox();
            cbReBuiltOs = new CheckBox();
            cbCName = new CheckBox();
            tbCName = new TextBox();
            cbCSize = new CheckBox();
            tbCSize = new TextBox();
            cbCreateMultiPar = new CheckBox();
            cbCustomTools = new CheckBox();
            cbDName = new CheckBox();
            tbDName = new TextBox();
            cbOneKeyRec = new CheckBox();
            cbRecName = new CheckBox();
            tbRecName = new TextBox();
            cbRecPath = new CheckBox();
            tbRecPath = new TextBox();
            cbPbrSize = new CheckBox();
            tbPbrSize = new TextBox();
            tlpButtons = new TableLayoutPanel();
            btnReCall = new Button();
            btnCaptureImage = new Button();
            btnRunCmd = new Button();
            gbExit = new GroupBox();
            btnShutdown = new Button();
            btnReboot = new Button();
            SuspendLayout();

            void Grid(TableLayoutPanel panel, int columns, params Control[] cells)
            {
                int rows = (cells.Length + columns - 1) / columns;
                panel.Dock = DockStyle.Fill;
                panel.Margin = new Padding(0);
                panel.ColumnCount = columns;
                panel.RowCount = rows;
                for (int i = 0; i < columns; i++)
                {
                    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / columns));
                }
                for (int i = 0; i < rows; i++)
                {
                    panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / rows));
                }
                for (int i = 0; i < cells.Length; i++)
                {
                    if (cells[i] != null)
                    {
                        cells[i].Dock = DockStyle.Fill;
                        panel.Controls.Add(cells[i], i % columns, i / columns);
                    }
                }
            }

            void Group(GroupBox group, Control content)
            {
                group.Dock = DockStyle.Fill;
                group.Controls.Add(content);
            }

            tlpMain.Dock = DockStyle.Fill;
            tlpMain.ColumnCount = 2;
            tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            tlpMain.RowCount = 5;
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            tlpMain.Controls.Add(lbTitle, 0, 0);
            tlpMain.Controls.Add(lbInfo, 1, 0);
            tlpMain.Controls.Add(tlpRunTime, 0, 1);
            tlpMain.SetColumnSpan(tlpRunTime, 2);
            tlpMain.Controls.Add(rbLog, 0, 2);
            tlpMain.Controls.Add(gbMain, 1, 2);
            tlpMain.Controls.Add(progressBar, 0, 3);
            tlpMain.SetColumnSpan(progressBar, 2);
            tlpMain.Controls.Add(lbVersion, 0, 4);
            tlpMain.Controls.Add(lbCopyright, 1, 4);
            tlpMain.Paint += TlpMain_Paint;

            lbTitle.Dock = DockStyle.Fill;
            lbTitle.Font = new Font(SystemFonts.DefaultFont.FontFamily, 16F, FontStyle.Bold);
            lbTitle.TextAlign = ContentAlignment.MiddleLeft;
            lbInfo.Dock = DockStyle.Fill;
            lbInfo.TextAlign = ContentAlignment.MiddleRight;
            Grid(tlpRunTime, 2, lbRunTitle, lbTime);
            lbRunTitle.Font = new Font(SystemFonts.DefaultFont.FontFamily, 12F, FontStyle.Bold);
            lbRunTitle.TextAlign = ContentAlignment.MiddleLeft;
            lbTime.Font = new Font(SystemFonts.DefaultFont.FontFamily, 12F, FontStyle.Bold);
            lbTime.Text = "00:00:00";
            lbTime.BackColor = Color.Black;
            lbTime.ForeColor = SystemColors.Control;
            lbTime.TextAlign = ContentAlignment.MiddleRight;
            rbLog.Dock = DockStyle.Fill;
            rbLog.ReadOnly = true;
            rbLog.BackColor = Color.White;
            progressBar.Dock = DockStyle.Fill;
            lbVersion.Dock = DockStyle.Fill;
            lbVersion.TextAlign = ContentAlignment.MiddleLeft;
            lbCopyright.Dock = DockStyle.Fill;
            lbCopyright.TextAlign = ContentAlignment.MiddleRight;

            Group(gbMain, tlpMenu);
            tlpMenu.Dock = DockStyle.Fill;
            tlpMenu.ColumnCount = 2;
            tlpMenu.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            tlpMenu.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));
            tlpMenu.RowCount = 2;
            tlpMenu.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpMenu.RowStyles.Add(new RowStyle(SizeType.Absolute, 110F));
            tlpMenu.Controls.Add(tlpLeft, 0, 0);
            tlpMenu.Controls.Add(gbRight, 1, 0);
            tlpMenu.Controls.Add(tlpButtons, 0, 1);
            tlpMenu.SetColumnSpan(tlpButtons, 2);

            Grid(tlpLeft, 1, gbBiosVendor, gbInboxDisk, gbOsSwitch, tlpGhost);
            tlpLeft.RowStyles[3] = new RowStyle(SizeType.Absolute, 30F);
            Group(gbBiosVendor, tlpBios);
            Grid(tlpBios, 1, rbtnAmi, rbtnInsyde, rbtnOtherBios);
            rbtnAmi.Text = "AMI";
            rbtnInsyde.Text = "Insyde";
            Group(gbInboxDisk, tlpDisk);
            Grid(tlpDisk, 1, rbtneMMC, rbtnSSD, rbtnDisk);
            rbtneMMC.Text = "eMMC";
            rbtneMMC.Enabled = false;
            rbtneMMC.CheckedChanged += RbtnDisk_CheckedChanged;
            rbtnSSD.Text = "SSD";
            rbtnSSD.Enabled = false;
            rbtnSSD.CheckedChanged += RbtnDisk_CheckedChanged;
            rbtnDisk.Text = "HDD";
            rbtnDisk.Enabled = false;
            rbtnDisk.CheckedChanged += RbtnDisk_CheckedChanged;
            Group(gbOsSwitch, tlpOsSwitch);
            Grid(tlpOsSwitch, 1, rbtnSingleOS, rbtnDualOS);
            Grid(tlpGhost, 2, rbtnBackup, rbtnRestore);
            rbtnBackup.Text = "Backup";
            rbtnBackup.Checked = true;
            rbtnRestore.Text = "Restore";

            Group(gbRight, tlpRight);
            Grid(tlpRight, 2,
                cbFormatDisk, cbReBuiltOs,
                cbCName, tbCName,
                cbCSize, tbCSize,
                cbCreateMultiPar, cbCustomTools,
                cbDName, tbDName,
                cbOneKeyRec, null,
                cbRecName, tbRecName,
                cbRecPath, tbRecPath,
                cbPbrSize, tbPbrSize);
            cbCustomTools.Visible = false;

            Grid(tlpButtons, 2, btnReCall, btnCaptureImage, btnRunCmd, gbExit);
            TableLayoutPanel tlpExit = new TableLayoutPanel();
            Group(gbExit, tlpExit);
            Grid(tlpExit, 2, btnShutdown, btnReboot);
            btnReCall.Click += BtnReCall_Click;
            btnCaptureImage.Click += BtnCaptureImage_Click;
            btnRunCmd.Click += BtnRunCmd_Click;
            btnShutdown.Click += BtnShutdown_Click;
            btnReboot.Click += BtnReboot_Click;

            Size = new Size(1024, 700);
            Controls.Add(tlpMain);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Startnet";
            Load += Main_Load;
            ResumeLayout(false);
        }
    }
}

/*
 * Runs a factory imaging session inside WinPE behind a Windows Forms window. The constructor loads
 * localized strings, picks the DISM executable, writes a default Startnet.ini if none exists and
 * starts a one-second timer. Main_Load fills the labels, runs wpeinit under WinPE and then starts
 * a foreground worker thread. That thread detects the BIOS vendor through wmic, counts the
 * built-in disks by type and loads the ini settings onto the UI thread. It then stops early or
 * applies the image. InitBuiltInDisk must run before InitGuiValueFromIni, because the disk radio
 * buttons are chosen by their Enabled state, which disk detection sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Reflection;
using System.Text;
using System.Resources;
using System.Diagnostics;
using System.Management;
using System.Windows.Forms;
using RentaTo;
using Startnet;
using Startnet.Properties;
using System.Text.RegularExpressions;
using System.Drawing;

namespace Startnet
{
    public partial class Main : Form
    { 
        /// <summary>
        /// Set once in the constructor. It decides whether wpeinit runs and whether the worker goes
        /// past the ini load or exits the application.
        /// </summary>
        private bool IsRunWinPE;
        /// <summary>
        /// Read from Setting/OnlyStartWinPE. When true, the worker stops after preparing the
        /// storage device and applies nothing.
        /// </summary>
        private bool IsOnlyStartWinPE;
        private bool IsLowlevelFormatDisk;
        private bool IsCreateMultiPar;
        /// <summary>
        /// The ini default is "1", so this is on unless the ini holds exactly "0".
        /// </summary>
        private bool IsCpuHighPerformance;
        private bool IsOneKeyRecovery;
        private bool IsBackupUnattend;
        private bool IsEfiForDualOs;
        /// <summary>
        /// 1 or 2 when the ini CreateMultiPartition key is "1" or "2", and 0 for any other value.
        /// </summary>
        private int CreateMultiPartition;
        /// <summary>
        /// Reset to 0 on every ini load. It only gets a DSize value when the multi-partition
        /// checkbox conditions are met.
        /// </summary>
        private int MultiPartitionSize;

        private const string REAGENTLOG = "X:\\Reagent.log";

        /// <summary>
        /// Replaced by each InitBuiltInDisk call with the list from Utils.GetBuiltInDiskInfo.
        /// </summary>
        private static List<Utils.DiskDrive> builtInDiskInfo;
        /// <summary>
        /// Incremented once per classified disk by InitBuiltInDisk. Nothing in this file resets
        /// these counters.
        /// </summary>
        private int eMMCCount;
        private int SATASSDCount;
        private int PCIESSDCount;
        private int SSDCount;
        private int HDDCount;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpMain;
        private System.Windows.Forms.Label lbCopyright;
        private System.Windows.Forms.TableLayoutPanel tlpMenu;
        public System.Windows.Forms.RichTextBox rbLog;
        private System.Windows.Forms.Button btnCaptureImage;
        private System.Windows.Forms.TableLayoutPanel tlpButtons;
        private System.Windows.Forms.TableLayoutPanel tlpLeft;
        private System.Windows.Forms.GroupBox gbInboxDisk;
        private System.Windows.Forms.TableLayoutPanel tlpDisk;
        private System.Windows.Forms.RadioButton rbtnSSD;
        private System.Windows.Forms.RadioButton rbtneMMC;
        private System.Windows.Forms.RadioButton rbtnDisk;
        private System.Windows.Forms.Button btnReCall;
        private System.Windows.Forms.GroupBox gbBiosVendor;
        private System.Windows.Forms.TableLayoutPanel tlpBios;
        private System.Windows.Forms.RadioButton rbtnAmi;
        private System.Windows.Forms.RadioButton rbtnInsyde;
        private System.Windows.Forms.RadioButton rbtnOtherBios;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Button btnRunCmd;
        private System.Windows.Forms.GroupBox gbOsSwitch;
        private System.Windows.Forms.TableLayoutPanel tlpOsSwitch;
        private System.Windows.Forms.RadioButton rbtnDualOS;
        private System.Windows.Forms.RadioButton rbtnSingleOS;
        private System.Windows.Forms.Button btnShutdown;
        private System.Windows.Forms.Label lbTime;
        private System.Windows.Forms.GroupBox gbExit;
        private System.Windows.Forms.Label lbVersion;
        private System.Windows.Forms.GroupBox gbRight;
        private System.Windows.Forms.TableLayoutPanel tlpRight;
        private System.Windows.Forms.CheckBox cbCName;
        private System.Windows.Forms.CheckBox cbCSize;
        private System.Windows.Forms.CheckBox cbDName;
        private System.Windows.Forms.TextBox tbCName;
        private System.Windows.Forms.TextBox tbCSize;
        private System.Windows.Forms.TextBox tbDName;
        private System.Windows.Forms.TextBox tbRecName;
        private System.Windows.Forms.CheckBox cbRecName;
        private System.Windows.Forms.CheckBox cbRecPath;
        private System.Windows.Forms.TextBox tbRecPath;
        private System.Windows.Forms.CheckBox cbFormatDisk;
        private System.Windows.Forms.CheckBox cbOneKeyRec;
        private System.Windows.Forms.CheckBox cbPbrSize;
        private System.Windows.Forms.TextBox tbPbrSize;
        private System.Windows.Forms.TableLayoutPanel tlpGhost;
        private System.Windows.Forms.RadioButton rbtnBackup;
        private System.Windows.Forms.RadioButton rbtnRestore;
        private System.Windows.Forms.TableLayoutPanel tlpRunTime;
        private System.Windows.Forms.Label lbRunTitle;
        private System.Windows.Forms.CheckBox cbCreateMultiPar;
        private System.Windows.Forms.CheckBox cbReBuiltOs;
        private System.Windows.Forms.Button btnReboot;
        private System.Windows.Forms.Label lbTitle;
        private System.Windows.Forms.Label lbInfo;
        private System.Windows.Forms.CheckBox cbCustomTools;
        private System.Windows.Forms.GroupBox gbMain;

        /// <summary>
        /// Colors passed to ShowLogInfo to mark log lines as normal, passed or failed.
        /// </summary>
        public System.Drawing.Color selectedColor = Color.Yellow;
        public System.Drawing.Color defaultColor = SystemColors.Control;
        public System.Drawing.Color passColor = Color.Green;
        public System.Drawing.Color errorColor = Color.Red;
        /// <summary>
        /// Starts as Unknown until a target disk type is chosen.
        /// </summary>
        private Utils.DiskType SELECT_DISK_TYPE = Utils.DiskType.Unknown;
        /// <summary>
        /// Filled from the ImageInfo section by InitGuiValueFromIni. The worker compares its
        /// iniCaptureImageType against enum names.
        /// </summary>
        private Utils.IniImageInfo sINIIMAGEINFO;
        /// <summary>
        /// Fires Timer_Elapsed every 1000 ms. A System.Timers.Timer without a SynchronizingObject
        /// raises this on a thread-pool thread, not the UI thread.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Started in Main_Load and stopped on both early exits of the worker.
        /// </summary>
        private Stopwatch _stopWath;
        /// <summary>
        /// Static, so every code path reads localized text from the instance the last constructor
        /// created.
        /// </summary>
        public static ResourceManager LocRM;
        public const string CAPTURE_NORMAL_IMAGE = "Factory\\CaptureNormalImage.txt";
        public const string CAPTURE_KOREAN_IMAGE = "Factory\\CaptureKoreanImage.txt";
        public const string INIFILENAME = "Startnet.ini";
        /// <summary>
        /// Set to amd64 only on a 64-bit OS. Otherwise it keeps the enum's default value.
        /// </summary>
        private Utils.OsArch CURRENT_PE_ARCH;
        private Utils.OsArch TARGET_IMAGE_ARCH;

        private const string WIMBOOT_FILE_PBR_PATH = "R:\\WindowsImage";

        private const string WINDOWSRE_PATH = "\\Recovery\\windowsre";

        /// <summary>
        /// The same windowsre folder as WINDOWSRE_PATH, but fixed to the R: drive.
        /// </summary>
        private const string PBR_FILE_PATH = "R:\\Recovery\\windowsre";

        /// <summary>
        /// lang selects the embedded resource set. For example, "en-US" gives the base name
        /// "Startnet.languages.en-US".
        /// </summary>
        public Main(string lang)
        {
            InitializeComponent();

            pMain = this;

            LocRM = new ResourceManager(("Startnet.languages." + lang), Assembly.GetExecutingAssembly());

            // DISMCOMMAND is replaced only when this DismTool copy exists on the X: drive.
            // Otherwise it keeps its earlier value.
            if (File.Exists(("x:\\Windows\\" + "DismTool\\Dism.exe")))
            {
                DISMCOMMAND = "x:\\Windows\\" + "DismTool\\Dism.exe";
            }


            if (Environment.Is64BitOperatingSystem)
            {
                CURRENT_PE_ARCH = Utils.OsArch.amd64;
            }


            // Must run before anything reads the ini. An existing file is never overwritten, and a
            // failed write is ignored here.
            CreateUserInterfaceConfigFiles((CURRENTDIR + INIFILENAME));
            IsRunWinPE = Utils.IsRunWinPE();
            // The timer starts before the form is shown, so Timer_Elapsed can fire before
            // Main_Load runs.
            _timer = new System.Timers.Timer(1000.0);
            _timer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
            _timer.Start();
            _stopWath = new Stopwatch();
        }

        private void Main_Load(object sender, EventArgs e)
        {
            // Screens smaller than 800x600 get a maximized window. For example, 640x480 is
            // maximized and 1024x768 is left as designed.
            if ((Screen.PrimaryScreen.Bounds.Width < 800) || (Screen.PrimaryScreen.Bounds.Height < 600))
            {
                WindowState = FormWindowState.Maximized;
            }


            lbCopyright.Focus();
            // Runs on the UI thread before the worker starts, so the labels are set before any
            // worker log output.
            InitGUI();
            _stopWath.Start();

            if (IsRunWinPE)
            {
                // wpeinit is started through cmd /c only when running under WinPE.
                Utils.ExtApp("cmd.exe", new List<string>() { "/c", "wpeinit" }, false);
            }


            // In DEBUG builds this blocks the UI thread for two seconds before the worker starts.
            if (DEBUG)
            {
                Thread.Sleep(2000);
            }


            // Slow detection and imaging run off the UI thread. Every control change inside goes
            // through RunOnUi, apart from the DEBUG log appends in the helpers.
            Thread workThread = new Thread(delegate ()
                {
                    InitBios();

                    // When no usable disk is found, the thread ends after the error log and the
                    // ini is never applied to the GUI.
                    if (InitBuiltInDisk())
                    {
                        // The ini load touches controls, so it is marshaled to the UI thread. It
                        // comes after disk detection so the Enabled flags are already set.
                        RunOnUi(() => InitGuiValueFromIni(USER_INTERFACE_FILE_PATH, true));

                        // The non-WinPE check comes after the ini load. Outside WinPE the user
                        // sees a message and the application exits before touching storage.
                        if (!IsRunWinPE)
                        {
                            _stopWath.Stop();
                            RunOnUi(() => MessageBox.Show(this, LocRM.GetString("msg_onlyForPE"), LocRM.GetString("msg_title")));
                            Application.Exit();
                            return;
                        }


                        if (InitImageStorageDevice(true, true))
                        {
                            // In this mode the progress bar is reset to 0 and nothing is applied.
                            // The capture-type messages below appear only in DEBUG builds.
                            if (IsOnlyStartWinPE)
                            {
                                _stopWath.Stop();
                                SetProgress(0);
                                ShowLogInfo(passColor, 0, "Let me stop here");
                                // This is a case-sensitive string comparison with the enum name.
                                // An ini value such as "wim" matches neither branch.
                                if (sINIIMAGEINFO.iniCaptureImageType == Utils.ImageType.WIM.ToString())
                                {
                                    if (DEBUG)
                                    {
                                        ShowLogInfo(passColor, 0, "Only capture WIM images.");
                                        return;
                                    }
                                }
                                else if (sINIIMAGEINFO.iniCaptureImageType == Utils.ImageType.FFU.ToString())
                                {
                                    if (DEBUG)
                                    {
                                        ShowLogInfo(passColor, 0, "Only capture FFU images.");
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                // Because of short-circuit evaluation, Utils.CpuHightPerformance
                                // runs only when the ini flag is on. Both values are logged.
                                bool cpuHightPerformance = IsCpuHighPerformance && Utils.CpuHightPerformance();
                                ShowLogInfo(Color.Black, 0, String.Format("Cpu Hight Performance:{0}|{1}", IsCpuHighPerformance, cpuHightPerformance));
                                ApplyImageFromSelectedStorageDevice(true);
                            }
                        }
                    }
                })
                {
                    // A foreground thread keeps the process alive until imaging finishes, even if
                    // the window closes.
                    IsBackground = false
                };
            workThread.Start();
        }

        /// <summary>
        /// Returns true when the file already exists or was written, and false on any exception. It
        /// writes the UTF-8 bytes of the embedded Startnet resource text.
        /// </summary>
        private bool CreateUserInterfaceConfigFiles(string iniFilePath)
        {
            try
            {
                if (File.Exists(iniFilePath))
                {
                    return true;
                }


                byte[] fileContent = Encoding.UTF8.GetBytes(Properties.Resources.Startnet);
                // FileMode.Create would truncate a file, but the existence check above means this
                // only ever creates a new one.
                using (FileStream newFileStream = new FileStream(iniFilePath, FileMode.Create, FileAccess.Write))
                {
                    newFileStream.Write(fileContent, 0, fileContent.Length);
                };

                return true;
            }
            catch
            { }


            return false;
        }

        private void InitGUI()
        {
            // The text is taken from Utils.Tag.Evvibex as it stands.
            lbInfo.Text = String.Format("{0}", Utils.Tag.Evvibex);
            lbTitle.Text = LocRM.GetString("ui_lbTitle");
            // The [0] index requires the assembly to carry an AssemblyCopyrightAttribute.
            // Otherwise the array is empty and indexing throws.
            System.Reflection.AssemblyCopyrightAttribute copyright = (System.Reflection.AssemblyCopyrightAttribute)System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false)[0];
            lbCopyright.Text = String.Format("Copyright {0}", copyright.Copyright);
            lbVersion.Text = String.Format("WinPE{0}_v{1}", Utils.GetWinPEVersion(), System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            gbBiosVendor.Text = LocRM.GetString("ui_gbBiosVendor");
            rbtnOtherBios.Text = LocRM.GetString("ui_rbtnOtherBios");
            gbInboxDisk.Text = String.Format("{0} <GPT>", LocRM.GetString("ui_gbInboxDisk"));
            gbOsSwitch.Text = LocRM.GetString("ui_gbOsSwitch");
            rbtnSingleOS.Text = LocRM.GetString("ui_rbtnSingleOS");
            rbtnDualOS.Text = LocRM.GetString("ui_rbtnDualOS");
            gbRight.Text = LocRM.GetString("ui_gbRight");
            cbFormatDisk.Text = LocRM.GetString("ui_cbFormatDisk");
            cbCName.Text = LocRM.GetString("ui_cbCName");
            cbCSize.Text = (LocRM.GetString("ui_cbCSize") + "(GB)");
            cbReBuiltOs.Text = LocRM.GetString("ui_cbReBuiltOs");
            cbCreateMultiPar.Text = LocRM.GetString("ui_cbCreateMultiPar");
            cbDName.Text = LocRM.GetString("ui_cbDName");
            cbOneKeyRec.Text = LocRM.GetString("ui_cbOneKeyRec");
            cbRecName.Text = LocRM.GetString("ui_cbRecName");
            cbRecPath.Text = LocRM.GetString("ui_cbRecPath");
            cbPbrSize.Text = (LocRM.GetString("ui_cbPbrSize") + "(MB)");
            btnReCall.Text = LocRM.GetString("ui_btnReCall");
            btnCaptureImage.Text = LocRM.GetString("ui_btnCaptureImage");
            btnRunCmd.Text = LocRM.GetString("ui_btnRunCmd");
            btnShutdown.Text = LocRM.GetString("ui_btnShutdown");
            btnReboot.Text = LocRM.GetString("ui_btnReboot");
            // Single OS is the starting choice. InitGuiValueFromIni may switch it to dual OS
            // later.
            rbtnSingleOS.Checked = true;
            tlpGhost.Enabled = false;
        }

        /// <summary>
        /// Calls wmic bios up to five times. It stops at the first output naming a known vendor, so
        /// empty or unrecognized output is retried. The radio buttons are set through RunOnUi
        /// because this runs on the worker thread.
        /// </summary>
        private void InitBios()
        {
            string tempBiosInfo = string.Empty;
            List<string> argsList = new List<string>() { "bios" };
            for (int i = 0; (i < 5); i += 1)
            {
                tempBiosInfo = Utils.ExtAppStr("wmic", argsList);

                if (tempBiosInfo.Length >= 1)
                {
                    // Each run of three spaces becomes a comma. For example, "Insyde   1.0"
                    // becomes "Insyde,1.0", and six spaces become ",,".
                    tempBiosInfo = tempBiosInfo.Trim().Replace("   ", ",");
                    if (DEBUG)
                    {
                        rbLog.AppendText("\r\n" + "===>BiosInfo:" + tempBiosInfo);
                    }


                    // The match is case-insensitive because of ToLower. Both "american" and
                    // "alaska" map to the AMI radio button.
                    if (tempBiosInfo.ToLower().Contains("american") || tempBiosInfo.ToLower().Contains("alaska"))
                    {
                        BIOS_VENDOR = "American";
                        RunOnUi(() => rbtnAmi.Checked = true);
                        break;
                    }
                    else if (tempBiosInfo.ToLower().Contains("insyde"))
                    {
                        BIOS_VENDOR = "Insyde";
                        RunOnUi(() => rbtnInsyde.Checked = true);
                        break;
                    }
                }
            }


            // Neither branch above assigns "other", so this applies only when BIOS_VENDOR still
            // holds that value after all five attempts.
            if (BIOS_VENDOR=="other")
            {
                RunOnUi(() => rbtnOtherBios.Checked = true);
            }
        }

        /// <summary>
        /// Returns false when the disk list is empty or when none of its disks is classified as
        /// eMMC, SSD or HDD.
        /// </summary>
        private bool InitBuiltInDisk()
        {
            builtInDiskInfo = Utils.GetBuiltInDiskInfo(null);
            if (builtInDiskInfo.Count < 1)
            {
                ShowLogInfo(errorColor, 0, String.Format("{0}->{1}", LocRM.GetString("initDisk_noDisk"), Utils.ExeOutputLog));
                return false;
            }


            string debugMsg = string.Empty;
            for (int i = 0; i < builtInDiskInfo.Count; i++)
            {
                // Disks with an empty PNP device ID are skipped entirely and are not counted.
                if (builtInDiskInfo[i].DiskPNPDeviceID.Length >= 1)
                {
                    if (DEBUG)
                    {
                        rbLog.AppendText("\r\n" + "i==>" + i);
                        debugMsg = String.Format("Disk[{0}]B[{1}]T[{2}]S[{3}GB p{4}]",
                            builtInDiskInfo[i].PhysicalIndex,
                            builtInDiskInfo[i].PhysicalBusType,
                            builtInDiskInfo[i].PhysicalDiskType,
                            builtInDiskInfo[i].PhysicalSizeGB,
                            builtInDiskInfo[i].PhysicalParCount,
                            builtInDiskInfo[i].PhysicalDiskRPM);
                        rbLog.AppendText("\r\n" + "DiskInfo:" + debugMsg);
                    }


                    // Disk types other than these three strings are ignored. When several disks
                    // share a type, the last one in list order sets the Index_ and ParCount_
                    // values. For example, SSDs at disk 0 then disk 2 leave Index_SSD at 2.
                    switch (builtInDiskInfo[i].PhysicalDiskType)
                    {
                        case "eMMC":
                            {
                                eMMCCount++;
                                RunOnUi(() => rbtneMMC.Enabled = true);
                                Index_eMMC = builtInDiskInfo[i].DiskIndex;
                                ParCount_eMMC = builtInDiskInfo[i].DiskPartitionCount;
                            }
                            break;
                        case "SSD":
                            {
                                SSDCount++;
                                // SSDs on any bus other than SATA or NVMe count only toward
                                // SSDCount.
                                if (builtInDiskInfo[i].PhysicalBusType == "SATA")
                                {
                                    SATASSDCount++;
                                }
                                else if (builtInDiskInfo[i].PhysicalBusType == "NVMe")
                                {
                                    PCIESSDCount++;
                                }


                                RunOnUi(() => rbtnSSD.Enabled = true);
                                Index_SSD = builtInDiskInfo[i].DiskIndex;
                                ParCount_SSD = builtInDiskInfo[i].DiskPartitionCount;
                            }
                            break;
                        case "HDD":
                            {
                                HDDCount++;
                                RunOnUi(() => rbtnDisk.Enabled = true);
                                Index_IDE = builtInDiskInfo[i].DiskIndex;
                                ParCount_IDE = builtInDiskInfo[i].DiskPartitionCount;
                            }
                            break;
                    }
                }
            }

            // This total can be zero even when the list was not empty. For example, one disk with
            // a blank PNP ID gives a list count of 1 and initDiskCount 0.
            int initDiskCount = eMMCCount + SSDCount + HDDCount;
            if (DEBUG)
            {
                rbLog.AppendText("\r\n" + "eMMCCount==>" + eMMCCount);
                rbLog.AppendText("\r\n" + "SATASSDCount==>" + SATASSDCount);
                rbLog.AppendText("\r\n" + "PCIESSDCount==>" + PCIESSDCount);
                rbLog.AppendText("\r\n" + "SSDCount==>" + SSDCount);
                rbLog.AppendText("\r\n" + "HDDCount==>" + HDDCount);
                rbLog.AppendText("\r\n" + "initDiskCount==>" + initDiskCount);
            }


            if (initDiskCount < 1)
            {
                ShowLogInfo(errorColor, 0, String.Format("{0}->{1}", LocRM.GetString("initDisk_noDisk"), Utils.ExeOutputLog));
                return false;
            }


            return true;
        }

        /// <summary>
        /// A boolean key counts as false only when it reads exactly "0". Any other text counts as
        /// true, and a missing key takes the given default. With IsAutoConfigGUI false, only the
        /// values up to the early return are loaded.
        /// </summary>
        private void InitGuiValueFromIni(string iniFilePath, bool IsAutoConfigGUI)
        {
            IsOnlyStartWinPE = ((FileNet.ReadIniData("Setting", "OnlyStartWinPE", "0", iniFilePath) == "0")) ? (false) : (true);
            IsCpuHighPerformance = ((FileNet.ReadIniData("Setting", "CpuHighPerformance", "1", iniFilePath) == "0")) ? (false) : (true);
            AfterApplyReleaseAction = FileNet.ReadIniData("Setting", "RebootAfterApplyRelease", "0", iniFilePath);
            IsBackupUnattend = ((FileNet.ReadIniData("Setting", "BackupUnattend", "0", iniFilePath) == "0")) ? (false) : (true);
            IsEfiForDualOs = ((FileNet.ReadIniData("Setting", "CreateEfiForDualOs", "0", iniFilePath) == "0")) ? (false) : (true);
            // Shows the raw ini value, for example "Reboot <0>".
            gbExit.Text = String.Format("Reboot <{0}>", AfterApplyReleaseAction);
            sINIIMAGEINFO.iniImageVersion = FileNet.ReadIniData("ImageInfo", "ImageVersion", "Unknown", iniFilePath);
            sINIIMAGEINFO.iniImageArch = FileNet.ReadIniData("ImageInfo", "ImageArch", Utils.OsArch.x86.ToString(), iniFilePath);
            sINIIMAGEINFO.iniApplyReleaseImageArgs = FileNet.ReadIniData("ImageInfo", "ApplyReleaseImageArgs", " ", iniFilePath);
            sINIIMAGEINFO.iniCaptureImageArgs = FileNet.ReadIniData("ImageInfo", "CaptureImageArgs", " ", iniFilePath);
            // The default partition size is "480", in MB according to the checkbox label, and it
            // is copied into tbPbrSize below.
            sINIIMAGEINFO.iniPBRPartitionSize = FileNet.ReadIniData("ImageInfo", "PBRPartitionSize", "480", iniFilePath);
            sINIIMAGEINFO.iniBackupPBRFileSwitch = FileNet.ReadIniData("ImageInfo", "CaptureImageBackupFileSwitch", "0", iniFilePath);
            sINIIMAGEINFO.iniCompressLevel = FileNet.ReadIniData("ImageInfo", "CompressLevel", Utils.Compress.fast.ToString(), iniFilePath);
            sINIIMAGEINFO.iniSingleInstanceForSpp = ((FileNet.ReadIniData("ImageInfo", "SingleInstanceForSpp", "0", iniFilePath) == "0")) ? (false) : (true);
            sINIIMAGEINFO.iniCaptureImageType = FileNet.ReadIniData("ImageInfo", "CaptureImageType", Utils.ImageType.WIM.ToString(), iniFilePath);
            sINIIMAGEINFO.iniCaptureFFUFileName = FileNet.ReadIniData("ImageInfo", "CaptureFFUFileName", "install.FFU", iniFilePath);
            sINIIMAGEINFO.iniCaptureFFUName = FileNet.ReadIniData("ImageInfo", "CaptureFFUName", "Capture_FFU", iniFilePath);
            sINIIMAGEINFO.iniCaptureFFUDescription = FileNet.ReadIniData("ImageInfo", "CaptureFFUDescription", "Capture_OS", iniFilePath);
            sINIIMAGEINFO.iniCaptureFFUCompress = FileNet.ReadIniData("ImageInfo", "CaptureFFUCompress", "", iniFilePath);
            tbPbrSize.Text = sINIIMAGEINFO.iniPBRPartitionSize;
            if (DEBUG)
            {
                rbLog.AppendText("\r\n===>IsOnlyStartWinPE:" + IsOnlyStartWinPE.ToString());
                rbLog.AppendText("\r\n===>IsCpuHighPerformance:" + IsCpuHighPerformance.ToString());
                rbLog.AppendText("\r\n===>AfterApplyReleaseAction:" + AfterApplyReleaseAction);
                rbLog.AppendText("\r\n===>iniImageVersion:" + sINIIMAGEINFO.iniImageVersion);
                rbLog.AppendText("\r\n===>iniApplyImageArgs:" + sINIIMAGEINFO.iniApplyReleaseImageArgs);
                rbLog.AppendText("\r\n===>iniCaptureImageArgs:" + sINIIMAGEINFO.iniCaptureImageArgs);
                rbLog.AppendText("\r\n===>iniSingleInstanceForSpp:" + sINIIMAGEINFO.iniSingleInstanceForSpp.ToString());
                rbLog.AppendText("\r\n===>iniCaptureImageType:" + sINIIMAGEINFO.iniCaptureImageType);
                rbLog.AppendText("\r\n===>iniCaptureFFUFileName:" + sINIIMAGEINFO.iniCaptureFFUFileName);
                rbLog.AppendText("\r\n===>iniCaptureFFUName:" + sINIIMAGEINFO.iniCaptureFFUName);
                rbLog.AppendText("\r\n===>iniCaptureFFUDescription:" + sINIIMAGEINFO.iniCaptureFFUDescription);
                rbLog.AppendText("\r\n===>iniCaptureFFUCompress:" + sINIIMAGEINFO.iniCaptureFFUCompress);
                rbLog.AppendText("\r\n");
            }


            // Everything below changes the disk, partition and recovery controls.
            if (!IsAutoConfigGUI)
            {
                return;
            }

            // TargetDisk picks which enabled disk radio button to check first, then falls back.
            // "ssd" tries SSD, HDD, eMMC. "disk" tries HDD, SSD, eMMC. Anything else, including
            // "Unknown", tries eMMC, SSD, HDD. Nothing is checked if none is enabled.
            USER_DEFINED_DISK = FileNet.ReadIniData("Setting", "TargetDisk", "Unknown", iniFilePath);
            switch (USER_DEFINED_DISK.ToLower())
            {
                case "ssd":
                    if (rbtnSSD.Enabled)
                    {
                        rbtnSSD.Checked = true;
                    }
                    else if (rbtnDisk.Enabled)
                    {
                        rbtnDisk.Checked = true;
                    }
                    else if (rbtneMMC.Enabled)
                    {
                        rbtneMMC.Checked = true;
                    }


                    break;
                case "disk":
                    if (rbtnDisk.Enabled)
                    {
                        rbtnDisk.Checked = true;
                    }
                    else if (rbtnSSD.Enabled)
                    {
                        rbtnSSD.Checked = true;
                    }
                    else if (rbtneMMC.Enabled)
                    {
                        rbtneMMC.Checked = true;
                    }


                    break;
                default:
                    if (rbtneMMC.Enabled)
                    {
                        rbtneMMC.Checked = true;
                    }
                    else if (rbtnSSD.Enabled)
                    {
                        rbtnSSD.Checked = true;
                    }
                    else if (rbtnDisk.Enabled)
                    {
                        rbtnDisk.Checked = true;
                    }


                    break;
            }

            // Any value other than "0" forces single OS.
            int isForceSingleOs = (FileNet.ReadIniData("Setting", "ForceSingleOS", "0", iniFilePath) == "0") ? (0) : (1);
            if (isForceSingleOs != 0)
            {
                rbtnSingleOS.Checked = true;
            }


            // Read after a disk radio button was checked above. For example, 8 partitions select
            // dual OS, while 7 leave the single OS choice from InitGUI.
            if ((isForceSingleOs == 0) && (SELECT_DISK_PAR_COUNT > 7))
            {
                rbtnDualOS.Checked = true;
            }


            cbFormatDisk.Checked = (FileNet.ReadIniData("Setting", "FormatTargetDisk", "0", iniFilePath) == "0") ? (false) : (true);
            tbCName.Text = FileNet.ReadIniData("Setting", "CName", "Local Disk", iniFilePath);
            tbCSize.Text = FileNet.ReadIniData("Setting", "CSize", "0", iniFilePath);
            // The name checkbox is checked only when the name differs from "Local Disk", ignoring
            // case. So "local disk" leaves it unchecked.
            if (tbCName.Text.ToLower() != ("Local Disk".ToLower()))
            {
                cbCName.Checked = true;
            }


            // Any text except exactly "0" checks this box, including "00" or an empty value.
            if (tbCSize.Text.ToLower() != "0")
            {
                cbCSize.Checked = true;
            }


            // Only "1" and "2" enable multi-partition. In every case MultiPartitionSize is reset
            // to 0, so a stale DSize never survives a reload.
            switch (FileNet.ReadIniData("Setting", "CreateMultiPartition", "0", iniFilePath))
            {
                case "1":
                    {
                        IsCreateMultiPar = true;
                        CreateMultiPartition = 1;
                        MultiPartitionSize = 0;
                    }
                    break;
                case "2":
                    {
                        IsCreateMultiPar = true;
                        CreateMultiPartition = 2;
                        MultiPartitionSize = 0;
                    }
                    break;
                default:
                    {
                        IsCreateMultiPar = false;
                        CreateMultiPartition = 0;
                        MultiPartitionSize = 0;
                    }
                    break;
            }

            tbDName.Text = FileNet.ReadIniData("Setting", "DName", "Local Disk", iniFilePath);
            // The box is checked only when CSize is all digits and greater than 4. For example,
            // "60" checks it, while "4", "" or "60GB" do not.
            if ((IsCreateMultiPar) && (Regex.IsMatch(tbCSize.Text, ("^\\" + "d+$"))) && (int.Parse(tbCSize.Text) > 4))
            {
                cbCreateMultiPar.Checked = true;
                if (tbDName.Text.ToLower() != ("Local Disk".ToLower()))
                {
                    cbDName.Checked = true;
                }


                // TryParse leaves MultiPartitionSize at 0 when DSize is missing or not a number.
                int.TryParse(FileNet.ReadIniData("Setting", "DSize", "0", iniFilePath), out MultiPartitionSize);
            }


            cbReBuiltOs.Checked = (FileNet.ReadIniData("Setting", "ReBuiltOsSwitch", "0", iniFilePath) == "0") ? (false) : (true);
            IsOneKeyRecovery = (FileNet.ReadIniData("Setting", "OneKeyRecovery", "0", iniFilePath) == "0") ? (false) : (true);
            tbRecName.Text = FileNet.ReadIniData("Setting", "RecName", "Recovery", iniFilePath);
            tbRecPath.Text = FileNet.ReadIniData("Setting", "RecPath", "S:\\EFI\\Recovery", iniFilePath);
            // The recovery name and path checkboxes are checked only when their text differs from
            // the defaults "Recovery" and "S:\EFI\Recovery", ignoring case.
            if (IsOneKeyRecovery)
            {
                cbOneKeyRec.Checked = true;
                if (tbRecName.Text.ToLower() != ("Recovery".ToLower()))
                {
                    cbRecName.Checked = true;
                }


                cbOneKeyRec.Checked = true;
                if (tbRecPath.Text.ToLower() != ("S:\\EFI\\Recovery".ToLower()))
                {
                    cbRecPath.Checked = true;
                }
            }
            else
            {
                cbOneKeyRec.Checked = false;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Startnet
{
    public partial class Main : Form
    {
        private static readonly Regex DismPercentRegex = new Regex(@"(\d+(\.\d+)?)%");

        private void RunOnUi(Action action)
        {
            // Asks rbLog, not the form: under Mono the form answers false to worker threads while Load runs.
            if (rbLog.InvokeRequired)
            {
                rbLog.Invoke(action);
            }
            else
            {
                action();
            }
        }

        private T RunOnUi<T>(Func<T> func)
        {
            return rbLog.InvokeRequired ? (T)rbLog.Invoke(func) : func();
        }

        public void ShowLogInfo(Color color, int progress, string message)
        {
            RunOnUi(() =>
            {
                // Moving the caret to the end with an empty selection makes the color apply only
                // to the appended text. The color is then reset so later text does not inherit it.
                rbLog.SelectionStart = rbLog.TextLength;
                rbLog.SelectionLength = 0;
                rbLog.SelectionColor = color;
                rbLog.AppendText(message + "\r\n");
                rbLog.SelectionColor = rbLog.ForeColor;
                rbLog.ScrollToCaret();
                // A progress of 0 or less only logs and leaves the bar unchanged, so callers pass
                // 0 for plain messages.
                if (progress > 0)
                {
                    progressBar.Value = Math.Min(100, progress);
                }
            });
        }

        private void SetProgress(int progress)
        {
            // Clamped to 0..100 because ProgressBar.Value throws outside Minimum..Maximum, and the
            // default range is 0..100.
            RunOnUi(() => progressBar.Value = Math.Max(0, Math.Min(100, progress)));
        }

        private void ProcessGuiComponent(bool enable)
        {
            RunOnUi(() =>
            {
                // Run Command, Shutdown/Reboot and the backup/restore choice are left out, so they
                // stay usable during a run.
                foreach (Control control in new Control[] { btnReCall, btnCaptureImage, gbBiosVendor, gbInboxDisk, gbOsSwitch, gbRight })
                {
                    control.Enabled = enable;
                }
            });
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!IsHandleCreated || IsDisposed)
            {
                return;
            }


            BeginInvoke(new Action(() => lbTime.Text = _stopWath.Elapsed.ToString(@"hh\:mm\:ss")));
        }

        private bool RunDismCommand(string dism, List<string> args, int fromProgress, int toProgress, string errorText)
        {
            bool result = Utils.ExtApp(dism, args, true, line =>
            {
                Match match = DismPercentRegex.Match(line ?? string.Empty);
                if (match.Success)
                {
                    // The number is parsed with the invariant culture so the '.' decimal separator
                    // is read the same under every UI culture.
                    double percent = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    // Worked example: with fromProgress 20, toProgress 60 and a line showing 50%,
                    // the bar is set to 20 + 50 * 40 / 100 = 40. The cast truncates, so 99.9% of
                    // that span gives 59.
                    SetProgress(fromProgress + (int)(percent * (toProgress - fromProgress) / 100));
                }
            });
            if (result)
            {
                return true;
            }


            // A failure with DISM error 1392 gets its own localized message. Both branches append
            // the full tool output, so callers need not log it again.
            if (Utils.ExeOutputLog.Contains("Error: 1392"))
            {
                ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_apply_no_1392") + "->\r\n" + Utils.ExeOutputLog);
            }
            else
            {
                ShowLogInfo(errorColor, 0, errorText + "->\r\n" + Utils.ExeOutputLog);
            }
            return false;
        }

        private void RbtnDisk_CheckedChanged(object sender, EventArgs e)
        {
            // CheckedChanged also fires on the button being cleared. Without this return, the else
            // branch would reset the selection to HDD.
            if (!((RadioButton)sender).Checked)
            {
                return;
            }


            if (sender == rbtneMMC)
            {
                SELECTED_DISK = Index_eMMC;
                SELECT_DISK_PAR_COUNT = ParCount_eMMC;
                SELECT_DISK_TYPE = Utils.DiskType.eMMC;
            }
            else if (sender == rbtnSSD)
            {
                SELECTED_DISK = Index_SSD;
                SELECT_DISK_PAR_COUNT = ParCount_SSD;
                SELECT_DISK_TYPE = Utils.DiskType.SSD;
            }
            else
            {
                SELECTED_DISK = Index_IDE;
                SELECT_DISK_PAR_COUNT = ParCount_IDE;
                SELECT_DISK_TYPE = Utils.DiskType.HDD;
            }
            ShowLogInfo(Color.Black, 0, String.Format("{0}Disk {1}", LocRM.GetString("initDisk_selected"), SELECTED_DISK));
        }

        private bool InitImageStorageDevice(bool showLog, bool isStartUp)
        {
            Action<Color, string> log = (color, key) =>
            {
                if (showLog)
                {
                    ShowLogInfo(color, 0, LocRM.GetString(key));
                }
            };
            // DriveInfo.Name has the form "C:\", so the trailing backslash is needed for the
            // system drive to match and be excluded.
            string systemRoot = Environment.GetEnvironmentVariable("SystemDrive") + "\\";
            List<DriveInfo> drives = DriveInfo.GetDrives()
                .Where(drive => drive.IsReady && !String.Equals(drive.Name, systemRoot, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Local drives are tried before network ones. The first drive with an Images folder
            // wins, and only a local hit counts as booting from a USB key.
            foreach (bool isNetwork in new bool[] { false, true })
            {
                log(Color.Black, isNetwork ? "initStorage_getWDS" : "initStorage_getUSBKey");
                List<DriveInfo> candidates = drives.Where(drive => (drive.DriveType == DriveType.Network) == isNetwork).ToList();
                DriveInfo storage = candidates.FirstOrDefault(drive => Directory.Exists(drive.Name + "Images"));
                if (storage != null)
                {
                    SELECTED_IMAGE_STORAGE_DEVICE = storage.Name;
                    IS_BOOT_FROM_USBKEY = !isNetwork;
                    if (showLog)
                    {
                        ShowLogInfo(passColor, 0, LocRM.GetString("initStorage_selected") + storage.Name);
                    }
                    return true;
                }


                // Reports whether no drive of this kind exists, or only that none has an Images
                // folder.
                if (candidates.Count < 1)
                {
                    log(errorColor, isNetwork ? "initStorage_noWDS" : "initStorage_noUSBKey");
                }
                else
                {
                    log(errorColor, isNetwork ? "initStorage_noWDSImages" : "initStorage_noUSBKeyImages");
                }
            }


            // At startup a failed search still enables backup/restore and falls back to the first
            // removable drive. It still returns false.
            if (isStartUp)
            {
                RunOnUi(() => tlpGhost.Enabled = true);
                DriveInfo removable = drives.FirstOrDefault(drive => drive.DriveType == DriveType.Removable);
                if (removable != null)
                {
                    SELECTED_IMAGE_STORAGE_DEVICE = removable.Name;
                }
            }
            return false;
        }

        private bool CheckupImageVersion(Utils.IniImageInfo info, string driveLetter, string imageFile)
        {
            // With an image file, details come from that file. Otherwise the image already applied
            // at driveLetter is inspected.
            if (!String.IsNullOrEmpty(imageFile))
            {
                string imageInfo = Utils.GetImageFileInfo(DISMCOMMAND, imageFile);
                Match version = Regex.Match(imageInfo, @"^\s*Version\s+:\s*(\S+)", RegexOptions.Multiline);
                Match arch = Regex.Match(imageInfo, @"^\s*Architecture\s*:\s*(\S+)", RegexOptions.Multiline);
                Match language = Regex.Match(imageInfo, @"^\s*(\S+)\s*\(Default\)", RegexOptions.Multiline);
                string archText = arch.Success ? arch.Groups[1].Value.ToLower() : string.Empty;
                // Only x64, amd64 or x86 are accepted, and on failure no field has been changed
                // yet.
                if (!version.Success || (archText != "x64" && archText != "amd64" && archText != "x86"))
                {
                    return false;
                }


                TARGET_IMAGE_VERSION_FLAG = version.Groups[1].Value;
                TARGET_IMAGE_ARCH = (archText == "x86") ? Utils.OsArch.x86 : Utils.OsArch.amd64;
                IMAGE_DEFAULT_LANGUAGE = language.Success ? language.Groups[1].Value : "en-US";
                IMAGE_APPLY_ARGS = (info.iniApplyReleaseImageArgs ?? string.Empty).Trim();
                IS_WIMBOOT_IMAGE = IMAGE_APPLY_ARGS.ToLower().Contains("/wimboot");
                long pbrSize;
                // The text box wins over the ini value. If neither parses, TryParse leaves pbrSize
                // at 0.
                if (!long.TryParse(tbPbrSize.Text.Trim(), out pbrSize))
                {
                    long.TryParse(info.iniPBRPartitionSize, out pbrSize);
                }


                // For a WIMBoot image the PBR partition is enlarged by TARGET_IMAGE_SIZE.
                PBR_PARTITON_SIZE = IS_WIMBOOT_IMAGE ? pbrSize + TARGET_IMAGE_SIZE : pbrSize;
                return true;
            }


            string editionInfo = Utils.ExtAppStr(DISMCOMMAND, new List<string> { "/Image:" + driveLetter + ":\\", "/Get-CurrentEdition", "/English" });
            Match imageVersion = Regex.Match(editionInfo, @"Image Version\s*:\s*(\S+)");
            TARGET_IMAGE_VERSION_FLAG = imageVersion.Success ? imageVersion.Groups[1].Value : info.iniImageVersion;
            // A SysWOW64 folder means 64-bit. Without it, a version read by DISM means x86.
            // Otherwise the ini decides, and anything but amd64/x64 gives x86.
            if (Directory.Exists(driveLetter + @":\Windows\SysWOW64"))
            {
                TARGET_IMAGE_ARCH = Utils.OsArch.amd64;
            }
            else if (imageVersion.Success)
            {
                TARGET_IMAGE_ARCH = Utils.OsArch.x86;
            }
            else
            {
                string iniArch = (info.iniImageArch ?? string.Empty).ToLower();
                TARGET_IMAGE_ARCH = (iniArch == "amd64" || iniArch == "x64") ? Utils.OsArch.amd64 : Utils.OsArch.x86;
            }
            IMAGE_CAPTURE_ARGS = ("/Compress:" + info.iniCompressLevel + " " + info.iniCaptureImageArgs).Trim();
            // Every value except "0", including null, turns the switch on.
            BACKUP_PBR_SWITCH = info.iniBackupPBRFileSwitch != "0";
            return !String.IsNullOrEmpty(TARGET_IMAGE_VERSION_FLAG)
                && !String.Equals(TARGET_IMAGE_VERSION_FLAG, "Unknown", StringComparison.OrdinalIgnoreCase);
        }

        private void BtnCaptureImage_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, LocRM.GetString("msg_confirmCapture"), LocRM.GetString("msg_title"), MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return;
            }


            // Read on the UI thread before the worker starts. Backup counts only while the
            // backup/restore panel is enabled.
            bool isGhostBackup = tlpGhost.Enabled && rbtnBackup.Checked;
            lbTime.ForeColor = defaultColor;
            _stopWath.Restart();
            // A foreground thread, so Application.Exit does not end the process in the middle of a
            // capture.
            new Thread(() =>
            {
                if (isGhostBackup)
                {
                    ProcessGuiComponent(false);
                    Color resultColor = OneKeyCaptureSystem(SELECTED_IMAGE_STORAGE_DEVICE) ? passColor : errorColor;
                    if (_stopWath.IsRunning)
                    {
                        RunOnUi(() => lbTime.ForeColor = resultColor);
                        _stopWath.Stop();
                    }
                    ProcessGuiComponent(true);
                }
                else if (String.Equals(sINIIMAGEINFO.iniCaptureImageType, Utils.ImageType.FFU.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    CaptureImageEx();
                }
                else
                {
                    CaptureImage();
                }
            })
            { IsBackground = false }.Start();
        }

        private void BtnRunCmd_Click(object sender, EventArgs e)
        {
            new Thread(() => Utils.ExtApp("cmd.exe", new List<string>(), false)) { IsBackground = true }.Start();
        }

        private void BtnShutdown_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, LocRM.GetString("msg_confirmShutdown"), LocRM.GetString("msg_title"), MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Utils.WinPEShutDown(0);
            }
        }

        private void BtnReboot_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, LocRM.GetString("ui_btnReboot") + "?", LocRM.GetString("msg_title"), MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Application.Exit();
            }
        }
    }
}

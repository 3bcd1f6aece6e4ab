/*
 * Runs one image deployment job from WinPE onto the selected built-in disk: it captures instead
 * when a capture marker image exists on a drive, formats only when the format box is checked, or
 * finds an image and applies it. For an apply, MapTargetImageFile fills the shared TARGET_IMAGE_*
 * and IS_SOURCE_IMAGE fields, and the image type then picks either the WIM/SWM/ESD path (partition
 * preparation, version and architecture checks, apply, post-apply copies, drivers and scripts) or
 * the FFU/SFU whole-disk path. Disk work is done by writing diskpart scripts under x:\ through
 * Utils helpers and running diskpart with /s. A per-partition diskpart detail query drives both
 * the dual-OS cleanup and the system-partition rebuild.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using RentaTo;

namespace Startnet
{
    public partial class Main : Form
    {
        #region Private method
        /// <summary>
        /// Runs the whole job and ends with the AfterApplyReleaseAction step. The GUI is switched
        /// off first, and the finally block switches it back on, so every early return and every
        /// caught exception leaves the form usable again. A release image goes through every step
        /// down to the after-apply action. A source image returns early once its own post-apply
        /// work is done. Any failing check logs the problem and returns.
        /// </summary>
        private void ApplyImageFromSelectedStorageDevice(bool IsShutdown)
        {
            ProcessGuiComponent(false);
            try
            {
                // A capture marker on any mapped drive replaces the whole apply job. The first
                // drive holding either marker file is captured and nothing else runs.
                foreach (string item in Utils.MapOsDriveLetter())
                {
                    if (File.Exists(item + CAPTURE_NORMAL_IMAGE) || File.Exists(item + CAPTURE_KOREAN_IMAGE))
                    {
                        ShowLogInfo(Color.DarkRed, 0, LocRM.GetString("applyImage_runCapture"));
                        CaptureImage(item);
                        ProcessGuiComponent(true);
                        return;
                    }
                }
                // Format-only mode formats the disk, optionally shuts down, and returns without
                // looking for an image.
                if (cbFormatDisk.Checked)
                {
                    RunOnUi(() => lbRunTitle.Text = Utils.Status.Clean.ToString());
                    ShowLogInfo(Color.Black, 30, LocRM.GetString("applyImage_formatDisk"));
                    if (this.FormatBuiltInDisk(SELECTED_DISK, IsLowlevelFormatDisk))
                    {
                        ShowLogInfo(passColor, 100, LocRM.GetString("applyImage_formatDisk_yes"));
                        if (IsShutdown)
                        {
                            ShowLogInfo(passColor, 100, LocRM.GetString("share_shutdown"));
                            // WinPEShutDown is given 10 here and 5 for after-apply action "3".
                            Utils.WinPEShutDown(10);
                        }
                    }
                    else
                    {
                        ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_formatDisk_no"));
                        ProcessGuiComponent(true);
                    }
                    return;
                }
                ShowLogInfo(Color.Black, 3, LocRM.GetString("applyImage_mapImage"));
                // Sets TARGET_IMAGE_FILE, TARGET_IMAGE_PATH, TARGET_IMAGE_TYPE, IS_SOURCE_IMAGE
                // and the WinRE fields that everything below reads. It logs its own error on
                // failure, so this return adds no message.
                if (!MapTargetImageFile(SELECTED_IMAGE_STORAGE_DEVICE, CURRENT_PE_ARCH.ToString()))
                {
                    return;
                }
                if (DEBUG)
                {
                    ShowLogInfo(Color.Black, 3, string.Format("Main.TARGET_IMAGE_TYPE:{0}", TARGET_IMAGE_TYPE));
                }
                // The type was fixed by MapTargetImageFile from the chosen file's extension. NONE
                // is handled with the WIM family.
                switch (TARGET_IMAGE_TYPE)
                {
                    case Utils.ImageType.NONE:
                    case Utils.ImageType.WIM:
                    case Utils.ImageType.SWM:
                    case Utils.ImageType.ESD:
                        {
                            if (DEBUG)
                            {
                                ShowLogInfo(Color.Black, 3, string.Format("Main.TARGET_IMAGE_TYPE(NONE/WIM/SWM/ESD):{0}", TARGET_IMAGE_TYPE));
                            }
                            // A source image needs an explicit Yes. The stopwatch is paused while
                            // the dialog is open, so time spent waiting for the user is not
                            // counted. Answering No ends the job before anything is written to
                            // disk.
                            if (IS_SOURCE_IMAGE)
                            {
                                _stopWath.Stop();
                                if (RunOnUi(() => MessageBox.Show(this, "Installing BaseOS", LocRM.GetString("msg_title"),
                                        MessageBoxButtons.YesNo)) == DialogResult.No)
                                {
                                    ShowLogInfo(errorColor, 0, "Do not install source image");
                                    ProcessGuiComponent(true);
                                    return;
                                }
                                _stopWath.Start();
                            }
                            // The title starts as ApplyR and is overridden by the full image path.
                            // "Images\BaseOS\Modify.wim" contains "modify", so it shows ApplyM
                            // because that test comes first. "Images\BaseOS\Install.wim" only
                            // contains "baseos", so it shows ApplyB.
                            RunOnUi(() => lbRunTitle.Text = Utils.Status.ApplyR.ToString());
                            if (TARGET_IMAGE_FILE.ToLower().Contains("modify"))
                            {
                                RunOnUi(() => lbRunTitle.Text = Utils.Status.ApplyM.ToString());
                            }
                            else if (TARGET_IMAGE_FILE.ToLower().Contains("baseos"))
                            {
                                RunOnUi(() => lbRunTitle.Text = Utils.Status.ApplyB.ToString());
                            }
                            // Runs the before-apply scripts from the INI section that matches the
                            // image kind, with "W" passed as the target letter. This happens
                            // before the version check, so the scripts still run for an image that
                            // is then rejected.
                            this.RunScriptFileFromIniFile(Main.USER_INTERFACE_FILE_PATH,
                                IS_SOURCE_IMAGE ? "SourceImageRunScripts" : "ReleaseImageRunScripts",
                                "ScriptFileBeforeApply",
                                Main.BIOS_VENDOR, CURRENT_PE_ARCH.ToString(), Main.SELECTED_IMAGE_STORAGE_DEVICE, "W");

                            ShowLogInfo(Color.Black, 5, LocRM.GetString("share_checkImageVersion"));
                            // A failed version check stops the job with nothing partitioned yet.
                            // The architecture comparison below uses TARGET_IMAGE_ARCH, which is
                            // logged right after this check.
                            if (!CheckupImageVersion(sINIIMAGEINFO,"W", Main.TARGET_IMAGE_FILE))
                            {
                                this.ShowLogInfo(errorColor, 0, LocRM.GetString("share_checkImageVersion_no"));
                                return;
                            }

                            ShowLogInfo(Color.Black, 7, string.Format("Image version:[{0}] [{1}] [{2}], Apply args:[{3}]", TARGET_IMAGE_VERSION_FLAG,
                                TARGET_IMAGE_ARCH, IMAGE_DEFAULT_LANGUAGE,
                                (IS_SOURCE_IMAGE ? "Null" : IMAGE_APPLY_ARGS)));
                            // The running WinPE architecture must equal the image architecture.
                            // For example, a mismatch between the PE and an image of another
                            // architecture stops here before any disk change.
                            if (CURRENT_PE_ARCH != TARGET_IMAGE_ARCH)
                            {
                                ShowLogInfo(errorColor, 0, string.Format(LocRM.GetString("share_checkPEArch"), CURRENT_PE_ARCH, TARGET_IMAGE_ARCH));
                                return;
                            }
                            // Dual-OS cleanup applies only to release images. It deletes Windows
                            // partitions and hides the other system's volumes, and a failure
                            // aborts the apply.
                            if ((rbtnDualOS.Checked) && (!IS_SOURCE_IMAGE))
                            {
                                ShowLogInfo(Color.Black, 10, LocRM.GetString("applyImage_hideAndroidpartition"));
                                if (!ProcessDualOSPartitons(SELECTED_DISK, SELECT_DISK_PAR_COUNT))
                                {
                                    return;
                                }
                            }
                            // Starts true so that, when the rebuild step is skipped, the checkbox
                            // below ends up unchecked.
                            bool isCleanDisk = true;
                            // The rebuild runs only for a release image, with the box checked, on
                            // a disk with more than four partitions. A disk with exactly 4
                            // partitions skips it.
                            if ((this.cbReBuiltOs.Checked) && (!IS_SOURCE_IMAGE) && (SELECT_DISK_PAR_COUNT > 4))
                            {
                                ShowLogInfo(Color.Black, 12, LocRM.GetString("applyImage_cleanOsPartition"));
                                if (!ReBuiltSystemPartitions(SELECTED_DISK, SELECT_DISK_PAR_COUNT, out isCleanDisk))
                                {
                                    return;
                                }
                            }
                            // The checkbox stays checked only when the rebuild actually found
                            // partitions to delete (isCleanDisk false). In every other case it is
                            // cleared.
                            RunOnUi(() => this.cbReBuiltOs.Checked = !isCleanDisk);
                            ShowLogInfo(Color.Black, 15, LocRM.GetString("applyImage_createPartitions"));
                            // Partitions are laid out for the image kind. IsEfiForDualOs is passed
                            // through both here and to the apply command so the two agree.
                            if (!CreateApplyImageDiskPartition(SELECTED_DISK, IS_SOURCE_IMAGE, IsEfiForDualOs))
                            {
                                ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_createPartitions_no"));
                                return;
                            }
                            ShowLogInfo(Color.Black, 20, LocRM.GetString("applyImage_createFolders"));
                            // Applies the image to W with the system letter S. Source images and
                            // WIMBoot images are flagged so the command can build its arguments
                            // differently.
                            if (!RunApplyImageCommand("W", IMAGE_APPLY_ARGS, IS_SOURCE_IMAGE, IS_WIMBOOT_IMAGE, TARGET_IMAGE_TYPE, "S", IsEfiForDualOs))
                            {
                                return;
                            }
                            // The source-image branch copies its INI-listed files from the storage
                            // device's Scripts folder. The last argument marks a Modify image. It
                            // then installs drivers from the same folder, runs the after-apply
                            // scripts, logs DISM international settings and returns, so
                            // AfterApplyReleaseAction is never reached for source images.
                            if (IS_SOURCE_IMAGE)
                            {
                                this.UpdateSourceImageFiles(USER_INTERFACE_FILE_PATH, "SourceImageCopyFiles",
                                "File", "W", SELECTED_IMAGE_STORAGE_DEVICE + @"Scripts",
                                TARGET_IMAGE_FILE.ToLower().Contains("modify"));
                                InstallDrivers(SELECTED_IMAGE_STORAGE_DEVICE + @"Scripts\", "W", CURRENT_PE_ARCH.ToString());
                                RunScriptFileFromIniFile(USER_INTERFACE_FILE_PATH, "SourceImageRunScripts",
                                    "ScriptFileAfterApply",
                                    BIOS_VENDOR, CURRENT_PE_ARCH.ToString(), SELECTED_IMAGE_STORAGE_DEVICE, "W");
                                // A DISM /Get-intl failure is only logged in the error color. It
                                // does not fail the job, and the output log is shown in both
                                // cases.
                                if (!Utils.ExtApp(DISMCOMMAND, new List<string> {string.Format(@"/Image:{0}:\", "W"), "/Get-intl", "/English"},true))
                                {
                                    this.ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_listImageIntlInfo") + "->\r\n" +Utils.ExeOutputLog);
                                }
                                else
                                {
                                    this.ShowLogInfo(Color.DarkBlue, 0, LocRM.GetString("applyImage_listImageIntlInfo") + "->\r\n" +Utils.ExeOutputLog);
                                }
                                ShowLogInfo(passColor, 100, "============================");
                                ShowLogInfo(passColor, 100, LocRM.GetString("applyImage_sourceComplete"));
                                ShowLogInfo(passColor, 100, "============================");
                                ProcessGuiComponent(true);
                                // The stopwatch is stopped only if still running, and the time
                                // label turns to the pass color to mark success.
                                if (_stopWath.IsRunning)
                                {
                                    RunOnUi(() => lbTime.ForeColor = passColor);
                                    _stopWath.Stop();
                                }
                                return;
                            }
                            else
                            {
                                // The release branch runs single-instance setup, then WinRE backup
                                // at progress 90. Only a WinRE failure aborts. A one-key-recovery
                                // failure is logged and the job continues with file copies,
                                // drivers from Images\ and after-apply scripts.
                                this.SetImageSingleInstance(TARGET_IMAGE_PATH,IMAGE_APPLY_ARGS, sINIIMAGEINFO.iniSingleInstanceForSpp);
                                ShowLogInfo(Color.Black, 90, LocRM.GetString("applyImage_backupRE"));
                                if (!SetWinREEnvironment("W"))
                                {
                                    return;
                                }
                                if (IsOneKeyRecovery)
                                {
                                    ShowLogInfo(Color.Black, 95, LocRM.GetString("applyImage_setOnekeyRecEnv"));
                                    if (!SetOnekeyRecovery(SELECTED_DISK))
                                    {
                                        ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_setOnekeyRecEnv_no"));
                                    }
                                }
                                UpdateReleaseImageFiles(USER_INTERFACE_FILE_PATH, "ReleaseImageCopyFiles", "File",
                                    IsBackupUnattend, "W", SELECTED_IMAGE_STORAGE_DEVICE, TARGET_IMAGE_PATH);
                                InstallDrivers(SELECTED_IMAGE_STORAGE_DEVICE + @"Images\", "W", CURRENT_PE_ARCH.ToString());
                                RunScriptFileFromIniFile(USER_INTERFACE_FILE_PATH, "ReleaseImageRunScripts",
                                    "ScriptFileAfterApply", BIOS_VENDOR,
                                    CURRENT_PE_ARCH.ToString(), SELECTED_IMAGE_STORAGE_DEVICE, "W");
                                ShowLogInfo(passColor, 100, "============================");
                                ShowLogInfo(passColor, 100, "       " + LocRM.GetString("applyImage_complete"));
                                ShowLogInfo(passColor, 100, "============================");
                                if (_stopWath.IsRunning)
                                {
                                    RunOnUi(() => lbTime.ForeColor = passColor);
                                    _stopWath.Stop();
                                }
                            }
                        }
                        break;

                    // FFU and SFU images are written to the whole disk by RunApplyImageCommandEx.
                    // They skip the version, architecture, partitioning and post-apply steps of
                    // the WIM path and still run the before-apply scripts.
                    case Utils.ImageType.FFU:
                    case Utils.ImageType.SFU:
                        {
                            if (DEBUG)
                            {
                                ShowLogInfo(Color.Black, 3, string.Format("Main.TARGET_IMAGE_TYPE(FFU/SFU):{0}", TARGET_IMAGE_TYPE.ToString()));
                            }
                            RunScriptFileFromIniFile(USER_INTERFACE_FILE_PATH, (IS_SOURCE_IMAGE ? "SourceImageRunScripts" : "ReleaseImageRunScripts"),
                                                           "ScriptFileBeforeApply", BIOS_VENDOR,
                                                           CURRENT_PE_ARCH.ToString(), SELECTED_IMAGE_STORAGE_DEVICE, "W");

                            if (DEBUG)
                            {
                                if (TARGET_IMAGE_TYPE == Utils.ImageType.FFU)
                                {
                                    ShowLogInfo(Color.Black, 5, Utils.CheckFFUImageInfo(Utils.GetImageFileInfo(DISMCOMMAND, Main.TARGET_IMAGE_FILE)));
                                }
                                else
                                {
                                    ShowLogInfo(Color.Black, 5, "SFU Cann't be image info.");
                                }
                            }
                            // Only the failure case ends the job. On success control falls through
                            // to the after-apply action.
                            if (RunApplyImageCommandEx(SELECTED_DISK, TARGET_IMAGE_TYPE))
                            {
                                if (DEBUG)
                                {
                                    ShowLogInfo(Color.Black, 91, "!this.RunApplyImageCommandEx(Main.SELECTED_DISK,Main.TARGET_IMAGE_TYPE)==false");
                                }
                            }
                            else
                            {
                                if (DEBUG)
                                {
                                    ShowLogInfo(Color.Black, 91, "!this.RunApplyImageCommandEx(Main.SELECTED_DISK,Main.TARGET_IMAGE_TYPE)==true");
                                }
                                return;
                            }

                        }
                        break;
                }
                if (DEBUG)
                {
                    ShowLogInfo(Color.Black, 91, string.Format("Main.AfterApplyReleaseAction=={0}", AfterApplyReleaseAction));
                }
                // Decides what happens after a release or FFU/SFU apply. Any value other than "0"
                // to "3" does nothing more, and the finally block re-enables the GUI.
                switch (AfterApplyReleaseAction)
                {
                    // "0" only logs completion and stops the timer.
                    case "0":
                        this.ShowLogInfo(Color.DarkRed, 100, @"Deployment image completed.");
                        this._stopWath.Stop();
                        break;
                    // "1" waits five seconds so the reboot message can be read, then exits the
                    // application.
                    case "1":
                        this.ShowLogInfo(Color.DarkRed, 100, LocRM.GetString("applyImage_reboot"));
                        Thread.Sleep(5000);
                        Application.Exit();
                        break;
                    // "2" polls every five seconds and repeats the message until the Images folder
                    // on the storage device is gone, which means the device was removed. Only then
                    // does it exit like "1". If the folder never disappears, this loop never ends.
                    case "2":
                        for (; ; )
                        {
                            this.ShowLogInfo(errorColor, 100, LocRM.GetString("applyImage_rebootAfterPullOutUSBkey"));
                            if (!Directory.Exists(Main.SELECTED_IMAGE_STORAGE_DEVICE + "Images"))
                            {
                                break;
                            }
                            Thread.Sleep(5000);
                        }
                        this.ShowLogInfo(Color.DarkRed, 100, LocRM.GetString("applyImage_reboot"));
                        Thread.Sleep(5000);
                        Application.Exit();
                        break;
                    // "3" logs the shutdown message and calls WinPEShutDown with 5.
                    case "3":
                        this.ShowLogInfo(Color.DarkRed, 100, LocRM.GetString("share_shutdown"));
                        Utils.WinPEShutDown(5);
                        break;
                }
            }
            catch (Exception ex)
            {
                ShowLogInfo(errorColor, 0, "ApplyImageFromSelectedStorageDevice::\r\n" + ex.Message);
            }
            finally
            {
                // Runs on every return path and after any caught exception, so the form is never
                // left disabled.
                ProcessGuiComponent(true);
            }
        }

        #region Image Process Method

        /// <summary>
        /// Get current cpu family
        /// source by Utils.GetCpuName()
        /// </summary>
        private string CpuFamily()
        {
            // The first substring found in the CPU name decides the tag, so order matters. A name
            // containing both "N3" and "m3-7" gives APL because "N3" is tested first. An unmatched
            // name returns the empty string, and MapTargetImageFile then skips the CPU-specific
            // folder.
            string result = string.Empty;
            string cpuName = Utils.GetCpuName();
            if (cpuName.Contains("Z37"))
            {
                result = Utils.CpuTag.CR.ToString();
            }
            else if (cpuName.Contains("Z83"))
            {
                result = Utils.CpuTag.CHT3.ToString();
            }
            else if (cpuName.Contains("Z87"))
            {
                result = Utils.CpuTag.CHT4.ToString();
            }
            else if (cpuName.Contains("M-5Y"))
            {
                result = Utils.CpuTag.CoreM.ToString();
            }
            else if (cpuName.Contains("N3"))
            {
                result = Utils.CpuTag.APL.ToString();
            }
            else if (cpuName.Contains("m3-7"))
            {
                result = Utils.CpuTag.KBL.ToString();
            }
            return result;
        }

        /// <summary>
        /// Format the targetDisk by a diskpart script.
        /// </summary>
        private bool FormatBuiltInDisk(string targetDisk, bool IsLowlevelFormat)
        {
            // Utils.FormatDisk writes the diskpart script to this path. The existence check
            // confirms a script is there before diskpart is run.
            string txtFile = @"x:\FormatDisk.txt";
            Utils.FormatDisk(txtFile, targetDisk, IsLowlevelFormat);
            if (!File.Exists(txtFile))
            {
                ShowLogInfo(errorColor, 0, LocRM.GetString("share_found_no") + txtFile);
                return false;
            }
            // ExtApp returns false when diskpart fails. Utils.ExeOutputLog then holds diskpart's
            // output for the error message.
            if (!Utils.ExtApp("diskpart.exe", new List<string> { "/s", txtFile }, true))
            {
                ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_formatDisk_no") + "->\r\n" + Utils.ExeOutputLog);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Search the image folders of the selected storage drive for the image to apply.
        /// </summary>
        private bool MapTargetImageFile(string selectedStorageDrive, string currentPEArch)
        {
            // result reports success. isNotFound only drives the "not found" message at the end,
            // and the loop breaks out on the first folder that yields an image.
            bool result = false;
            bool isNotFound = true;
            // Images is always tried first. When booted from a USB key, BaseOS follows, then
            // PublicOS\<arch>\<cpuFamily> if the family is known, then PublicOS\<arch>.
            List<string> imageDirs = new List<string> { selectedStorageDrive + "Images" };
            if (IS_BOOT_FROM_USBKEY)
            {
                imageDirs.Add(selectedStorageDrive + @"Images\BaseOS");
                string cpuFamily = CpuFamily();
                if (!string.IsNullOrEmpty(cpuFamily))
                {
                    imageDirs.Add(selectedStorageDrive + string.Format(@"Images\PublicOS\{0}\{1}", currentPEArch, cpuFamily));
                }
                imageDirs.Add(selectedStorageDrive + string.Format(@"Images\PublicOS\{0}", currentPEArch));
            }
            foreach (string imageDir in imageDirs)
            {
                // TARGET_IMAGE_PATH is overwritten on each pass. When nothing is found it is left
                // at the last folder in the list.
                TARGET_IMAGE_PATH = imageDir;
                if (!Directory.Exists(TARGET_IMAGE_PATH))
                {
                    continue;
                }
                List<string> subImageLogs = new List<string>();
                // Any folder whose path contains "baseos" is searched for source images by fixed
                // name, in list order. The first existing name wins, so Modify.wim beats
                // Install.wim when both are present.
                if (TARGET_IMAGE_PATH.ToLower().Contains("baseos"))
                {
                    List<string> sourceImages = new List<string>
                    {
                        "Modify.wim",
                        "Modify.ffu",
                        "Modify.sfu",
                        "Modify.swm",
                        "Install.wim",
                        "Install.swm",
                        "Install.ffu",
                        "Install.sfu"
                    };
                    foreach (string sourceImage in sourceImages)
                    {
                        if (File.Exists(TARGET_IMAGE_PATH + "\\" + sourceImage))
                        {
                            // A source image carries no WinRE file of its own, so the RE flag and
                            // size are cleared. Only SWM and SFU set their type and wildcard here;
                            // WIM and FFU get their type from the extension checks at the end.
                            IS_SOURCE_IMAGE = true;
                            IS_EXIST_RE_FILE = false;
                            TARGET_RE_SIZE = 0L;
                            TARGET_IMAGE_FILE = TARGET_IMAGE_PATH + "\\" + sourceImage;
                            if (sourceImage.ToLower().EndsWith(".swm"))
                            {
                                TARGET_IMAGE_TYPE = Utils.ImageType.SWM;
                                SWMFILE_SUB_FILE = TARGET_IMAGE_PATH + "\\*.swm";
                            }
                            else if (sourceImage.ToLower().EndsWith(".sfu"))
                            {
                                TARGET_IMAGE_TYPE = Utils.ImageType.SFU;
                                SFUFILE_SUB_FILE = TARGET_IMAGE_PATH + "\\*.sfu";
                            }
                            isNotFound = false;
                            result = true;
                            break;
                        }
                    }
                }
                else
                {
                    // Other folders are probed by extension in the order WIM, SWM, ESD, FFU, SFU,
                    // and the first type with enough files wins. Split types need at least two
                    // parts. The single-file types pass "Winre.<ext>" as the last argument to
                    // MapFiles, and the split types pass null.
                    Utils.ImageType foundType = Utils.ImageType.NONE;
                    List<string> imageFiles = new List<string>();
                    foreach (Utils.ImageType imageType in new Utils.ImageType[] { Utils.ImageType.WIM, Utils.ImageType.SWM, Utils.ImageType.ESD, Utils.ImageType.FFU, Utils.ImageType.SFU })
                    {
                        int minCount = 1;
                        if (imageType == Utils.ImageType.SWM || imageType == Utils.ImageType.SFU)
                        {
                            minCount = 2;
                            imageFiles = FileNet.MapFiles(TARGET_IMAGE_PATH, "." + imageType, false, null);
                        }
                        else
                        {
                            imageFiles = FileNet.MapFiles(TARGET_IMAGE_PATH, "." + imageType, false, "Winre." + imageType);
                        }
                        if (imageFiles.Count >= minCount)
                        {
                            foundType = imageType;
                            break;
                        }
                    }
                    // NONE moves on to the next folder and skips the WinRE lookup below.
                    switch (foundType)
                    {
                        case Utils.ImageType.NONE:
                            continue;
                        case Utils.ImageType.WIM:
                        case Utils.ImageType.ESD:
                        case Utils.ImageType.FFU:
                            // A single-file type must have exactly one match. A second .wim, for
                            // example, rejects the whole search at once with an invalid-image
                            // error.
                            if (imageFiles.Count > 1)
                            {
                                ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_invalidImage"));
                                return false;
                            }
                            TARGET_IMAGE_FILE = imageFiles[0];
                            TARGET_IMAGE_SIZE = FileNet.GetFileMBSize(TARGET_IMAGE_FILE);
                            isNotFound = false;
                            result = true;
                            break;
                        case Utils.ImageType.SWM:
                        case Utils.ImageType.SFU:
                            TARGET_IMAGE_TYPE = foundType;
                            // The shortest path is taken as the first part of the split set. For
                            // Install.swm, Install2.swm and Install3.swm it picks Install.swm.
                            TARGET_IMAGE_FILE = imageFiles[0].Trim();
                            foreach (string imageFile in imageFiles)
                            {
                                if (TARGET_IMAGE_FILE.Length > imageFile.Trim().Length)
                                {
                                    TARGET_IMAGE_FILE = imageFile.Trim();
                                }
                            }
                            // For each index from 1 to the file count, the first other file ending
                            // in "<index>.swm" or "<index>.sfu" is logged. With the three files
                            // above, index 2 logs Install2.swm and index 3 logs Install3.swm, and
                            // index 1 logs nothing.
                            for (int index = 1; index <= imageFiles.Count; index++)
                            {
                                foreach (string imageFile in imageFiles)
                                {
                                    if ((imageFile.ToLower().EndsWith(index + ".swm") || imageFile.ToLower().EndsWith(index + ".sfu"))
                                        && imageFile.ToLower().Trim() != TARGET_IMAGE_FILE.ToLower())
                                    {
                                        subImageLogs.Add(string.Format("Image{0}:{1}", index, imageFile));
                                        break;
                                    }
                                }
                            }
                            // Both wildcards are set whichever split type was found, so each names
                            // every part in the folder.
                            SWMFILE_SUB_FILE = TARGET_IMAGE_PATH + "\\*.swm";
                            SFUFILE_SUB_FILE = TARGET_IMAGE_PATH + "\\*.sfu";
                            isNotFound = false;
                            result = true;
                            break;
                    }
                    // Winre.esd is preferred over Winre.wim when both exist. When neither exists
                    // the WinRE fields are left unchanged here.
                    string reFile = File.Exists(TARGET_IMAGE_PATH + "\\Winre.esd") ? TARGET_IMAGE_PATH + "\\Winre.esd" : TARGET_IMAGE_PATH + "\\Winre.wim";
                    if (File.Exists(reFile))
                    {
                        IS_EXIST_RE_FILE = true;
                        TARGET_RE_FILE = reFile;
                        TARGET_RE_SIZE = FileNet.GetFileMBSize(TARGET_RE_FILE);
                    }
                }
                if (result)
                {
                    ShowLogInfo(Color.DarkRed, 0, "Image:" + TARGET_IMAGE_FILE);
                    if (TARGET_IMAGE_TYPE == Utils.ImageType.SWM || TARGET_IMAGE_TYPE == Utils.ImageType.SFU)
                    {
                        foreach (string subImageLog in subImageLogs)
                        {
                            ShowLogInfo(Color.DarkRed, 0, subImageLog);
                        }
                    }
                    ShowLogInfo(Color.DarkRed, 0, IS_EXIST_RE_FILE ? string.Format("WinRE[{0}MB]:{1}", TARGET_RE_SIZE, TARGET_RE_FILE) : "WinRE[0MB]:No");
                    // The first folder that gives a result ends the search, so later folders in
                    // the list are never examined.
                    break;
                }
            }
            // Only logs the failure, and the method still returns result.
            if (isNotFound || TARGET_IMAGE_FILE.Length < 1)
            {
                ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_mapImage_no"));
            }
            // The final type follows the chosen file's extension, which sets WIM, FFU and ESD.
            // Those types are not set when the file is selected.
            if (TARGET_IMAGE_FILE.ToUpper().Trim().EndsWith(".WIM"))
            {
                TARGET_IMAGE_TYPE = Utils.ImageType.WIM;
            }
            if (TARGET_IMAGE_FILE.ToUpper().Trim().EndsWith(".SWM"))
            {
                TARGET_IMAGE_TYPE = Utils.ImageType.SWM;
            }
            if (TARGET_IMAGE_FILE.ToUpper().Trim().EndsWith(".FFU"))
            {
                TARGET_IMAGE_TYPE = Utils.ImageType.FFU;
            }
            if (TARGET_IMAGE_FILE.ToUpper().Trim().EndsWith(".SFU"))
            {
                TARGET_IMAGE_TYPE = Utils.ImageType.SFU;
            }
            if (TARGET_IMAGE_FILE.ToUpper().Trim().EndsWith(".ESD"))
            {
                TARGET_IMAGE_TYPE = Utils.ImageType.ESD;
            }
            return result;
        }

        /// <summary>
        /// Delete the windows partitions and hide the android volumes of the targetDisk before apply image process.
        /// </summary>
        private bool ProcessDualOSPartitons(string targetDisk, int targetDiskPartitionCount)
        {
            // Starts true and turns false on any script or diskpart failure, but every step still
            // runs. An exception returns the value gathered so far.
            bool result = true;
            List<int> delParList = new List<int>();
            List<int> hidParList = new List<int>();
            string txtFile = @"x:\DetailPartition.txt";
            try
            {
                //find windows related partitions and android volumes
                for (int i = 0; i < targetDiskPartitionCount; i++)
                {
                    bool isPartitonWin = false;
                    // Partition numbers are 1-based in the diskpart script, so loop index i
                    // describes partition i+1.
                    Utils.DetailPartiton(txtFile, targetDisk, i + 1);
                    if (!File.Exists(txtFile))
                    {
                        ShowLogInfo(errorColor, 0, LocRM.GetString("share_found_no") + txtFile);
                        continue;
                    }
                    string retStr = Utils.ExtAppStr("diskpart.exe", new List<string> { "/s", txtFile });
                    // A partition whose detail output contains this type identifier is queued for
                    // deletion at once, without its volume lines being read. The same identifier
                    // appears in ReBuiltSystemPartitions' list.
                    if (retStr.ToLower().Contains("E3C9E316-0B5C-4DB8-817D-F92DF00215AE".ToLower()))
                    {
                        delParList.Add(i + 1);
                        continue;
                    }
                    // The output is split on both CR and LF, which leaves empty entries between
                    // line pairs. The Volume test below skips those.
                    string[] lines = retStr.Split(new char[]
                    {
                        '\r',
                        '\n'
                    });
                    foreach (string line in lines)
                    {
                        // Only volume rows are read. The "#" test drops the "Volume ###" header
                        // row.
                        if (line.Contains("Volume") && !line.Contains("#") && line.Length >= 1)
                        {
                            string lowerLine = line.ToLower();
                            // Volumes labelled esp, android or raw that are not already hidden are
                            // queued to be hidden. Any other volume row decides whether the
                            // partition counts as Windows.
                            if (lowerLine.Contains("esp") || lowerLine.Contains("android") || lowerLine.Contains("androidia") || lowerLine.Contains("raw"))
                            {
                                if (!lowerLine.Contains("hidden"))
                                {
                                    // The volume number comes from the first 11 characters of the
                                    // trimmed row with every non-digit, non-dot removed. "Volume 3
                                    // ESP" becomes "Volume 3   ", which gives 3. A trimmed row
                                    // shorter than 11 characters throws and lands in the catch
                                    // below.
                                    int hideVolIndex = int.Parse(Regex.Replace(lowerLine.Trim().Substring(0, 11), "[^\\d.]*", "").Trim());
                                    hidParList.Add(hideVolIndex);
                                    if (DEBUG)
                                    {
                                        this.rbLog.AppendText("\r\nHideVolIndex==>" + hideVolIndex);
                                    }
                                }
                            }
                            else
                            {
                                // Assigned again on every non-matching volume row, so the last
                                // such row decides it.
                                isPartitonWin = (lowerLine.Contains("volume") && lowerLine.Contains("partition"));
                            }
                        }
                    }
                    // A partition flagged as Windows is deleted, while hidden volumes are referred
                    // to by volume number in hidParList.
                    if (isPartitonWin)
                    {
                        delParList.Add(i + 1);
                    }
                }
                // Deletion runs before hiding. The deleted partition numbers are logged even when
                // diskpart reports failure.
                if (delParList.Count > 0)
                {
                    string deleteTxt = @"x:\DeletePartition.txt";
                    Utils.DeletePartiton(deleteTxt, targetDisk, delParList);
                    if (File.Exists(deleteTxt))
                    {
                        if (!Utils.ExtApp("diskpart.exe", new List<string> { "/s", deleteTxt },true))
                        {
                            this.ShowLogInfo(errorColor, 0, string.Format("{0}->\r\n{1}", LocRM.GetString("applyImage_deleteDualOSPar_no"),Utils.ExeOutputLog));
                            result = false;
                        }
                        foreach (int parIndex in delParList)
                        {
                            this.ShowLogInfo(Color.Black, 0, string.Format("Delete windows partition:{0}", parIndex));
                        }
                    }
                    else
                    {
                        this.ShowLogInfo(errorColor, 0, LocRM.GetString("share_found_no") + deleteTxt);
                        result = false;
                    }
                }
                if (hidParList.Count > 0)
                {
                    string hideTxt = @"x:\HideVolume.txt";
                    Utils.HideAndroidVolume(hideTxt, targetDisk, hidParList);
                    if (File.Exists(hideTxt))
                    {
                        if (!Utils.ExtApp("diskpart.exe", new List<string> { "/s", hideTxt },true))
                        {
                            this.ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_hideAndroidpartition_no") + "->\r\n" + Utils.ExeOutputLog);
                            result = false;
                        }
                        foreach (int volIndex in hidParList)
                        {
                            this.ShowLogInfo(Color.Black, 0, string.Format("Hide android volume:{0}", volIndex));
                        }
                    }
                    else
                    {
                        this.ShowLogInfo(errorColor, 0, LocRM.GetString("share_found_no") + hideTxt);
                        result = false;
                    }
                }
                // The keys S and R are the letters checked against the current drives. The map is
                // handed to Utils.ChangeDriveLetter, and S is the letter the apply step later
                // passes as its system letter.
                Dictionary<string, string> driveLetters = new Dictionary<string, string>
                {
                    {
                        "S",
                        "A"
                    },
                    {
                        "R",
                        "B"
                    }
                };
                bool isLetterUsed = false;
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo driveInfo in drives)
                {
                    // Only the first character of each drive root is compared, upper-cased,
                    // against the keys.
                    if (!string.IsNullOrEmpty(driveInfo.Name) && driveLetters.ContainsKey(driveInfo.Name.Substring(0, 1).ToUpper()))
                    {
                        isLetterUsed = true;
                    }
                }
                if (isLetterUsed)
                {
                    string oldMessage = string.Empty;
                    // A failed letter change is only logged and does not change the result.
                    if (!Utils.ChangeDriveLetter(driveLetters, out oldMessage))
                    {
                        this.ShowLogInfo(errorColor, 0, "ChangeDriveLetter->" + oldMessage);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                this.ShowLogInfo(errorColor, 0, "ProcessDualOSPartitons->" + ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Delete the installed os partitions of the targetDisk.
        /// </summary>
        private bool ReBuiltSystemPartitions(string targetDisk, int targetDiskParCount, out bool IsCleanDisk)
        {
            // Starts true and becomes false only when there are partitions to delete, even if the
            // deletion itself then fails.
            IsCleanDisk = true;
            try
            {
                // A partition is picked when its detail output contains any of these identifiers.
                // The array is scanned in order, and the first match decides.
                string[] windowsPartitionTypeIds = new string[]{
                    "C12A7328-F81F-11D2-BA4B-00A0C93EC93B",
                    "E3C9E316-0B5C-4DB8-817D-F92DF00215AE",
                    "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC",
                    "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"
                };
                List<int> deletePars = new List<int>();
                // Marks that a partition with the last identifier has already been queued. Only
                // the first such partition is deleted, and later ones are kept. With partitions 1
                // to 5, where 3 and 4 carry that identifier and 1, 2 and 5 carry the others, 1, 2,
                // 3 and 5 are deleted.
                bool vaildOSPar = false;
                for (int i = 0; i < targetDiskParCount; i++)
                {
                    string txtFile = @"x:\DetailPartition.txt";
                    Utils.DetailPartiton(txtFile, targetDisk, i + 1);
                    if (!File.Exists(txtFile))
                    {
                        ShowLogInfo(errorColor, 0, LocRM.GetString("share_found_no") + txtFile);
                        continue;
                    }
                    string retStr = Utils.ExtAppStr("diskpart.exe", new List<string> { "/s", txtFile });
                    if (DEBUG)
                    {
                        this.rbLog.AppendText(retStr + "\r\n");
                    }
                    foreach (string partitionTypeId in windowsPartitionTypeIds)
                    {
                        if (retStr.ToLower().Contains(partitionTypeId.ToLower()))
                        {
                            if (partitionTypeId == "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7")
                            {
                                // For a second match of the last identifier, break leaves the
                                // identifier loop without adding the partition.
                                if (vaildOSPar)
                                {
                                    break;
                                }
                                else
                                {
                                    vaildOSPar = true;
                                }
                            }
                            deletePars.Add(i + 1);
                            if (DEBUG)
                            {
                                this.rbLog.AppendText(string.Format("\r\n==========index:{0}===========\r\n", (i + 1)));
                            }
                            break;
                        }
                    }
                }

                // With nothing to delete the method falls through to return false, with
                // IsCleanDisk still true.
                if (deletePars.Count > 0)
                {
                    IsCleanDisk = false;
                    string txtFile = @"x:\DeletePartition.txt";
                    Utils.DeletePartiton(txtFile, targetDisk, deletePars);
                    if (!File.Exists(txtFile))
                    {
                        ShowLogInfo(errorColor, 0, LocRM.GetString("share_found_no") + txtFile);
                        return false;
                    }
                    // True is returned only when the generated script exists and diskpart
                    // succeeds. The diskpart output is logged after the deleted numbers.
                    if (Utils.ExtApp("diskpart.exe", new List<string>() { "/s", txtFile },true))
                    {
                        foreach (int PartNum in deletePars)
                        {
                            ShowLogInfo(Color.Black, 0, string.Format("Delete windows partition:{0}", PartNum));
                        }
                        ShowLogInfo(Color.Black, 0, string.Format("List partition->\r\n{0}", Utils.ExeOutputLog));
                        return true;
                    }
                    else
                    {
                        ShowLogInfo(errorColor, 0, LocRM.GetString("share_runDiskpart_no") + "->\r\n" + Utils.ExeOutputLog);
                    }
                }

            }
            catch (Exception ex)
            {
                ShowLogInfo(errorColor, 0, "ReBuiltSystemPartitions->" + ex.Message);
            }
            // Reached when no partition matched, when diskpart failed, or after an exception.
            return false;
        }

        #endregion

        #endregion
    }
}

/*
 * Prepares Windows images in a preinstallation environment: it captures the installed system to a
 * WIM or a whole disk to an FFU, restores a one-key "ghost" image, and stages files, drivers,
 * unattend answers and scripts from a storage device onto the target drive. The capture entry
 * points disable the GUI, find a single Windows partition or take one that is passed in, then
 * clear temporary files, move large recovery and activation files out of the capture tree, and run
 * DISM with progress mapped into a percentage band. They restore the GUI and colour the
 * elapsed-time label in a finally block. Several helpers read numbered INI keys (Key1, Key2, …)
 * until a read returns the "NoDefined" default, which decides which files are copied, backed up or
 * deleted. Shared form state (selected storage device, disk, image architecture, capture
 * arguments, stopwatch) is read throughout, so the target must be resolved before these helpers
 * run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using static RentaTo.FileNet;
using static Utils;

namespace Startnet
{
    /// <summary>
    ///Startnet->Startnet | Apply/Capture Windows Image | Install/uInstall
    /// </summary>
    public partial class Main : Form
    {
        /// <summary>
        /// copy something and update image
        /// </summary>
        /// <param name="iniFilePath"></param>
        /// <param name="iniSection"></param>
        /// <param name="iniKey"></param>
        /// <param name="systemDriveLetter"></param>
        /// <param name="storagePath"></param>
        void UpdateSourceImageFiles(string iniFilePath, string iniSection, string iniKey, string systemDriveLetter, string storagePath, bool IsModifyImage)
        {
            // Four source locations under storagePath: the Factory folder, the OEM folder, and the
            // two architecture-specific unattend files. All destinations below are fixed under W:,
            // while systemDriveLetter is only passed on to GetCopiedFileFromIniFile.
            string savePathSourcePermanent = storagePath + @"\Factory";
            string savePathSourceTemp = storagePath + @"\OEM";
            string savePathSourceOfflineUnattendx64 = storagePath + @"\Unattend64.xml";
            string savePathSourceModifyImageUnattendx64 = storagePath + @"\Unattend_m64.xml";
            string excludeList = string.Empty;
            try
            {
                // Only an x86 target switches to the 32-bit unattend files. Any other architecture
                // value keeps the 64-bit names set above.
                if (TARGET_IMAGE_ARCH == OsArch.x86)
                {
                    savePathSourceOfflineUnattendx64 = storagePath + @"\Unattend32.xml";
                    savePathSourceModifyImageUnattendx64 = storagePath + @"\Unattend_m32.xml";
                }
                #region optimization differece
                // A missing Factory folder is logged and skipped rather than aborting, so the rest
                // of the staging still runs.
                if (!Directory.Exists(savePathSourcePermanent))
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("share_found_no") + savePathSourcePermanent);
                }
                else
                {
                    ShowLogInfo(System.Drawing.Color.Black, 0, LocRM.GetString("share_copy") + savePathSourcePermanent + " -> W:\\Factory\\");
                    RentaTo.FileNet.Copy(savePathSourcePermanent, @"W:\Factory\", excludeList, true, false);
                }
                #endregion
                // Modify-image mode copies only Factory and the modify unattend file, then
                // returns. It skips the OEM recovery folder, the offline unattend file and the
                // INI-listed items.
                if (IsModifyImage)
                {
                    if (!File.Exists(savePathSourceModifyImageUnattendx64))
                    {
                        ShowLogInfo(errorColor, 0, LocRM.GetString("share_found_no") + savePathSourceModifyImageUnattendx64);
                    }
                    else
                    {
                        // Path.GetDirectoryName trims the fixed destination to W:\Windows\Panther
                        // for the log line only. The copy below still targets the full
                        // Unattend.xml path.
                        ShowLogInfo(System.Drawing.Color.Black, 0, LocRM.GetString("share_copy") + savePathSourceModifyImageUnattendx64 + " -> " + Path.GetDirectoryName(@"W:\Windows\Panther\Unattend.xml"));
                        RentaTo.FileNet.Copy(savePathSourceModifyImageUnattendx64, @"W:\Windows\Panther\Unattend.xml", excludeList, false, true);
                    }
                    return;
                }
                else
                {
                    if (Directory.Exists(savePathSourceTemp))
                    {
                        ShowLogInfo(System.Drawing.Color.Black, 0, LocRM.GetString("share_copy") + savePathSourceTemp + @" -> W:\Recovery\OEM\");
                        // The recovery folder is hidden only when Copy reports success, so a
                        // failed OEM copy leaves W:\Recovery attributes unchanged.
                        if (RentaTo.FileNet.Copy(savePathSourceTemp, @"W:\Recovery\OEM\", excludeList, true, false))
                        {
                            ExtApp("cmd.exe", new List<string> { "/c", "Attrib +h", @"W:\Recovery" }, false);
                        }
                    }
                }
                // This runs only in the normal (non-modify) path because the modify branch has
                // already returned. Here the offline unattend file lands at the same Panther path
                // the modify branch uses.
                if (!File.Exists(savePathSourceOfflineUnattendx64))
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("share_found_no") + savePathSourceOfflineUnattendx64);
                }
                else
                {
                    ShowLogInfo(System.Drawing.Color.Black, 0, LocRM.GetString("share_copy") + savePathSourceOfflineUnattendx64 + " -> " + Path.GetDirectoryName(@"W:\Windows\Panther\Unattend.xml"));
                    RentaTo.FileNet.Copy(savePathSourceOfflineUnattendx64, @"W:\Windows\Panther\Unattend.xml", excludeList, false, true);
                }
                // Runs last, so INI-listed items are copied after, and may overwrite, anything
                // staged above.
                GetCopiedFileFromIniFile(iniFilePath, iniSection,
                    iniKey, systemDriveLetter, storagePath);
            }
            catch (Exception ex)
            {
                // Any exception, including one from GetCopiedFileFromIniFile, is logged with the
                // method name and swallowed, so the caller cannot tell that staging failed.
                ShowLogInfo(errorColor, 0, "UpdateSourceImageFiles->" + ex.Message);
            }
        }

        /// <summary>
        /// copy folder or file filed by winPE.ini
        /// </summary>
        /// <param name="iniFilePath"></param>
        /// <param name="iniSection"></param>
        /// <param name="iniKey"></param>
        /// <param name="systemDriveLetter"></param>
        /// <param name="storagePath"></param>
        void GetCopiedFileFromIniFile(string iniFilePath, string iniSection,
            string iniKey, string systemDriveLetter, string storagePath)
        {
            // Without the INI file there is nothing to enumerate, so the method returns without
            // logging.
            if (!File.Exists(iniFilePath))
                return;
            List<string> copyItemList = new List<string>();
            // Keys are read as iniKey1, iniKey2, … and the loop ends at the first index whose read
            // yields the "NoDefined" default. For example, if Item1 and Item2 exist but Item3 does
            // not, Item4 is never read, so numbering must be contiguous.
            for (int i = 1; i <= int.MaxValue; i++)
            {
                string readItem = RentaTo.FileNet.ReadIniData(iniSection, iniKey + i, "NoDefined", iniFilePath);
                if (readItem == "NoDefined")
                    break;
                // An empty value does not stop the scan; it is just not added. Each value is
                // treated as a path relative to the root of the system drive.
                if (readItem.Length >= 1)
                    copyItemList.Add(systemDriveLetter + @":\" + readItem);
            }
            foreach (var item in copyItemList)
            {
                if (item.Length < 1)
                    continue;
                // The source is looked up by file name alone in storagePath, so the INI sub-path
                // only decides the destination. For example, drive W and entry "Tools\Kit.zip"
                // give source storagePath\Kit.zip and destination folder W:\Tools\.
                string itemSourcePath = storagePath + "\\" + Path.GetFileName(item);
                // An empty destination marks "source not found". Unless the directory branch below
                // fills it in, the item is skipped without a log entry outside DEBUG mode.
                string itemDesPath = File.Exists(itemSourcePath) ? Path.GetDirectoryName(item) + "\\" : string.Empty;
                if (DEBUG)
                {
                    rbLog.AppendText("\r\nitem->" + item);
                    rbLog.AppendText("\r\nitemSourcePath->" + itemSourcePath);
                    rbLog.AppendText("\r\nitemDesPath->" + itemDesPath);
                }
                bool isDir = Directory.Exists(itemSourcePath) ? true : false;
                // For a folder source the destination becomes the INI path itself plus a
                // backslash, e.g. "W:\Tools\Kit\". An empty source folder is skipped.
                if (isDir)
                {
                    if (!Directory.Exists(itemSourcePath) ||
                        RentaTo.FileNet.IsDirectoryEmpty(itemSourcePath))
                        continue;
                    itemDesPath = item + "\\";
                }
                if (itemDesPath.Length >= 1)
                {
                    // Zip archives are extracted rather than copied, into a folder named after the
                    // archive inside the destination. For example, W:\Tools\Kit.zip extracts to
                    // W:\Tools\Kit.
                    if (itemSourcePath.ToLower().EndsWith(".zip"))
                    {
                        ShowLogInfo(System.Drawing.Color.Black, 0, LocRM.GetString("share_extract") + itemSourcePath + " -> " + systemDriveLetter + @":\");
                        itemDesPath += Path.GetFileNameWithoutExtension(item);
                        // ZipFile.ExtractToDirectory throws when an entry's file already exists,
                        // so a previous extraction folder is removed recursively first.
                        if (Directory.Exists(itemDesPath))
                        {
                            Directory.Delete(itemDesPath, true);
                        }
                        ZipFile.ExtractToDirectory(itemSourcePath, itemDesPath);
                    }
                    else
                    {
                        ShowLogInfo(System.Drawing.Color.Black, 0, LocRM.GetString("share_copy") + itemSourcePath + " -> " + itemDesPath);
                        // isDir tells Copy whether the source is a folder. The trailing flag stays
                        // false here, unlike the unattend-file copies above.
                        RentaTo.FileNet.Copy(itemSourcePath, itemDesPath, string.Empty, isDir, false);
                    }
                }
            }
        }


        /// <summary>
        /// install external drivers
        /// </summary>
        /// <param name="storagePath"></param>
        /// <param name="systemDriveLetter"></param>
        /// <param name="peArch"></param>
        void InstallDrivers(string storagePath, string systemDriveLetter, string peArch)
        {
            try
            {
                // The Drivers folder name is appended directly to storagePath. If it is missing or
                // empty, the method returns silently before anything is logged.
                string savePathDrivers = storagePath + @"Drivers";
                if (!Directory.Exists(savePathDrivers) || RentaTo.FileNet.IsDirectoryEmpty(savePathDrivers))
                    return;
                // An architecture-specific subfolder such as Drivers\x64, when present, replaces
                // the root Drivers folder as the source for DISM and the firmware copies.
                if (Directory.Exists(savePathDrivers + "\\" + peArch))
                {
                    savePathDrivers += "\\" + peArch;
                }
                ShowLogInfo(System.Drawing.Color.Black, 0, LocRM.GetString("share_installDrivers"));
                ShowLogInfo(System.Drawing.Color.Black, 0, savePathDrivers);
                // DISM services the offline image rooted at the given drive. /Recurse walks
                // subfolders of the driver path, and /Forceunsigned allows unsigned packages.
                List<string> cmdArgs = new List<string>
                {
                    string.Format(@"/Image:{0}:\", systemDriveLetter),//sample:/Image:V:\
                    "/Add-driver",
                    string.Format("/Driver:\"{0}\"", savePathDrivers),
                    "/Recurse",
                    "/Forceunsigned"
                };
                // A DISM failure is logged with the captured tool output but does not stop the .fw
                // and .gt copies that follow.
                if (!ExtApp(DISMCOMMAND, cmdArgs, true))
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("share_installDrivers_no") + "->\r\n" + ExeOutputLog);
                }
                // .fw orginizer
                var fwFiles = RentaTo.FileNet.MapFiles(savePathDrivers, ".fw", true, null);
                // Firmware files found under the driver folder are placed in the offline
                // Windows\System32\Drivers folder by file name. If two found files share a name,
                // the one later in the list wins, because each pass deletes the previous copy.
                if (fwFiles.Count > 0)
                {
                    string fwPath = systemDriveLetter + @":\Windows\System32\Drivers\";
                    foreach (var itemPath in fwFiles)
                    {
                        string fw_target_Path = fwPath + Path.GetFileName(itemPath);
                        // File.Copy without the overwrite flag throws on an existing target, so
                        // the target is deleted first. The second existence check then only copies
                        // when that delete succeeded.
                        if (File.Exists(fw_target_Path))
                            File.Delete(fw_target_Path);
                        if (!File.Exists(fw_target_Path))
                            File.Copy(itemPath, fw_target_Path);
                    }
                }
                // .gt orginizer
                var gtFiles = RentaTo.FileNet.MapFiles(savePathDrivers, ".gt", true, null);
                // Without .gt files the method ends here. Otherwise they go to the offline
                // Windows\INF folder with the same delete-then-copy rule as the .fw files.
                if (gtFiles.Count <= 0)
                    return;
                string gtPath = systemDriveLetter + @":\Windows\INF\";
                foreach (var itemPath in gtFiles)
                {
                    string gt_target_Path = gtPath + Path.GetFileName(itemPath);
                    if (File.Exists(gt_target_Path))
                        File.Delete(gt_target_Path);
                    if (!File.Exists(gt_target_Path))
                        File.Copy(itemPath, gt_target_Path);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from directory scans or file copies are logged and swallowed, so
                // callers continue as if drivers were installed.
                ShowLogInfo(errorColor, 0, "InstallDrivers->" + ex.Message);
            }
        }


        /// <summary>
        /// read storage path relative script then run it
        /// </summary>
        /// <param name="iniFilePath"></param>
        void RunScriptFileFromIniFile(string iniFilePath, string iniSection, string iniKey, string biosVendor, string peArch, string storageDrive, string applyImageDrive)
        {
            try
            {
                // The INI value is appended directly to storageDrive, so it must be written as a
                // path relative to that drive prefix. A missing key appends the "NoDefined"
                // default.
                string runScriptFile = storageDrive + RentaTo.FileNet.ReadIniData(iniSection, iniKey,
                    "NoDefined", iniFilePath);
                // Only an existing script file is run. Anything else is silently ignored.
                if (File.Exists(runScriptFile))
                {
                    ShowLogInfo(System.Drawing.Color.Black, 0, LocRM.GetString("applyImage_runUserScript"));
                    ShowLogInfo(System.Drawing.Color.Black, 0, runScriptFile);
                    // The four values reach the script as positional arguments %1 to %4 in the
                    // order BIOS vendor, PE architecture, storage drive, apply drive. WaitForExit
                    // blocks this thread until the script ends, and its exit code is not checked.
                    Process proc = Process.Start("cmd.exe", string.Format(@"/c {0} {1} {2} {3} {4}", runScriptFile, biosVendor, peArch, storageDrive, applyImageDrive));
                    proc.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                ShowLogInfo(errorColor, 0, "runScriptFileFromIniFile->" + ex.Message);
            }
        }
        /// <summary>
        /// Captures the installed Windows partition to Install.wim on the selected storage device.
        /// Progress moves from 5% to 100% through preparation, DISM and the BCD check. The GUI is
        /// disabled for the whole run and re-enabled in the finally block even on early return or
        /// exception. resultColor stays at errorColor unless every step succeeds.
        /// </summary>
        void CaptureImage(string targetDrive = null)//capture and update image-runADK support sysprep
        {
            ProcessGuiComponent(false);
            Color resultColor = errorColor;
            try
            {
                RunOnUi(() => lbRunTitle.Text = Status.Capture.ToString());
                // With no explicit drive, exactly one Windows partition must be found. Zero or
                // several yield an empty string, which was already logged, and the method returns
                // here.
                string systemDriveLetter = string.IsNullOrEmpty(targetDrive) ? CheckSystemPartitionVolume() : targetDrive;
                //prepare process
                if (string.IsNullOrEmpty(systemDriveLetter))
                {
                    return;
                }
                // Only the letter is kept, e.g. "C:\" becomes "C", because every path below is
                // built as letter + ":\…".
                systemDriveLetter = systemDriveLetter.Substring(0, 1);
                ShowLogInfo(System.Drawing.Color.Black, 5, string.Format(LocRM.GetString("share_systemDriveletter") + @"[{0}:\]", systemDriveLetter));
                ShowLogInfo(System.Drawing.Color.Black, 6, LocRM.GetString("captureImage_moveWinre"));
                // WinRE and large activation files are moved off the system drive before capture,
                // so they end up beside the image on the storage device instead of inside the
                // captured tree.
                MoveWinreFile(systemDriveLetter, SELECTED_IMAGE_STORAGE_DEVICE + @"Images\Winre.wim");
                ShowLogInfo(System.Drawing.Color.Black, 8, LocRM.GetString("captureImage_moveSpp"));
                MoveSppFile(systemDriveLetter, SELECTED_IMAGE_STORAGE_DEVICE + @"Images", 1500);//1.5G
                ShowLogInfo(System.Drawing.Color.Black, 12, LocRM.GetString("share_checkImageVersion"));
                if (!CheckupImageVersion(sINIIMAGEINFO, systemDriveLetter, null))
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("share_checkImageVersion_no"));
                    return;
                }
                ShowLogInfo(System.Drawing.Color.Black, 14, string.Format("Image version:[{0}] [{1}],capture args:[{2}]", TARGET_IMAGE_VERSION_FLAG, TARGET_IMAGE_ARCH, IMAGE_CAPTURE_ARGS));
                // A user-interface INI file takes precedence. Otherwise the default INI in the
                // current directory is used for cleanup and backup lists.
                string iniFilePath = File.Exists(USER_INTERFACE_FILE_PATH) ? USER_INTERFACE_FILE_PATH : (CURRENTDIR + INIFILENAME);
                // cleanup affter 14% if error
                if (!CleanupTempFilesForCapture(systemDriveLetter, SELECTED_IMAGE_STORAGE_DEVICE, iniFilePath))
                {
                    return;
                }

                ShowLogInfo(System.Drawing.Color.Black, 16, string.Format(LocRM.GetString("captureImage_updateUnattend") + @"[{0}:\Windows\Panther]", systemDriveLetter));
                UpdateUnattendFile(SELECTED_IMAGE_STORAGE_DEVICE, systemDriveLetter);
                // PBR backup copies INI-listed drivers and files into Recovery\OEM\Backup on the
                // system drive before capture, so the backups become part of the captured image.
                if (BACKUP_PBR_SWITCH)
                {
                    if (File.Exists(iniFilePath))
                    {
                        ShowLogInfo(System.Drawing.Color.Black, 18, LocRM.GetString("captureImage_backupPBR"));
                        BackupPBRFiles(systemDriveLetter, iniFilePath);
                    }
                }
                ShowLogInfo(System.Drawing.Color.Black, 20, string.Format(LocRM.GetString("captureImage_capture"), ImageType.WIM.ToString()));
                // IMAGE_CAPTURE_ARGS is inserted verbatim, so it can carry compression or
                // verification switches. The scratch folder sits on the drive being captured.
                List<string> cmdArgs = new List<string>
                {
                    "/Capture-Image",
                    "/ImageFile:" + SELECTED_IMAGE_STORAGE_DEVICE + @"images\Install.wim",
                    "/CaptureDir:" + systemDriveLetter + @":\ /Name:CaptureImage",//sample:/CaptureDir:V:\ /Name:"Windows" /Compress:Max /CheckIntegrity /Verify
                    IMAGE_CAPTURE_ARGS,
                    "/ScratchDir:" + systemDriveLetter + @":\Windows\Temp"
                };
                ShowLogInfo(System.Drawing.Color.Black, 0, string.Format("WinOS installed at:[{0}:\\]", systemDriveLetter));
                // RunDismCommand maps DISM progress into the 20–95% band and logs the given
                // message on failure.
                if (!RunDismCommand(DISMCOMMAND, cmdArgs, 20, 95, LocRM.GetString("captureImage_capture_no")))
                {
                    return;
                }
                ShowLogInfo(System.Drawing.Color.Black, 98, LocRM.GetString("captureImage_modifyBCD"));
                // Runs after a successful capture. A failed BCD cleanup leaves the run marked as
                // failed even though Install.wim has already been written.
                if (!ModifyBCD())
                {
                    return;
                }
                ShowLogInfo(passColor, 100, "============================");
                ShowLogInfo(passColor, 100, "      " + LocRM.GetString("captureImage_complete"));
                ShowLogInfo(passColor, 100, "============================");
                resultColor = passColor;
            }
            catch (Exception ex)
            {
                ShowLogInfo(errorColor, 0, "CaptureImage::\r\n" + ex.Message);
            }
            finally
            {
                ProcessGuiComponent(true);
                // The time label is recoloured only when the stopwatch is still running, so a
                // stopwatch stopped elsewhere keeps its colour.
                if (_stopWath.IsRunning)
                {
                    RunOnUi(() => this.lbTime.ForeColor = resultColor);
                    _stopWath.Stop();
                }
            }
        }
        /// <summary>
        /// Captures the whole physical disk SELECTED_DISK to an FFU file named in the image INI
        /// data. Unlike the WIM path it does no WinRE or activation-file moves, no unattend update,
        /// no PBR backup and no BCD check. It still needs a single Windows partition for the
        /// version check and runs the same temp-file cleanup.
        /// </summary>
        void CaptureImageEx(string targetDrive = null)//capture whole disk as FFU image
        {
            ProcessGuiComponent(false);
            Color resultColor = errorColor;
            try
            {
                RunOnUi(() => lbRunTitle.Text = Status.Capture.ToString());
                string systemDriveLetter = string.IsNullOrEmpty(targetDrive) ? CheckSystemPartitionVolume() : targetDrive;
                //prepare process
                if (string.IsNullOrEmpty(systemDriveLetter))
                {
                    return;
                }
                systemDriveLetter = systemDriveLetter.Substring(0, 1);
                ShowLogInfo(System.Drawing.Color.Black, 12, LocRM.GetString("share_checkImageVersion"));
                if (!CheckupImageVersion(sINIIMAGEINFO, systemDriveLetter, null))
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("share_checkImageVersion_no"));
                    return;
                }
                ShowLogInfo(System.Drawing.Color.Black, 14, string.Format("Image version:[{0}] [{1}].", TARGET_IMAGE_VERSION_FLAG, TARGET_IMAGE_ARCH));
                string iniFilePath = File.Exists(USER_INTERFACE_FILE_PATH) ? USER_INTERFACE_FILE_PATH : (CURRENTDIR + INIFILENAME);
                // cleanup first if error
                if (!CleanupTempFilesForCapture(systemDriveLetter, SELECTED_IMAGE_STORAGE_DEVICE, iniFilePath))
                {
                    return;
                }
                ShowLogInfo(System.Drawing.Color.Black, 20, string.Format(LocRM.GetString("captureImage_capture"), ImageType.FFU.ToString()));
                // FFU capture reads the raw disk, so the device path is built from the disk
                // number, e.g. disk 0 gives \\.\physicalDrive0.
                string driveFullName = @"\\.\physicalDrive" + SELECTED_DISK;
                // The size of the first disk-info entry for the selected disk is stored in shared
                // state and written into the FFU description.
                TARGET_DISK_SIZE_L = Utils.GetBuiltInDiskInfo(SELECTED_DISK)[0].DiskSize_L;
                List<string> cmdArgs;
                // /Compress is added only when the INI gives a value. An empty setting leaves
                // DISM's default compression in place.
                if (string.IsNullOrEmpty(this.sINIIMAGEINFO.iniCaptureFFUCompress))
                {
                    cmdArgs = new List<string>
                {
                    "/Capture-FFU",
                    "/ImageFile:" + SELECTED_IMAGE_STORAGE_DEVICE + "Images\\" + this.sINIIMAGEINFO.iniCaptureFFUFileName,
                    "/CaptureDrive:" + driveFullName,
                    "/Name:" + this.sINIIMAGEINFO.iniCaptureFFUName,
                    "/description:" + TARGET_DISK_SIZE_L
                };
                    if (DEBUG)
                        ShowLogInfo(Color.Black, 22, "if Compress=none FFU image is very big,if compress=null,compress parameter can be removed.");
                    ShowLogInfo(Color.Black, 22,
                        "Capture args:[ImageFile:" + SELECTED_IMAGE_STORAGE_DEVICE + "Images\\" + this.sINIIMAGEINFO.iniCaptureFFUFileName + "]"
                        + string.Format("[CaptureDrive:{0}][Name:{1}]", driveFullName, this.sINIIMAGEINFO.iniCaptureFFUName)
                        + string.Format("[Description:{0}]", TARGET_DISK_SIZE_L));
                }
                else
                {
                    ShowLogInfo(Color.Black, 20, "if (string.IsNullOrEmpty(this.sINIIMAGEINFO.iniCaptureFFUCompress))else");
                    cmdArgs = new List<string>
                {
                    "/Capture-FFU",
                    "/ImageFile:" + SELECTED_IMAGE_STORAGE_DEVICE + "Images\\" + this.sINIIMAGEINFO.iniCaptureFFUFileName,
                    "/CaptureDrive:" + driveFullName,
                    "/Name:" + this.sINIIMAGEINFO.iniCaptureFFUName,
                    "/description:" + TARGET_DISK_SIZE_L,
                    "/Compress:" + this.sINIIMAGEINFO.iniCaptureFFUCompress
                };
                    ShowLogInfo(Color.Black, 20, "list build end.");
                    ShowLogInfo(Color.Black, 22,
                        "Capture args:[ImageFile:" + SELECTED_IMAGE_STORAGE_DEVICE + "Images\\" + this.sINIIMAGEINFO.iniCaptureFFUFileName + "]"
                        + string.Format("[CaptureDrive:{0}][Name:{1}]", driveFullName, this.sINIIMAGEINFO.iniCaptureFFUName)
                        + string.Format("[Description:{0}]", TARGET_DISK_SIZE_L)
                        + string.Format("[Compress:{0}]", this.sINIIMAGEINFO.iniCaptureFFUCompress));
                }
                ShowLogInfo(System.Drawing.Color.Black, 23, string.Format("WinOS installed at:[{0}]", driveFullName));
                if (DEBUG)
                {
                    ShowLogInfo(System.Drawing.Color.Black, 24, "FFU Capture args:");
                    foreach (var item in cmdArgs)
                    {
                        ShowLogInfo(System.Drawing.Color.Black, 25, item);
                    }
                }
                // DISM progress for FFU capture maps into 26–95%. Success jumps straight to 100%.
                if (!RunDismCommand(DISMCOMMAND, cmdArgs, 26, 95, LocRM.GetString("captureImage_capture_no")))
                {
                    return;
                }
                ShowLogInfo(passColor, 100, "============================");
                ShowLogInfo(passColor, 100, "      " + LocRM.GetString("captureImage_complete"));
                ShowLogInfo(passColor, 100, "============================");
                resultColor = passColor;
            }
            catch (Exception ex)
            {
                ShowLogInfo(errorColor, 0, "CaptureImageEx::\r\n" + ex.Message);
            }
            finally
            {
                ProcessGuiComponent(true);
                if (_stopWath.IsRunning)
                {
                    RunOnUi(() => this.lbTime.ForeColor = resultColor);
                    _stopWath.Stop();
                }
            }
        }

        /// <summary>
        /// System volume letter:A-Z
        /// </summary>
        /// <returns></returns>
        string CheckSystemPartitionVolume()
        {
            string systemDriveLetter = string.Empty;
            List<string> systemsList = Utils.MapOsDriveLetter();
            // Zero or more than one detected Windows partition both return an empty string after
            // logging, so callers must treat empty as "stop". Only exactly one match is accepted.
            switch (systemsList.Count)
            {
                case 0:
                    ShowLogInfo(errorColor, 0, LocRM.GetString("captureImage_system_no"));
                    break;
                case 1:
                    systemDriveLetter = systemsList[0];
                    break;
                default:
                    ShowLogInfo(errorColor, 0, string.Format("Found {0} partitons installed windows OS", systemsList.Count));
                    break;
            }
            return systemDriveLetter;
        }

        /// <summary>
        /// move file
        /// </summary>
        /// <param name="systemDriveLetter"></param>
        /// <param name="desFileFullPath"></param>
        void MoveWinreFile(string systemDriveLetter, string desFileFullPath)
        {
            // The .wim file is tried first and the .esd file is the fallback. Whichever is found
            // is moved to the caller's destination name, so an .esd file ends up named Winre.wim
            // when the caller passes that path.
            string srcFileFullPath = systemDriveLetter + @":\Windows\System32\Recovery\Winre.wim";
            try
            {
                if (!File.Exists(srcFileFullPath))
                {
                    srcFileFullPath = systemDriveLetter + @":\Windows\System32\Recovery\Winre.esd";
                    if (!File.Exists(srcFileFullPath))
                    {
                        ShowLogInfo(System.Drawing.Color.DarkRed, 0, LocRM.GetString("share_found_no") + " WinRE," + LocRM.GetString("share_skip"));
                        return;
                    }
                }
                // File.Move throws when the destination exists, so a previous copy is removed
                // first.
                if (File.Exists(desFileFullPath))
                {
                    File.Delete(desFileFullPath);
                }
                if (File.Exists(desFileFullPath))
                {
                    File.Delete(desFileFullPath);
                }
                // Read-only, system and hidden attributes are cleared on the source so the move is
                // permitted. Afterwards the moved file has system and hidden cleared so it stays
                // visible in the storage folder.
                ExtApp("cmd.exe", new List<string> { "/c", "Attrib -a -r -s -h", srcFileFullPath }, false);
                File.Move(srcFileFullPath, desFileFullPath);
                if (File.Exists(desFileFullPath))
                {
                    ShowLogInfo(System.Drawing.Color.Black, 0, desFileFullPath);
                    ExtApp("cmd.exe", new List<string> { "/c", "Attrib -s -h", desFileFullPath }, false);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged in a softer colour and not rethrown, so a locked WinRE file
                // does not stop the capture.
                ShowLogInfo(System.Drawing.Color.IndianRed, 0, "MoveWinreFile->" + ex.Message);
            }
        }
        /// <summary>
        /// move software protection file--.slfp>1.5G
        /// </summary>
        /// <param name="systemDriveLetter"></param>
        /// <param name="outDirPath"></param>
        /// <param name="fileSize"></param>
        void MoveSppFile(string systemDriveLetter, string outDirPath, long fileSize)
        {
            try
            {
                // Only top-level files of Recovery\Customizations are checked. A missing folder
                // throws DirectoryNotFoundException, which is caught and logged below.
                DirectoryInfo folder = new DirectoryInfo(systemDriveLetter + @":\Recovery\Customizations");
                foreach (FileInfo file in folder.GetFiles())
                {//Sample:slfp(spp工具的激活包)
                    // fileSize is in MiB and the division truncates. For example, with 1500 a file
                    // of 1600 MiB (1677721600 bytes) is moved, while a file of 1500.5 MiB divides
                    // to 1500, which is not greater, so it stays.
                    if (file.Length > 0 && (file.Length / 1048576) > fileSize)
                    {
                        string target = outDirPath + "\\" + file.Name;
                        ShowLogInfo(System.Drawing.Color.Black, 0, "Processing:" + file.Name);
                        // An existing file with the same name in the output folder is deleted so
                        // File.Move does not throw.
                        if (File.Exists(target))
                        {
                            File.Delete(target);
                        }
                        File.Move(file.FullName, target);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowLogInfo(System.Drawing.Color.IndianRed, 0, "MoveSppFile->" + ex.Message);
            }
        }
        bool CleanupTempFilesForCapture(string systemDriveLetter, string selectedImageStorageDevice, string iniFilePath)
        {
            bool isDeleteFailed = false;
            string wimFile = selectedImageStorageDevice + @"Images\Install.wim";
            try
            {
                // A previous Install.wim is removed first so DISM writes a fresh image. If the
                // file still exists after deletion, the capture is aborted with false.
                if (File.Exists(wimFile))
                {
                    File.Delete(wimFile);
                    if (File.Exists(wimFile))
                    {
                        ShowLogInfo(errorColor, 0, LocRM.GetString("share_delete_no") + selectedImageStorageDevice + @"Images\Install.wim");
                        return false;
                    }
                }
                List<string> delList = new List<string>();
                // Factory and Source at the drive root are always cleared, plus every contiguous
                // TempFileN entry from the CaptureImageBackupFiles section.
                delList.Add(systemDriveLetter + @":\Factory");
                delList.Add(systemDriveLetter + @":\Source");
                for (int i = 1; i <= int.MaxValue; i++)
                {
                    string readItem = RentaTo.FileNet.ReadIniData("CaptureImageBackupFiles", "TempFile" + i, "NoDefined", iniFilePath);
                    if (readItem == "NoDefined")
                        break;
                    if (readItem.Length >= 1)
                        delList.Add(systemDriveLetter + @":\" + readItem);
                }
                foreach (var item in delList)
                {
                    string excludeList = string.Empty;
                    if (Directory.Exists(item))
                    {
                        // The boolean tells Delete whether the item is a folder. Entries that
                        // exist as neither file nor folder are skipped without logging.
                        if (!RentaTo.FileNet.Delete(item, excludeList, true))
                        {
                            isDeleteFailed = true;
                        }
                    }
                    else if (File.Exists(item))
                    {
                        if (!RentaTo.FileNet.Delete(item, excludeList, false))
                        {
                            isDeleteFailed = true;
                        }
                    }
                    if (isDeleteFailed)
                    {
                        ShowLogInfo(System.Drawing.Color.DarkRed, 0, LocRM.GetString("share_delete_no") + item + "," + LocRM.GetString("share_skip"));
                    }
                    // The flag is reset per item, so one failed deletion is reported once and does
                    // not mark later items as failed.
                    isDeleteFailed = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from deleting Install.wim, is logged and the method
                // still returns true, so the capture continues.
                ShowLogInfo(System.Drawing.Color.IndianRed, 0, "CleanupTempFilesForCapture->" + ex.Message);
            }
            return true;
        }
        void UpdateUnattendFile(string storagePath, string systemDriveLetter)
        {
            // The unattend file always comes from SELECTED_IMAGE_STORAGE_DEVICE\images, whatever
            // storagePath is passed. It is copied into the system drive's Windows\panther folder
            // before capture.
            string wimUnattendFilePath = SELECTED_IMAGE_STORAGE_DEVICE + @"images\unattend.xml";
            if (!File.Exists(wimUnattendFilePath))
            {
                ShowLogInfo(System.Drawing.Color.DarkRed, 0, LocRM.GetString("share_found_no") + wimUnattendFilePath + "," + LocRM.GetString("share_skip"));
                return;
            }
            string excludeList = string.Empty;
            if (!RentaTo.FileNet.Copy(wimUnattendFilePath, systemDriveLetter + @":\Windows\panther\", excludeList, false, false))
            {
                ShowLogInfo(System.Drawing.Color.DarkRed, 0, LocRM.GetString("captureImage_updateUnattend_no"));
            }
        }
        void BackupPBRFiles(string systemDriveLetter, string iniFilePath)
        {
            List<string> copyDriverList = new List<string>();
            List<string> copyList = new List<string>();
            // Both backup folders lie on the system drive, under Recovery\OEM\Backup, so whatever
            // is copied here is captured with the system.
            string savePath = systemDriveLetter + @":\Recovery\OEM\Backup\";
            string saveDriverPath = systemDriveLetter + @":\Recovery\OEM\Backup\Drivers\";
            if (!File.Exists(iniFilePath))
                return;
            for (int i = 1; i <= int.MaxValue; i++)
            {
                // DriverN entries must be contiguous from Driver1. Only entries that exist as
                // files are copied into Backup\Drivers\, and folders listed here are ignored.
                string readItem = RentaTo.FileNet.ReadIniData("CaptureImageBackupFiles", "Driver" + i, "NoDefined", iniFilePath);
                if (readItem == "NoDefined")
                    break;
                if (readItem.Length >= 1)
                    copyDriverList.Add(systemDriveLetter + @":\" + readItem);
            }
            foreach (var item in copyDriverList)
            {
                if (File.Exists(item))
                {
                    ShowLogInfo(System.Drawing.Color.Black, 0, item);
                    RentaTo.FileNet.Copy(item, saveDriverPath, string.Empty, false, false);
                }
            }
            for (int i = 1; i <= int.MaxValue; i++)
            {
                // FileN entries follow the same contiguous numbering. They may name files or
                // folders relative to the system drive root.
                string readItem = RentaTo.FileNet.ReadIniData("CaptureImageBackupFiles", "File" + i, "NoDefined", iniFilePath);
                if (readItem == "NoDefined")
                    break;
                if (readItem.Length >= 1)
                    copyList.Add(systemDriveLetter + @":\" + readItem);
            }
            foreach (var item in copyList)
            {
                if (item.Length < 1)
                    continue;
                string itemSavePath = string.Empty;
                bool isDir = Directory.Exists(item) ? true : false;
                // Files go directly into Backup\. Non-empty folders go into a subfolder named
                // after their last path part, e.g. "Tools\Kit" is copied to
                // Recovery\OEM\Backup\Kit\. Missing or empty entries leave itemSavePath empty and
                // are skipped.
                if (File.Exists(item))
                {
                    itemSavePath = savePath;
                }
                if (isDir)
                {
                    if (!Directory.Exists(item) ||
                        RentaTo.FileNet.IsDirectoryEmpty(item))
                        continue;
                    itemSavePath = savePath + Path.GetFileName(item) + "\\";
                }
                if (itemSavePath.Length >= 1)
                {
                    ShowLogInfo(System.Drawing.Color.Black, 0, item);
                    RentaTo.FileNet.Copy(item, itemSavePath, string.Empty, isDir, false);
                }
            }
        }
        bool ModifyBCD()
        {
            // Output of "bcdedit /enum {current}" is searched case-insensitively. A RAM-disk
            // device or a factory\boot path marks the running entry for removal.
            string info = ExtAppStr("cmd.exe", new List<string> { "/c", "bcdedit.exe", "/enum", "{current}" });
            if (info.ToLower().Contains("ramdisk=") || info.ToLower().Contains("factory\\boot"))//clean up not standard bcd json->delete={current}->fc
            {
                // Only the delete can fail this method. When neither marker is present, it returns
                // true without changing anything.
                if (!ExtApp("cmd.exe", new List<string> { "/c", "bcdedit.exe", "/delete", "{current} /f" }, true))
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("captureImage_modifyBCD_no") + "->\r\n" + ExeOutputLog);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Captures the first detected Windows partition to ghostSystem.wim inside saveToPath,
        /// which is concatenated directly and so must end with a path separator. It takes the first
        /// match even when several partitions have Windows. It refuses to run when the file already
        /// exists rather than overwrite or append.
        /// </summary>
        bool OneKeyCaptureSystem(string saveToPath)
        {
            try
            {
                string driveLetter = string.Empty;
                List<string> systemsList = Utils.MapOsDriveLetter();
                if (systemsList.Count < 1)
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("captureImage_system_no"));
                    return false;
                }
                driveLetter = systemsList[0];
                string wimFile = saveToPath + "ghostSystem.wim";
                if (File.Exists(wimFile))
                {
                    ShowLogInfo(errorColor, 0, "Current dir exist:" + wimFile);
                    return false;
                }
                ShowLogInfo(System.Drawing.Color.Black, 5, string.Format(LocRM.GetString("captureImage_capture"), ImageType.WIM.ToString()));
                List<string> cmdArgs = new List<string>
                {
                    "/Capture-Image",
                    "/ImageFile:" + wimFile,
                    "/CaptureDir:" +driveLetter,//sample:/CaptureDir:V:\ /Name:"Windows" /Compress:Max /CheckIntegrity /Verify
                    "/Name:QUADAREL_GHOST_IMAGE",
                    "/ScratchDir:" +saveToPath
                   };
                // DISM progress spans 6–100%. The scratch folder is the save folder itself.
                if (!RunDismCommand(DISMCOMMAND, cmdArgs, 6, 100, LocRM.GetString("captureImage_capture_no")))
                {
                    return false;
                }
                ShowLogInfo(passColor, 100, "============================");
                ShowLogInfo(passColor, 100, string.Format("      {0}->{1}ghostSystem.wim", LocRM.GetString("captureImage_complete"), saveToPath));
                ShowLogInfo(passColor, 100, "============================");
                // After a successful capture the ghost panel is disabled, so the restore or
                // capture choice cannot be started again in this session.
                RunOnUi(() => this.tlpGhost.Enabled = false);
                return true;
            }
            catch (Exception ex)
            {
                ShowLogInfo(errorColor, 0, "OneKeyGhostSystem::\r\n" + ex.Message);
            }
            return false;
        }

        bool OneKeyRestoreSystem(string restoreImage)
        {
            try
            {
                string sysVolLetter = string.Empty;
                List<string> systemsList = Utils.MapOsDriveLetter();
                if (systemsList.Count < 1)
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("captureImage_system_no"));
                    return false;
                }
                sysVolLetter = systemsList[0];
                // The drive entry is trimmed to two characters, e.g. "C:\" becomes "C:", the form
                // format and DISM's ApplyDir accept here.
                if (sysVolLetter.Length > 2)
                    sysVolLetter = sysVolLetter.Substring(0, 2);
                ShowLogInfo(System.Drawing.Color.Black, 2, "Formating system partition:" + sysVolLetter);
                // The quick NTFS format runs before anything is applied, with /y suppressing the
                // prompt. If the apply later fails, the partition is left empty.
                if (!ExtApp("cmd.exe", new List<string> { "/c", "format", sysVolLetter, "/FS:NTFS", "/v:Windows", "/Q", "/y" }, true))
                {
                    ShowLogInfo(errorColor, 0, "Failed to format:" + sysVolLetter + "\r\n" + ExeOutputLog);
                    return false;
                }
                ShowLogInfo(System.Drawing.Color.Black, 5, LocRM.GetString("applyImage_apply"));
                // Index 1 of the ghost image is applied. The scratch folder is the root of the
                // drive holding the image, e.g. D:\ for D:\ghostSystem.wim.
                List<string> cmdArgs = new List<string>
                {
                    "/Apply-Image",
                    "/ImageFile:" + restoreImage,
                    "/ApplyDir:" +sysVolLetter,
                    "/Index:1",
                    "/ScratchDir:" +Path.GetPathRoot( restoreImage)
                   };
                if (!RunDismCommand(DISMCOMMAND, cmdArgs, 6, 100, LocRM.GetString("applyImage_apply_no")))
                {
                    return false;
                }
                ShowLogInfo(System.Drawing.Color.Black, 0, LocRM.GetString("applyImage_setBootEnv"));
                // Boot files are created with the Bcdboot from the freshly applied Windows folder,
                // so boot setup depends on the apply having succeeded.
                if (!ExtApp("cmd.exe", new List<string> { "/c", sysVolLetter + @"\Windows\System32\Bcdboot.exe", sysVolLetter + @"\WINDOWS" }, true))
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_setBootEnv_no") + "->\r\n" + ExeOutputLog);
                    return false;
                }
                ShowLogInfo(passColor, 100, "============================");
                ShowLogInfo(passColor, 100, string.Format("      {0}->From {1}", LocRM.GetString("applyImage_sourceComplete"), restoreImage));
                ShowLogInfo(passColor, 100, "============================");
                RunOnUi(() => this.tlpGhost.Enabled = false);
                return true;
            }
            catch (Exception ex)
            {
                ShowLogInfo(errorColor, 0, "OneKeyRestoreSystem::\r\n" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Runs on the UI thread, so labels are set directly here, while the worker thread below
        /// goes through RunOnUi. Every early return re-enables the GUI, which was disabled at the
        /// start.
        /// </summary>
        private void BtnReCall_Click(object sender, EventArgs e)
        {
            ProcessGuiComponent(false);
            bool IsRestoreSystem = false;
            string ghostImagePath = string.Empty;
            string confirmMessage = LocRM.GetString("msg_confirmRecall");
            // Restore is chosen only when the ghost panel is still enabled and its restore option
            // is checked. Otherwise the handler re-applies the image from the selected storage
            // device.
            if (tlpGhost.Enabled && rbtnRestore.Checked)
            {
                IsRestoreSystem = true;
                lbRunTitle.Text = Status.Restore.ToString();
                ShowLogInfo(System.Drawing.Color.Black, 0, "Restore windows from ghost image ...");
                // The located image must exist as a file. If it does not, the handler logs,
                // re-enables the GUI and stops before asking for confirmation.
                ghostImagePath = Utils.GetCapturedGhostImagePath(DISMCOMMAND);
                if (!File.Exists(ghostImagePath))
                {
                    ShowLogInfo(errorColor, 0, "Not found captured ghost image from all drives");
                    ProcessGuiComponent(true);
                    return;
                }
                confirmMessage = string.Format("Restore WinOs from:[{0}]", Path.GetFileName(ghostImagePath));
            }
            // Answering No cancels before the stopwatch starts or any disk is touched.
            if (MessageBox.Show(this, confirmMessage, LocRM.GetString("msg_title"), MessageBoxButtons.YesNo) == DialogResult.No)
            {
                ProcessGuiComponent(true);
                return;
            }
            this.lbTime.ForeColor = defaultColor;
            // Restart zeroes and starts the timer. The worker only recolours and stops it if it is
            // still running when the work ends.
            _stopWath.Restart();
            // A foreground thread (IsBackground = false) keeps the process alive until the restore
            // or re-apply finishes, even if the form closes.
            new Thread(() =>
            {
                RunOnUi(() => rbLog.Text = "");
                if (IsRestoreSystem)
                {
                    // The restore path handles the timer colour and GUI re-enable itself, then
                    // returns, so the re-apply code below runs only when restore was not chosen.
                    Color resultColor = OneKeyRestoreSystem(ghostImagePath) ? passColor : errorColor;
                    if (_stopWath.IsRunning)
                    {
                        RunOnUi(() => this.lbTime.ForeColor = resultColor);
                        _stopWath.Stop();
                    }
                    ProcessGuiComponent(true);
                    return;
                }
                ShowLogInfo(System.Drawing.Color.Black, 0, "ReApply image...");
                // The image is re-applied only when the storage device initialises. Either way the
                // GUI is re-enabled afterwards.
                if (InitImageStorageDevice(true, false))
                {
                    ApplyImageFromSelectedStorageDevice(false);
                }
                ProcessGuiComponent(true);
            })
            { IsBackground = false }.Start();
        }
    }
}

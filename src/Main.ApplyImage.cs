/*
 * Partitions a target disk and deploys a Windows image onto it, then prepares recovery and
 * customisation files on the result. In the WIM/SWM path, a generated diskpart script lays out the
 * disk, DISM applies index 1, and bcdboot writes boot files. In the FFU/SFU path, DISM writes the
 * image straight to a physical drive. Later steps handle provisioning and siloed packages,
 * register WinRE with reagentc, and build a separate recovery BCD store with bcdedit. They also
 * copy and rewrite unattend files, change the edition and install a test tool. The methods share
 * fields such as TARGET_IMAGE_FILE, TARGET_RE_FILE and TARGET_DISK_SIZE_L, which some of them
 * overwrite. Utils.ExeOutputLog holds the output of the last external command, so each method
 * reads it right after its own call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using RentaTo;

namespace Startnet
{
    public partial class Main : Form
    {
        #region Apply image functionality

        /// <summary>
        /// Writes a diskpart script to a fixed file on X: and runs it with "diskpart /s". The
        /// script uses either the source-image layout or a release layout built from the form's
        /// controls. On success it logs only the volume-listing lines of the output. Returns true
        /// only when the script was written and diskpart reported success. Any exception is logged
        /// and gives false.
        /// </summary>
        private bool CreateApplyImageDiskPartition(string targetDisk, bool IsSourceImage, bool createEfiForDualOs)
        {
            try
            {
                bool isScriptWritten = false;

                // The same path is put into the error log when the script cannot be written.
                string listFile = @"x:\CreateApplyImage.txt";

                if (IsSourceImage)
                {
                    isScriptWritten = Utils.CreateSourceImagePartitions(listFile, targetDisk, false);
                }
                else
                {
                    // The release layout is taken entirely from UI controls and form fields at the
                    // moment of the call.
                    var partitionInfo = new Utils.DPDefinedInfo();
                    partitionInfo.SingleOS = rbtnSingleOS.Checked;
                    // MsrSize is 128 for a WIMBoot image and 16 otherwise.
                    partitionInfo.MsrSize = IS_WIMBOOT_IMAGE ? 128 : 16;
                    // A name equal to "Local Disk" in any letter case becomes empty; otherwise the
                    // trimmed text is used. The comparison uses the untrimmed text, so "Local Disk
                    // " with a trailing space is kept as a real name.
                    partitionInfo.CName = tbCName.Text.ToLower() == "Local Disk".ToLower() ? string.Empty : tbCName.Text.Trim();
                    // The entered number is multiplied by 1024, so "60" becomes 61440, and an
                    // empty box gives 0. Non-numeric text makes int.Parse throw, which the catch
                    // below turns into false.
                    partitionInfo.CSize = !string.IsNullOrEmpty(tbCSize.Text) ? int.Parse(tbCSize.Text.Trim()) * 1024 : 0;
                    // The disk is cleaned only when the rebuild-OS box is unchecked.
                    partitionInfo.CleanDisk = !cbReBuiltOs.Checked;
                    partitionInfo.CreateMultiPar = CreateMultiPartition;
                    partitionInfo.DSize = MultiPartitionSize;
                    partitionInfo.DName = tbDName.Text.ToLower() == "Local Disk".ToLower() ? string.Empty : tbDName.Text.Trim();
                    partitionInfo.RSize = PBR_PARTITON_SIZE;
                    // An empty box gives the label "Recovery". Text made only of spaces passes
                    // IsNullOrEmpty and trims to an empty label.
                    partitionInfo.RecName = string.IsNullOrEmpty(tbRecName.Text) ? "Recovery" : tbRecName.Text.Trim();
                    isScriptWritten = Utils.CreateReleaseImagePartitions(listFile, targetDisk, partitionInfo, createEfiForDualOs);
                }

                if (!isScriptWritten)
                {
                    ShowLogInfo(this.errorColor, 0, LocRM.GetString("share_found_no") + listFile);
                    return false;
                }

                // ExtApp's return value alone decides success. Its captured output is read from
                // Utils.ExeOutputLog below.
                if (Utils.ExtApp("diskpart.exe", new List<string> { "/s", listFile }))
                {
                    string volumeLines = string.Empty;

                    // Splitting on both '\r' and '\n' yields empty strings between CR and LF, but
                    // these never match the filter.
                    foreach (var item in Utils.ExeOutputLog.Split('\r', '\n'))
                    {
                        // Because && binds tighter than ||, a line is kept when it contains
                        // "volume" (in any case) together with "#" or "partition". A line
                        // containing "--" is kept on its own, which keeps the table's separator
                        // row. For example, "  Volume 2     W   Windows  NTFS   Partition" is
                        // kept.
                        if (item.ToLower().Contains("volume") && (item.ToLower().Contains("#") || item.ToLower().Contains("partition")) || item.Contains("--"))
                        {
                            volumeLines += item + "\r\n";
                        }
                    }
                    ShowLogInfo(Color.Black, 0, LocRM.GetString("applyImage_createPartitions_listVol") + "->\r\n" + volumeLines);
                    return true;
                }
                else
                {
                    // On failure the whole raw diskpart output is logged and control falls through
                    // to return false.
                    ShowLogInfo(this.errorColor,0, LocRM.GetString("share_runDiskpart_no")+ "->\r\n" + Utils.ExeOutputLog);
                }
            }
            catch (Exception ex)
            {
                ShowLogInfo(this.errorColor, 0, "CreateApplyImagePartition->" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Applies image index 1 of TARGET_IMAGE_FILE to the given drive letter with DISM, using a
        /// scratch folder on that volume, then runs bcdboot. For release images it first makes sure
        /// PBR_FILE_PATH exists. For a WIMBoot release image it also copies the image into
        /// WIMBOOT_FILE_PBR_PATH and applies from that copy. Returns true only when both DISM and
        /// bcdboot succeed.
        /// </summary>
        private bool RunApplyImageCommand(string systemDriveLetter, string applyReleaseImageArgs, bool IsSourceImage, 
            bool IsWimbootImage, Utils.ImageType imageType, string espDriveLetter, bool createEfiForDualOs)
        {
            // For example, "C" gives "C:\recycler". The folder is created before DISM runs so that
            // /ScratchDir names an existing directory.
            var imageScrath = systemDriveLetter + ":\\recycler";
            List<string> applyImageArgs = new List<string>();
            try
            {
                ShowLogInfo(Color.Black, 0, imageScrath);
                if (!Directory.Exists(imageScrath))
                {
                    Directory.CreateDirectory(imageScrath);
                }
                if (!IsSourceImage)
                {
                    ShowLogInfo(Color.Black, 0, PBR_FILE_PATH);
                    if (!Directory.Exists(PBR_FILE_PATH))
                    {
                        Directory.CreateDirectory(PBR_FILE_PATH);
                    }
                    
                    if (IsWimbootImage)
                    {
                        ShowLogInfo(Color.Black, 20, LocRM.GetString("applyImage_backupImage"));
                        if (!Directory.Exists(WIMBOOT_FILE_PBR_PATH))
                        {
                            Directory.CreateDirectory(WIMBOOT_FILE_PBR_PATH);
                        }
                        // File.Copy without overwrite throws an IOException when Install.wim
                        // already exists in the target folder. The catch below then turns that
                        // into false.
                        File.Copy(TARGET_IMAGE_FILE, WIMBOOT_FILE_PBR_PATH + "\\Install.wim");
                        if (!File.Exists(WIMBOOT_FILE_PBR_PATH + "\\Install.wim"))
                        {
                            ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_backupImage_no"));
                            return false;
                        }
                        // From here on TARGET_IMAGE_FILE names the copy, both for the apply below
                        // and for any later reader of the field.
                        TARGET_IMAGE_FILE = WIMBOOT_FILE_PBR_PATH + "\\Install.wim";
                    }
                }
                ShowLogInfo(Color.Black, 22, LocRM.GetString("applyImage_apply"));

                applyImageArgs.Add("/Apply-Image");
                // For an SWM image the /SWMFile argument is added with SWMFILE_SUB_FILE.
                applyImageArgs.Add("/ImageFile:"+ TARGET_IMAGE_FILE);
                if(imageType == Utils.ImageType.SWM)
                {
                    applyImageArgs.Add("/SWMFile:"+ SWMFILE_SUB_FILE);
                }
                // The index is fixed at 1. /ApplyDir and /Index travel together as one list
                // element joined by a space.
                applyImageArgs.Add("/ApplyDir:"+ systemDriveLetter + @":\ /Index:1");
                // Extra DISM arguments are added only for release images and only when the string
                // is non-empty.
                if (applyReleaseImageArgs.Length > 0 && !IsSourceImage)
                {
                    applyImageArgs.Add(applyReleaseImageArgs);
                }
                applyImageArgs.Add("/ScratchDir:" + imageScrath);

                // If DISM fails the method returns before bcdboot, so no boot files are written.
                if (!RunDismCommand(Main.DISMCOMMAND, applyImageArgs, 22, 90, LocRM.GetString("applyImage_apply_no")))
                {
                    return false;
                }

                ShowLogInfo(Color.Black, 0, LocRM.GetString("applyImage_setBootEnv"));

                // Bcdboot is started through "cmd /c" from W:\Windows\System32, while the Windows
                // folder argument comes from systemDriveLetter. The /l option passes
                // IMAGE_DEFAULT_LANGUAGE as the locale.
                List<string> bootCmd = new List<string>(){ "/c", "W:\\Windows\\System32\\Bcdboot.exe", systemDriveLetter + @":\WINDOWS", "/l", IMAGE_DEFAULT_LANGUAGE};
                // The bitwise | evaluates all three flags but gives the same result as ||. With
                // "/s X: /f all", bcdboot writes boot files for both UEFI and BIOS to the
                // partition at espDriveLetter. Without /s, bcdboot chooses the system partition
                // itself.
                if (rbtnSingleOS.Checked | IsSourceImage | createEfiForDualOs)
                {
                    bootCmd.Add(string.Format("/s {0}: /f all", espDriveLetter));
                }
                if (Utils.ExtApp("cmd.exe", bootCmd))
                {
                    return true;
                }
                else
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_setBootEnv_no") + "->\r\n" + Utils.ExeOutputLog);
                }
            }
            catch (Exception ex)
            {
                ShowLogInfo(errorColor, 0, "RunApplyImage->" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Writes a whole-disk image (FFU, or SFU with its companion file) to
        /// \\.\PhysicalDrive&lt;diskIndex&gt; with DISM. Before that it stores the target disk's
        /// size in TARGET_DISK_SIZE_L. For FFU it refuses the apply only when the image's recorded
        /// disk size is known and larger than the target.
        /// </summary>
        private bool RunApplyImageCommandEx(string diskIndex, Utils.ImageType imageType)
        {
            // This runs before the try block, so an exception from the disk query or from indexing
            // the first entry is not caught here.
            TARGET_DISK_SIZE_L = Utils.GetBuiltInDiskInfo(diskIndex)[0].DiskSize_L;
            List<string> applyCmds = new List<string>();
            try
            {
                ShowLogInfo(Color.Black, 5, LocRM.GetString("applyImage_apply"));

                switch (imageType)
                {
                    case Utils.ImageType.FFU:
                        {
                            if(DEBUG)
                            {
                                ShowLogInfo(Color.DarkBlue, 6, "Check disk Size_L.");
                            }
                            // When the image-info check succeeds, TARGET_IMAGE_DISK_SIZE_L is
                            // compared with the target disk's size.
                            if (Utils.CheckFFUDiskSize_L(Utils.GetImageFileInfo(DISMCOMMAND, TARGET_IMAGE_FILE)))
                            {
                                if(DEBUG)
                                {
                                    ShowLogInfo(Color.DarkBlue, 6,
                                        string.Format("FFU image disk size_L:{0};Target disk size_L:{1}", 
                                        TARGET_IMAGE_DISK_SIZE_L.ToString(), TARGET_DISK_SIZE_L.ToString()));
                                }

                                // A positive result means the image's disk is larger than the
                                // target, and the apply is refused. For example, image 512 against
                                // target 256 gives res > 0 and returns false. Equal or smaller
                                // sizes only log a message and go on.
                                int res = TARGET_IMAGE_DISK_SIZE_L.CompareTo(TARGET_DISK_SIZE_L);
                                if (res > 0)
                                {
                                    ShowLogInfo(errorColor, 0, "FFU Cann't installed on a small disk.\r\n");
                                    return false;
                                }
                                else if(res == 0)
                                {
                                    ShowLogInfo(Color.DarkBlue, 6, "FFU image disk size_L matches the target disk size_L.\r\n");
                                }
                                else
                                {
                                    ShowLogInfo(Color.DarkBlue, 6, "FFU image disk size_L is smaller than the target disk size_L.\r\n");
                                }
                                applyCmds.Add("/Apply-Ffu");
                                applyCmds.Add("/ImageFile:" + TARGET_IMAGE_FILE);
                                applyCmds.Add(@"/ApplyDrive:\\.\PhysicalDrive" + diskIndex);
                            }
                            else
                            {
                                // With no usable size the apply still goes ahead; only
                                // TARGET_IMAGE_DESCRIPTION is logged.
                                ShowLogInfo(Color.DarkRed, 10,
                                    string.Format("FFU image disk size_L is Unknown.\r\n"+ "Description:{0}\r\n",TARGET_IMAGE_DESCRIPTION));

                                // These are the same three arguments as in the known-size branch.
                                applyCmds.Add("/Apply-Ffu");
                                applyCmds.Add("/ImageFile:" + TARGET_IMAGE_FILE);
                                applyCmds.Add(@"/ApplyDrive:\\.\PhysicalDrive" + diskIndex);
                            }
                            break;

                        }
                    // SFU gets no size check. It adds SFUFILE_SUB_FILE through /SFUFile and
                    // targets the same physical drive path.
                    case Utils.ImageType.SFU:
                        {
                            ShowLogInfo(Color.DarkRed, 11, "SFU image disk size_L is Unknown.\r\n");

                            applyCmds.Add("/Apply-image");
                            applyCmds.Add("/ImageFile:"+ TARGET_IMAGE_FILE);
                            applyCmds.Add("/SFUFile:"+ SFUFILE_SUB_FILE);
                            applyCmds.Add(@"/ApplyDrive:\\.\PhysicalDrive"+ diskIndex);
                            break;
                        }
                    // Any other image type adds no arguments, yet the DISM call below still runs
                    // with the empty list.
                    default:
                        { break; }
                }

                // Only a successful DISM run returns true; a failure falls through to false.
                if (RunDismCommand(Main.DISMCOMMAND, applyCmds, 12, 90, LocRM.GetString("applyImage_apply_no")))
                {
                    if(DEBUG)
                    {
                        ShowLogInfo(Color.DarkRed, 90, "Deployment image completed.\r\n");
                    } 
                    return true;

                }
            }
            catch (Exception ex)
            {
                ShowLogInfo(errorColor, 0, "RunApplyFFUImage->" + ex.Message);
            }
            return false;
        }

        private bool SetImageSingleInstance(string targetImagePath, string imageArgs, bool IsSingleInstance)
        {
            try
            {
                bool applySiloedPackages = false;
                // Both checks are case-insensitive substring matches on the whole argument string.
                if (imageArgs.ToLower().Contains("/wimboot"))
                {
                    return true;
                }
                if (imageArgs.ToLower().Contains("/ea"))
                {
                    applySiloedPackages = true;
                }

                //process usmt.ppkg and usmt.spp siloed packages.
                List<string> lspPkg = new List<string>();
                if(applySiloedPackages)
                {
                    // The null check further down covers a null list from MapFiles.
                    lspPkg = FileNet.MapFiles(targetImagePath, ".SPP", false, null);
                }
                else
                {
                    // This single fixed path is checked for existence in the loop, so a missing
                    // usmt.ppkg is skipped without a message.
                    lspPkg.Add(targetImagePath + "\\images\\usmt.ppkg");
                }
                if (lspPkg != null && lspPkg.Count > 0)
                {
                    ShowLogInfo(Color.Black, 0, LocRM.GetString("applyImage_backupPPKG"));
                    foreach (var siloedPkg in lspPkg)
                    {
                        if (File.Exists(siloedPkg))
                        {
                            ShowLogInfo(System.Drawing.Color.Black, 0, "Backup:" + siloedPkg);
                            // A failed backup is logged, but the loop goes on and the return value
                            // is unchanged.
                            if (!FileNet.Copy(siloedPkg, @"W:\Recovery\Customizations\", string.Empty, false, false))
                            {
                                ShowLogInfo(errorColor, 0, LocRM.GetString("share_backup_no")+ siloedPkg);
                            }
                        }
                    }
                }

                if (applySiloedPackages)
                {
                    // Packages are applied only when more than one entry comes back; a single file
                    // leads to no DISM call.
                    List<string> lspBackedUpPkg = FileNet.MapFiles(@"W:\Recovery\Customizations\", ".SPP", false, "USMT.SPP");
                    if (lspBackedUpPkg != null && lspBackedUpPkg.Count > 1) 
                    {
                        ShowLogInfo(System.Drawing.Color.Black, 0, LocRM.GetString("applyImage_siloedPackage"));
                        foreach (var backedSPP in lspBackedUpPkg)
                        {
                            // Files whose lower-cased path contains "base.spp" are skipped. A
                            // failed apply is logged and the loop continues.
                            if (File.Exists(backedSPP) && !backedSPP.ToLower().Contains("base.spp"))
                            {
                                ShowLogInfo(System.Drawing.Color.Black, 0, "Applying:" + backedSPP);
                                if (!Utils.ExtApp(DISMCOMMAND, new List<string> { "/Apply-SiloedPackage", @"/ImagePath:W:\", "/PackagePath:" + backedSPP }))
                                {
                                    ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_siloedPackage_no")+ "->\r\n" + Utils.ExeOutputLog);
                                }
                            }
                        }
                    }
                }

                if (IsSingleInstance)
                {
                    //process USMT.PPKG / USMT.SPP Single instance
                    string spp = File.Exists(@"W:\Recovery\Customizations\USMT.PPKG") ? @"W:\Recovery\Customizations\USMT.PPKG" : @"W:\Recovery\Customizations\USMT.SPP";
                    // Lookup order is USMT.PPKG, then USMT.SPP, then BASE.PPKG, then BASE.SPP, and
                    // the first existing file is used. When none exist, the BASE.SPP path is
                    // logged and the method returns false.
                    if (!File.Exists(spp))
                    {
                        spp = File.Exists(@"W:\Recovery\Customizations\BASE.PPKG") ? @"W:\Recovery\Customizations\BASE.PPKG" : @"W:\Recovery\Customizations\BASE.SPP";
                        if (!File.Exists(spp))
                        {
                            ShowLogInfo(errorColor, 0, LocRM.GetString("share_found_no") + spp);
                            return false;
                        }
                    }
                    ShowLogInfo(System.Drawing.Color.Black, 0, LocRM.GetString("applyImage_singleInstance"));
                    // The target image is fixed at W:\, whatever targetImagePath holds.
                    List<string> singleInstanceArgs = new List<string> { "/Apply-CustomDataImage", @"/ImagePath:W:\", "/CustomDataImage:" + spp, "/SingleInstance" };
                    if (!Utils.ExtApp(DISMCOMMAND, singleInstanceArgs))
                    {
                        ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_singleInstance_no") + "->\r\n" + Utils.ExeOutputLog);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception gives false. The method still returns true when no package work was
                // done at all.
                ShowLogInfo(errorColor, 0, "SetImageSingleInstance->" + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Chooses a WinRE image, copies it to PBR_FILE_PATH\Winre.wim, and registers that folder
        /// with reagentc for systemDriveLetter:\windows, logging to REAGENTLOG. Returns true only
        /// when the copy exists and reagentc succeeds.
        /// </summary>
        private bool SetWinREEnvironment(string systemDriveLetter)
        {
            try
            {
                string excludelist = string.Empty;

                //Check winre.wim file exists
                string recoveryWim = systemDriveLetter + @":\Windows\System32\Recovery\Winre.wim";
                // Winre.esd is tried only when neither the applied image's Winre.wim nor
                // TARGET_RE_FILE exists. If it is missing too, the method fails.
                if (!File.Exists(recoveryWim) && !File.Exists(TARGET_RE_FILE))
                {
                    recoveryWim = systemDriveLetter + @":\Windows\System32\Recovery\Winre.esd";
                    if(!File.Exists(recoveryWim))
                    {
                        ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_backupRE_noFile"));
                        return false;
                    }
                }
                // When an external RE file exists, it wins and the copy inside the applied image
                // is deleted. Attributes are cleared first so that read-only, hidden or system
                // flags do not block the delete.
                if (File.Exists(recoveryWim) && File.Exists(TARGET_RE_FILE))
                {
                    Utils.ExtApp("cmd.exe", new List<string> { "/c", "Attrib -a -r -s -h", recoveryWim }, false);
                    FileNet.Delete(recoveryWim, excludelist, false);
                }
                // When only the applied image's file exists, it becomes TARGET_RE_FILE, so the
                // field is overwritten for later callers. A Winre.esd found this way is still
                // copied under the name Winre.wim.
                if (File.Exists(recoveryWim) && !File.Exists(TARGET_RE_FILE))
                {
                    TARGET_RE_FILE = recoveryWim;
                }

                // The copy's return value is ignored; the existence check below decides success.
                FileNet.Copy(TARGET_RE_FILE, PBR_FILE_PATH + @"\Winre.wim", excludelist, false, true);

                if (!File.Exists(@PBR_FILE_PATH + @"\Winre.wim"))
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_backupRE_no"));
                    return false;
                }


                // Reagentc is run from the W:\ image through cmd. "/target X:\windows" is passed
                // as one list element.
                if (Utils.ExtApp("cmd.exe", new List<string> { "/c", @"W:\Windows\System32\Reagentc.exe",
                        "/SetREImage", "/Path", PBR_FILE_PATH, @"/target " + systemDriveLetter + @":\windows", "/logPath", REAGENTLOG}))
                {
                    return true;
                }
                else
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_setRecEnv_no") + "->\r\n" + Utils.ExeOutputLog);
                }
            }
            catch (Exception ex)
            {
                ShowLogInfo(errorColor, 0, "SetWinREEnvironment->" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Builds a standalone UEFI boot folder at tbRecPath that boots the recovery environment.
        /// It mounts the EFI system partition at S: if needed and copies S:\EFI\Microsoft into a
        /// freshly emptied folder. It then deletes the copied BCD and its logs and creates a new
        /// BCD store with bcdedit. The store holds a boot manager, a ramdisk options entry and a
        /// WinRE osloader entry that boots R:\Recovery\windowsre\winre.wim. Success is judged only
        /// by whether the new BCD file exists at the end.
        /// </summary>
        private bool SetOnekeyRecovery(string targetDisk)
        {
            // For example, a path "T:\Rec" gives "T:\Rec\" here, "T:\Rec\Boot\BCD" as the store,
            // and "T" as the boot manager's partition letter.
            string myBootPath = tbRecPath.Text + "\\";
            string rootBcd = myBootPath + @"Boot\BCD";
            List<string> lsDelBcdFile = new List<string>()
            {
                rootBcd,
                myBootPath + @"Boot\BCD.LOG",
                myBootPath + @"Boot\BCD.LOG1",
                myBootPath + @"Boot\BCD.LOG2",
                myBootPath + @"Boot\BCD.LOG3"
            };

            try
            {
                ShowLogInfo(Color.Black, 0, myBootPath);

                // "mountvol S: /s" mounts the EFI system partition at S:. It runs only when
                // S:\EFI\Microsoft is not already visible.
                if (!Directory.Exists(@"S:\EFI\Microsoft"))
                {
                    Utils.ExtApp("cmd.exe", new List<string> { "/c", "mountvol", "S:", "/s" }, true);
                }

                // Any existing folder is removed recursively and then recreated, so the copy
                // starts from an empty directory.
                if (Directory.Exists(myBootPath))
                {
                    Directory.Delete(myBootPath, true);
                }
                if (!Directory.Exists(myBootPath))
                {
                    Directory.CreateDirectory(myBootPath);
                }

                if (!FileNet.Copy(@"S:\EFI\Microsoft", myBootPath, string.Empty, true, false))
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("share_create_no") + myBootPath);
                    return false;
                }


                //delete original bcd files
                string excludeList = string.Empty;

                // Each file is first deleted through FileNet.Delete; if it still exists,
                // File.Delete is tried as a second attempt.
                foreach (var item in lsDelBcdFile)
                {
                    if (File.Exists(item))
                    {
                        FileNet.Delete(item, excludeList, false);
                        if (File.Exists(item))
                        {
                            File.Delete(item);
                        }
                    }
                }

                // The new store is created at this path, so a BCD file that survived the deletes
                // stops the method here.
                if (File.Exists(rootBcd))
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_deleteBCD_no"));
                    return false;
                }

                // This is the first character of the path, which is taken as the drive letter.
                string myEspLetter = myBootPath.Substring(0, 1);

                List<List<string>> list = new List<List<string>>();

                var bcdCmds = new List<string>();
                // Each command uses '_' to separate arguments and is split on it below. This keeps
                // parts containing spaces, such as the "Windows Boot Manager" description or
                // "ramdisksdidevice partition=R:", as single arguments. It also means rootBcd must
                // not contain an underscore.
                bcdCmds.Add("/createstore_\"" + rootBcd + "\"");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/create_{bootmgr}_/d_\"Windows Boot Manager\"");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{bootmgr}_device_partition=" + myEspLetter + ":");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{bootmgr}_locale_en-US");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{bootmgr}_integrityservices_Enable");
                // The fixed {11111111-...} identifier is a device options entry that holds the
                // ramdisk SDI settings. The later ramdisk= values refer to it.
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/create_{11111111-1111-1111-1111-111111111111}_/d_\"Windows OneKey Recovery\"_/device");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{11111111-1111-1111-1111-111111111111}_ramdisksdidevice partition=R:");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{11111111-1111-1111-1111-111111111111}_ramdisksdipath_\\Recovery\\windowsre\\boot.sdi");
                // The {22222222-...} osloader entry is made the boot manager's default and only
                // menu item. The following "{default}" settings therefore apply to it.
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/create_{22222222-2222-2222-2222-222222222222}_/d_\"Windows Recovery Environment\"_/application_osloader");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{bootmgr}_default_{22222222-2222-2222-2222-222222222222}");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{bootmgr}_displayorder_{22222222-2222-2222-2222-222222222222}");
                // The drive R: and the WinRE path are fixed here and do not follow tbRecPath.
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{default}_device_ramdisk=[R:]\\Recovery\\windowsre\\winre.wim,{11111111-1111-1111-1111-111111111111}");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{default}_path_\\Windows\\System32\\winload.efi");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{default}_locale_en-US");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{default}_displaymessage_\"Recovery\"");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{default}_osdevice_ramdisk=[R:]\\Recovery\\windowsre\\Winre.wim,{11111111-1111-1111-1111-111111111111}");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{default}_systemroot_\\Windows");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{default}_nx_OptIn");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{default}_bootmenupolicy_Standard");
                bcdCmds.Add("/store_\"" + rootBcd + "\"_/set_{default}_winpe_Yes");

                // Each command string becomes one argument list for a separate bcdedit run.
                foreach (var item in bcdCmds)
                {
                    list.Add(item.Split('_').ToList());
                }

                for (int i = 0; i < list.Count; i++)
                {
                    // In debug mode every command is echoed to rbLog with its arguments joined by
                    // spaces.
                    if (Main.DEBUG)
                    {
                        string pm = string.Empty;
                        foreach (var p in list[i])
                        {
                            pm += p + " ";
                        }
                        rbLog.AppendText("\r\n==>BCD:" + pm);
                    }
                    // A failed bcdedit run is logged but does not stop the remaining commands.
                    if (!Utils.ExtApp("bcdedit.exe", list[i]))
                    {
                        ShowLogInfo(errorColor, 0, "BCD" + LocRM.GetString("share_create_no") + "->\r\n" + Utils.ExeOutputLog);
                    }
                }

                if (File.Exists(rootBcd))
                {
                    return true;
                 }
                else
                {
                    ShowLogInfo(errorColor, 0, LocRM.GetString("applyImage_onekeyRecBCD_no"));
                }
            }
            catch (Exception ex)
            {
                ShowLogInfo(errorColor, 0, "SetOnekeyRecovery->" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Runs the file work that follows a release apply onto W:. It backs up
        /// storageRootPath\Images\Recovery to W:\Recovery\OEM\Backup and copies Unattend.xml files
        /// into W:\Windows\Panther. Optionally it builds an OOBE-only Unattend.xml in the backup
        /// folder. It then calls SetImageEdition, installs the first test tool found, and runs the
        /// ini-driven copy step. Nothing is returned; errors are only logged. storageRootPath is
        /// joined without a separator, so "D:\" gives "D:\Images\Recovery".
        /// </summary>
        private void UpdateReleaseImageFiles(string iniFilePath, string iniSection, string iniKey, bool IsUpdateUnattend, string systemDriveLetter, string storageRootPath, string imageFilePath)
        {
            string recoveryPath = storageRootPath + "Images\\Recovery";

            // Both sources go to the same Panther folder. isUnattendCopied ends up reflecting only
            // the last existing file that was copied.
            List<string> unattendSrc = new List<string>() {
                imageFilePath + @"\Unattend.xml",
                imageFilePath + @"\Audit\Unattend.xml" };

            List<string> lsStorePath = new List<string>() {
                storageRootPath,
                storageRootPath + "Images\\",
                storageRootPath + "Scripts\\"
                };

            List<string> testtools = new List<string>() { 
                "TESTTOOL.ZIP",
                "TEST_TOOL.ZIP",
                "TESTTOOL",
                "TEST_TOOL"
            };
            string excludeList = string.Empty;

            try
            {
                if (Directory.Exists(recoveryPath) && !FileNet.IsDirectoryEmpty(recoveryPath))
                {
                    FileNet.Copy(recoveryPath, @"W:\Recovery\OEM\Backup\", excludeList);
                }

                bool isUnattendCopied = false;
                foreach (var file in unattendSrc)
                {
                    if (File.Exists(file))
                    {
                        ShowLogInfo(Color.Black, 0, LocRM.GetString("share_copy") +  file + @" -> W:\Windows\Panther\");
                        isUnattendCopied = FileNet.Copy(file, @"W:\Windows\Panther\", excludeList);
                        if (!isUnattendCopied)
                        {
                            ShowLogInfo(errorColor, 0, LocRM.GetString("share_copy_no")+ file);
                        }
                    }
                }

                // The Panther copy is duplicated as Unattend_Audit.xml and rewritten for OOBE.
                // Only if the rewrite succeeds does it replace Unattend.xml in the backup folder.
                // File.Delete does not throw for a missing file, and after it File.Move finds no
                // existing destination.
                if (isUnattendCopied && IsUpdateUnattend)
                {
                    string destFile = @"W:\Windows\Panther\";
                    if (FileNet.Copy(destFile + @"Unattend.xml", @"W:\Recovery\OEM\Backup\Unattend_Audit.xml", excludeList, false, true))
                    {
                        if (UpdateXmlOobeForRecovery(@"W:\Recovery\OEM\Backup\Unattend_Audit.xml"))
                        {
                            ShowLogInfo(Color.Black, 0, string.Format("{0}{1}Unattend.xml", LocRM.GetString("share_copy"), destFile));
                            File.Delete(@"W:\Recovery\OEM\Backup\Unattend.xml");
                            File.Move(@"W:\Recovery\OEM\Backup\Unattend_Audit.xml", @"W:\Recovery\OEM\Backup\Unattend.xml");
                        }
                    }
                }

                // The result is ignored. SetImageEdition also writes the product key into the
                // unattend files prepared above.
                SetImageEdition(iniFilePath, systemDriveLetter);

                // Search order is the root, then Images\, then Scripts\. Within each, the names
                // are tried in list order, and the first zip or folder found anywhere ends both
                // loops.
                foreach (var path in lsStorePath)
                {
                    bool IsBreak = false;
                    foreach (var item in testtools)
                    {
                        var file = path + item;

                        if (File.Exists(file))
                        {
                            if(!file.ToUpper().EndsWith(item))
                            {
                                continue;
                            }
                            ShowLogInfo(Color.Black, 0, LocRM.GetString("share_extract") + file + " -> " + systemDriveLetter + @":\");
                            // The zip is expected to hold a top folder named like the zip without
                            // its extension, such as TESTTOOL.ZIP giving X:\TESTTOOL. That folder
                            // is deleted first because ExtractToDirectory throws when a file it
                            // would write already exists.
                            string fileNoExt = systemDriveLetter + @":" + "\\" + Path.GetFileNameWithoutExtension(item);
                            if(Directory.Exists(fileNoExt))
                            {
                                Directory.Delete(fileNoExt, true);
                            }
                            ZipFile.ExtractToDirectory(file, systemDriveLetter + @":\");
                            if(!Directory.Exists(fileNoExt))
                            {
                                ShowLogInfo(Color.Black,0, "Failed to extract:" + file);
                            }
                            IsBreak = true;
                            break;
                        }
                        else if (Directory.Exists(file))
                        {
                            // A folder with the tool's name is copied to
                            // systemDriveLetter:\<name>\.
                            ShowLogInfo(Color.Black, 0, LocRM.GetString("share_copy")+ file);
                            FileNet.Copy(file, systemDriveLetter + string.Format(@":\{0}\", item), excludeList, true);
                            IsBreak = true;
                            break;
                        }
                    }
                    if(IsBreak)
                    {
                        break;
                    }
                }

                // The ini-driven copy receives storageRootPath followed by "\Images".
                GetCopiedFileFromIniFile(iniFilePath, iniSection, iniKey, systemDriveLetter, storageRootPath + "\\Images");
            }
            catch (Exception ex)
            {
                ShowLogInfo(errorColor, 0, "UpdateReleaseImageFiles->" + ex.Message);
            }
        }

        /// <summary>
        /// Reads [ImageInfo] UpdateImageEditionTo and NewImageDefaultkey from the ini file. It maps
        /// "pro", "edu" and "proedu" to an edition; anything else, including the default, means
        /// Core and returns false without action. The key must be non-empty, exactly 29 characters
        /// long and contain a '-'. If DISM reports the image already at the edition, it returns
        /// true. Otherwise it runs /Set-Edition and writes the key into each existing unattend
        /// file.
        /// </summary>
        private bool SetImageEdition(string iniFilePath, string systemDriveLetter)
        {
            try
            {
                Utils.ImageEdition edition = Utils.ImageEdition.Core;
                string updateEdition = FileNet.ReadIniData("ImageInfo", "UpdateImageEditionTo", Utils.ImageEdition.Core.ToString(), iniFilePath);
                string defaultKey = FileNet.ReadIniData("ImageInfo", "NewImageDefaultkey", null, iniFilePath);

                // Matching is case-insensitive on the whole value.
                switch (updateEdition.ToLower())
                {
                    case "pro": edition = Utils.ImageEdition.Professional; break;
                    case "edu": edition = Utils.ImageEdition.Education; break;
                    case "proedu": edition = Utils.ImageEdition.ProfessionalEducation; break;
                    default: edition = Utils.ImageEdition.Core; break;
                }
                
                if(edition == Utils.ImageEdition.Core)
                {
                    return false;
                }

                if(string.IsNullOrEmpty(defaultKey) 
                    || !defaultKey.Contains("-")
                    || defaultKey.Length != 29)
                {
                    return false;
                }

                // With /English the DISM output is in English, so the enum name can be searched
                // for as plain text.
                if(Utils.ExtApp(DISMCOMMAND, new List<string> { string.Format(@"/Image:{0}:\", systemDriveLetter), "/Get-CurrentEdition", "/English" }) 
                    && Utils.ExeOutputLog.Contains(edition.ToString()))
                {
                    ShowLogInfo(passColor, 0, string.Format("Current image edition is just right {0},you don't need to update", edition.ToString()));
                    return true;
                }

                ShowLogInfo(Color.Black, 0, string.Format("Update image to:[{0}],waitting...", edition.ToString()));

                // The edition is passed by its enum name, for example "/Set-Edition:Education".
                if (Utils.ExtApp(DISMCOMMAND, new List<string> { string.Format(@"/Image:{0}:\", systemDriveLetter), "/Set-Edition:" + edition }))
                {
                    if (string.IsNullOrEmpty(defaultKey))
                    {
                        return false;
                    }
                    else
                    {
                        int updatedCount = 0;
                        // Both the Panther file and the recovery backup copy get the new key when
                        // they exist.
                        string[] unatendFiles = new string[] { @"W:\Windows\Panther\Unattend.xml", @"W:\Recovery\OEM\Backup\Unattend.xml" };
                        foreach (var item in unatendFiles)
                        {
                            if(File.Exists(item))
                            {
                                if(!UpdateXmlDefaultKey(item, defaultKey))
                                {
                                    ShowLogInfo(Color.DarkRed, 0, "Failed to update defaultkey in:" + item);
                                }
                                else
                                {
                                    updatedCount++;
                                }
                            }
                        }
                        // Success needs every existing file to have been updated. When neither
                        // file exists, both counts are 0 and the method returns true.
                        if(updatedCount == unatendFiles.Count(File.Exists))
                        {
                            ShowLogInfo(Color.Black, 0, string.Format("This installed image updated to:[{0}]", edition.ToString()));
                            return true;
                        }
                    }
                }

                // This is also reached when DISM succeeded but a key update failed. The logged
                // output is then from the last DISM run.
                ShowLogInfo(errorColor, 0, string.Format("Failed to update image to:[{0}] ->{1}", edition.ToString(), Utils.ExeOutputLog));

            }
            catch (Exception ex)
            {
                ShowLogInfo(errorColor, 0, "SetImageEdition->" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Sets the text of the first ProductKey element found under unattend/settings/component in
        /// the unattend namespace, then saves the file in place. No match gives a null node, and
        /// the resulting exception, like any load or save error, is swallowed and returns false.
        /// </summary>
        private bool UpdateXmlDefaultKey(string xmlDocPath, string newDefaultKey)
        {
            try
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(xmlDocPath);

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xdoc.NameTable);
                nsmgr.AddNamespace("ns", @"urn:schemas-microsoft-com:unattend");

                XmlNode xnodeDefaultKey = xdoc.SelectSingleNode("/ns:unattend/ns:settings/ns:component/ns:ProductKey", nsmgr);
                xnodeDefaultKey.InnerText = newDefaultKey;

                xdoc.Save(xmlDocPath);

                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Rewrites an unattend file in place for recovery use. Every auditUser settings pass is
        /// removed. An oobeSystem pass is kept only when one of its comments holds
        /// Microsoft-Windows-Shell-Setup XML without "&lt;Mode&gt;Audit&lt;/Mode&gt;", and that
        /// comment's text becomes the pass's entire content. Other passes are left untouched.
        /// Errors are logged and give false.
        /// </summary>
        private bool UpdateXmlOobeForRecovery(string xmlDocPath)
        {
            string oobeXml = string.Empty;
            XmlDocument xdoc = new XmlDocument();
            try
            {
                xdoc.Load(xmlDocPath);

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xdoc.NameTable);
                nsmgr.AddNamespace("ns", @"urn:schemas-microsoft-com:unattend");

                XmlNodeList xlist = xdoc.SelectNodes("/ns:unattend/ns:settings", nsmgr);
                // The node list is copied first so that removing nodes inside the loop does not
                // disturb the iteration.
                foreach (XmlNode settingsNode in xlist.Cast<XmlNode>().ToList())
                {
                    // A settings element without a "pass" attribute throws here, and the catch
                    // returns false without saving.
                    if (settingsNode.Attributes["pass"].Value == "auditUser")
                    {
                        settingsNode.ParentNode.RemoveChild(settingsNode);
                        continue;
                    }

                    if (settingsNode.Attributes["pass"].Value != "oobeSystem")
                    {
                        continue;
                    }

                    // Only comment nodes are examined. A non-matching comment resets oobeXml, and
                    // the first match ends the scan.
                    foreach (XmlNode childNode in settingsNode.ChildNodes)
                    {
                        if (childNode is XmlComment)
                        {
                             oobeXml = childNode.InnerText;
                            if (!string.IsNullOrEmpty(oobeXml))
                            {
                                if(!oobeXml.Contains("<Mode>Audit</Mode>") && oobeXml.Contains("Microsoft-Windows-Shell-Setup"))
                                {
                                    // Missing angle brackets at either end are added. For example,
                                    // the comment text "component
                                    // name=\"Microsoft-Windows-Shell-Setup\">...</component"
                                    // becomes "<component ...>...</component>".
                                    if (!oobeXml.StartsWith("<"))
                                    {
                                        oobeXml = "<" + oobeXml;
                                    }
                                    if (oobeXml.EndsWith(">"))
                                    {
                                        break;
                                    }
                                    oobeXml += ">";
                                    break;
                                }
                            }
                            oobeXml = string.Empty;
                        }
                    }

                    // With no usable comment the oobeSystem pass is removed. Otherwise its
                    // children are replaced by the parsed comment text, and text that is not valid
                    // XML throws into the catch.
                    if(string.IsNullOrEmpty(oobeXml))
                    {
                        settingsNode.ParentNode.RemoveChild(settingsNode);
                    }
                    else
                    {
                        settingsNode.InnerXml = oobeXml;
                    }
                }
                // The file is saved only after every pass has been processed, so a failure
                // part-way leaves it unchanged.
                xdoc.Save(xmlDocPath);

                return true;
            }
            catch(Exception ex)
            {
                ShowLogInfo(errorColor, 0, "UpdateXmlForOobe->" + ex.Message);
            }

            return false;
        }
        #endregion
    }
}

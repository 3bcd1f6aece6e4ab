/*
 * Calls single private methods of Main by reflection through Host.Call, then reads or sets its
 * fields and statics through Host.Get and Host.Set. The tests cover four things: RunDismCommand's
 * progress bar and failure logging, InitImageStorageDevice's search order, the globals
 * CheckupImageVersion derives, and the disk radio buttons. A target of null means a static member,
 * so those values outlive the Main they were set through.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Startnet.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void RunDismCommand_MovesTheBarToItsEndAndLogsTheFailureText()
        {
            Main main = Host.NewMain();
            string image = Path.Combine(Host.Temp, "dism.wim");
            File.WriteAllText(image, Host.Image("Windows 11 Pro", "Windows 11 Pro"));

            // 22 and 90 are the start and end values of the progress bar for this command, and a
            // success leaves the bar at 90.
            Assert.True((bool)Host.Call(main, "RunDismCommand", "dism.exe", new List<string> { "/Apply-Image", "/ImageFile:" + image }, 22, 90, "apply failed"));
            Assert.Equal(90, Host.Ui(() => Host.Control<ProgressBar>(main, "progressBar").Value));

            // A missing image file makes dism fail, and the log gets the given failure text, then
            // "->" and CRLF, then dism's own error output.
            Assert.False((bool)Host.Call(main, "RunDismCommand", "dism.exe", new List<string> { "/Apply-Image", "/ImageFile:" + image + ".none" }, 22, 90, "apply failed"));
            Assert.Contains("apply failed->\r\n", Host.Log(main));
            Assert.Contains("Error: 2", Host.Log(main));

            string dism1392 = Path.Combine(Host.Temp, "dism1392");
            // A shell script that prints an error line and exits with 1392, to reach
            // RunDismCommand's separate branch for that failure.
            File.WriteAllText(dism1392, "#!/bin/sh\necho 'Error: 1392'\nexit 1392\n");
            System.Diagnostics.Process.Start("chmod", "+x " + dism1392).WaitForExit();
            Assert.False((bool)Host.Call(main, "RunDismCommand", dism1392, new List<string> { "/Apply-Image" }, 22, 90, "apply failed"));
            // For this failure the log carries the dedicated text for 1392 rather than only the
            // general message.
            Assert.Contains(Host.Text("en-US", "applyImage_apply_no_1392"), Host.Log(main));
        }

        [Fact]
        public void InitImageStorageDevice_TakesTheUsbKeyThenSearchesTheWdsShareThenTurnsToGhostMode()
        {
            Main main = Host.NewMain();
            using (new RootFs().Dir("Images"))
            {
                // With an Images folder on the root, "/" is taken as the image storage and marked
                // as a USB key boot.
                Assert.True((bool)Host.Call(main, "InitImageStorageDevice", true, true));
                Assert.Equal("/", Host.Get(null, "SELECTED_IMAGE_STORAGE_DEVICE"));
                Assert.Equal(true, Host.Get(null, "IS_BOOT_FROM_USBKEY"));
                Assert.Contains(Host.Text("en-US", "initStorage_selected") + "/", Host.Log(main));
            }

            // No WDS share can be mounted here: the search for one is seen in the log, and finds none.
            Assert.False((bool)Host.Call(main, "InitImageStorageDevice", true, false));
            Assert.False(Host.Ui(() => Host.Control<Control>(main, "tlpGhost").Enabled));
            // The same search with true turns on the ghost panel once the USB key and the WDS
            // share both came up empty.
            Assert.False((bool)Host.Call(main, "InitImageStorageDevice", true, true));
            string log = Host.Log(main);
            Assert.Contains(Host.Text("en-US", "initStorage_noUSBKeyImages"), log);
            Assert.Contains(Host.Text("en-US", "initStorage_getWDS"), log);
            Assert.Contains(Host.Text("en-US", "initStorage_noWDS"), log);
            Assert.True(Host.Ui(() => Host.Control<Control>(main, "tlpGhost").Enabled));
        }

        [Fact]
        public void CheckupImageVersion_ReadsTheImageAndTheInstalledSystemAndRefusesUnreadableOutput()
        {
            Main main = Host.NewMain();
            var info = (Utils.IniImageInfo)Host.Get(main, "sINIIMAGEINFO");
            // The apply arguments have spaces around them, and they come out trimmed as
            // "/WIMBoot", which also sets IS_WIMBOOT_IMAGE.
            info.iniApplyReleaseImageArgs = " /WIMBoot ";
            info.iniCompressLevel = "max";
            info.iniCaptureImageArgs = "/CheckIntegrity";
            info.iniBackupPBRFileSwitch = "1";
            string image = Path.Combine(Host.Temp, "version.wim");
            // The image's default language is changed to de-DE, to show that
            // IMAGE_DEFAULT_LANGUAGE comes from the image.
            File.WriteAllText(image, Host.Image("Windows 11 Pro", "Windows 11 Pro").Replace("en-US (Default)", "de-DE (Default)"));
            Host.Ui(() => Host.Control<TextBox>(main, "tbPbrSize").Text = "480");
            // PBR_PARTITON_SIZE is TARGET_IMAGE_SIZE plus the PBR box: 3000 + 480 = 3480.
            Host.Set(null, "TARGET_IMAGE_SIZE", 3000L);

            // Drive W with an image file reads the version from the image, giving 10.0.22621 and
            // amd64.
            Assert.True((bool)Host.Call(main, "CheckupImageVersion", info, "W", image));
            Assert.Equal("10.0.22621", Host.Get(null, "TARGET_IMAGE_VERSION_FLAG"));
            Assert.Equal(Utils.OsArch.amd64, Host.Get(main, "TARGET_IMAGE_ARCH"));
            Assert.Equal("de-DE", Host.Get(null, "IMAGE_DEFAULT_LANGUAGE"));
            Assert.Equal("/WIMBoot", Host.Get(null, "IMAGE_APPLY_ARGS"));
            Assert.Equal(true, Host.Get(null, "IS_WIMBOOT_IMAGE"));
            Assert.Equal(3480L, Host.Get(null, "PBR_PARTITON_SIZE"));

            // Drive C with no image reads the installed system, whose flag has four parts,
            // 10.0.22621.1. The same call also builds the capture arguments from the compression
            // level and the extra arguments.
            Assert.True((bool)Host.Call(main, "CheckupImageVersion", info, "C", null));
            Assert.Equal("10.0.22621.1", Host.Get(null, "TARGET_IMAGE_VERSION_FLAG"));
            Assert.Equal("/Compress:max /CheckIntegrity", Host.Get(null, "IMAGE_CAPTURE_ARGS"));
            Assert.Equal(true, Host.Get(null, "BACKUP_PBR_SWITCH"));

            // Output with an index and a name but no version data is refused.
            File.WriteAllText(image, "Index : 1\nName : broken\n");
            Assert.False((bool)Host.Call(main, "CheckupImageVersion", info, "W", image));
        }

        [Fact]
        public void DiskRadios_SetTheSelectedDisk()
        {
            Main main = Host.NewMain();
            // The index and partition count of each disk type are statics that a radio copies into
            // the selection when it is checked.
            Host.Set(null, "Index_eMMC", "1");
            Host.Set(null, "ParCount_eMMC", 8);
            Host.Set(null, "Index_SSD", "0");
            Host.Set(null, "ParCount_SSD", 4);
            Host.Ui(() =>
            {
                foreach (string name in new[] { "rbtneMMC", "rbtnSSD" })
                {
                    Host.Control<RadioButton>(main, name).Enabled = true;
                }
                Host.Control<RadioButton>(main, "rbtneMMC").Checked = true;
                return 0;
            });
            // Checking the eMMC radio selects disk "1" with its 8 partitions.
            Assert.Equal("1", Host.Get(null, "SELECTED_DISK"));
            Assert.Equal(8, Host.Get(null, "SELECT_DISK_PAR_COUNT"));

            Host.Ui(() => Host.Control<RadioButton>(main, "rbtnSSD").Checked = true);
            Assert.Equal("0", Host.Get(null, "SELECTED_DISK"));
            Assert.Equal(4, Host.Get(null, "SELECT_DISK_PAR_COUNT"));
            // Switching to SSD also sets the disk type and logs the selected disk as "Disk 0".
            Assert.Equal(Utils.DiskType.SSD, Host.Get(main, "SELECT_DISK_TYPE"));
            Assert.Contains(Host.Text("en-US", "initDisk_selected") + "Disk 0", Host.Log(main));
        }
    }
}

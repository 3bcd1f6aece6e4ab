/*
 * Tests static helpers of Utils. CreateReleaseImagePartitions is checked for the diskpart script
 * it writes, line by line. GetBuiltInDiskInfo is checked for how it classifies disks from text
 * files in the folder that STARTNET_MACHINE names. The other two tests cover reading an FFU disk
 * size from an image description and ExtApp's exit code and captured output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Startnet.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own random
        /// temporary folder.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        /// <summary>
        /// Writes the script for disk "0", requires success, and returns its lines split on CRLF
        /// with empty lines dropped.
        /// </summary>
        private string[] Release(Utils.DPDefinedInfo info, bool createEfiForDualOs = false)
        {
            string file = Path.Combine(dir, "CreateApplyImage.txt");
            Assert.True(Utils.CreateReleaseImagePartitions(file, "0", info, createEfiForDualOs));
            return File.ReadAllText(file).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void CreateReleaseImagePartitions_CleansOnlyASingleOsDiskAndLaysOutEspMsrWindowsDataAndRecovery()
        {
            // Without a C size, Windows takes the rest of the disk and is then shrunk by RSize 480
            // to leave room for the recovery partition.
            var single = new Utils.DPDefinedInfo { SingleOS = true, CleanDisk = true, RSize = 480 };
            Assert.Equal(new[]
            {
                "select disk 0", "clean", "convert gpt",
                "create partition efi size=260", "format quick fs=fat32 label=\"System\"", "assign letter=\"S\"",
                "create partition msr size=16",
                "create partition primary", "shrink desired=480 minimum=480", "format quick fs=ntfs", "assign letter=\"W\"",
                "create partition primary", "format quick fs=ntfs label=\"Recovery\"", "assign letter=\"R\"",
                "set id=\"de94bba4-06d1-4d40-a16a-bfd50179d6ac\"", "gpt attributes=0x8000000000000001",
                "list volume"
            }, Release(single));

            var dual = new Utils.DPDefinedInfo { SingleOS = false, CleanDisk = true, RSize = 480 };
            string[] kept = Release(dual);
            Assert.DoesNotContain("clean", kept);
            Assert.DoesNotContain("convert gpt", kept);
            Assert.DoesNotContain(kept, l => l.Contains("efi"));
            // With dual OS and no new EFI, the MSR partition directly follows "select disk 0" even
            // though CleanDisk is set.
            Assert.Equal("create partition msr size=16", kept[1]);
            // createEfiForDualOs puts the three EFI lines right after the disk selection, still
            // without a clean.
            string[] withEsp = Release(dual, true);
            Assert.DoesNotContain("clean", withEsp);
            Assert.Equal(new[] { "create partition efi size=260", "format quick fs=fat32 label=\"System\"", "assign letter=\"S\"" }, withEsp.Skip(1).Take(3));

            // CSize 60 * 1024 = 61440 becomes a fixed Windows size, and the recovery partition
            // then gets exactly RSize 480. Skip(7) jumps over the selection, clean, convert, the
            // EFI lines and the MSR.
            var sized = new Utils.DPDefinedInfo { SingleOS = true, CName = "Windows", CSize = 60 * 1024, RSize = 480 };
            Assert.Equal(new[]
            {
                "create partition primary size=61440", "format quick fs=ntfs label=\"Windows\"", "assign letter=\"W\"",
                "create partition primary size=480", "format quick fs=ntfs label=\"Recovery\"", "assign letter=\"R\""
            }, Release(sized).Skip(7).Take(6));

            // Two extra partitions: data gets DSize 100 * 1024 = 102400; the next partition takes
            // the rest, less the 480 shrink, and is left without a label or letter.
            sized.CreateMultiPar = 2;
            sized.DSize = 100;
            sized.DName = "Data";
            Assert.Equal(new[]
            {
                "create partition primary size=61440", "format quick fs=ntfs label=\"Windows\"", "assign letter=\"W\"",
                "create partition primary size=102400", "format quick fs=ntfs label=\"Data\"",
                "create partition primary", "shrink desired=480 minimum=480", "format quick fs=ntfs",
                "create partition primary", "format quick fs=ntfs label=\"Recovery\"", "assign letter=\"R\""
            }, Release(sized).Skip(7).Take(11));

            // One extra partition with DSize 0: the data partition takes the rest, shrunk by 480,
            // and gets the DName label.
            sized.CreateMultiPar = 1;
            sized.DSize = 0;
            Assert.Equal(new[]
            {
                "create partition primary", "shrink desired=480 minimum=480", "format quick fs=ntfs label=\"Data\"",
                "create partition primary", "format quick fs=ntfs label=\"Recovery\""
            }, Release(sized).Skip(10).Take(5));
        }

        [Fact]
        public void CreateReleaseImagePartitions_RefusesSizesThatCannotBeLaidOutWithoutWritingAScript()
        {
            // A Main is built so that the refusals below land in its log.
            Main main = Host.NewMain("en-US");
            string file = Path.Combine(dir, "CreateApplyImage.txt");
            // CreateMultiPar 1 without a C size is refused before the file is written.
            Assert.False(Utils.CreateReleaseImagePartitions(file, "0", new Utils.DPDefinedInfo { SingleOS = true, CreateMultiPar = 1, RSize = 480 }, false));
            Assert.False(File.Exists(file));
            Assert.Contains(Host.Text("en-US", "applyImage_createTxt_noCsize"), Host.Log(main));
            // CreateMultiPar 2 without a data size is refused, with a different message.
            Assert.False(Utils.CreateReleaseImagePartitions(file, "0", new Utils.DPDefinedInfo { SingleOS = true, CSize = 61440, CreateMultiPar = 2, RSize = 480 }, false));
            Assert.False(File.Exists(file));
            Assert.Contains(Host.Text("en-US", "applyImage_createTxt_errorDsize"), Host.Log(main));
            Host.Ui(() => { main.Close(); return 0; });
        }

        [Fact]
        public void GetBuiltInDiskInfo_ClassifiesTheBuiltInDisksFromWmicAndLeavesUsbDisksOut()
        {
            string machine = Path.Combine(dir, "machine");
            // The machine description is copied into the test's own folder, so the wmic files
            // written below do not change the shared copy.
            foreach (string f in Directory.GetFiles(Host.Machine, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(machine, f.Substring(Host.Machine.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            // index, partitions, PNPDeviceID, size; bus, media, rpm (physical disks listed in another order than the drives)
            var disks = new[]
            {
                new { I = 0, P = 4, Pnp = @"SCSI\DISK&VEN_NVME&PROD_SAMSUNG\5&2A8BC5B2&0&000000", S = 512105932800L, Bus = 17, Media = 0, Rpm = 0L },
                new { I = 1, P = 1, Pnp = @"USBSTOR\DISK&VEN_SANDISK&PROD_CRUZER_BLADE&REV_1.00\4C5300&0", S = 16006394880L, Bus = 7, Media = 0, Rpm = 4294967295L },
                new { I = 2, P = 8, Pnp = @"SCSI\DISK&VEN_&PROD_HBG4A2\4&1A2B3C&0&000000", S = 62537072640L, Bus = 13, Media = 4, Rpm = 0L },
                new { I = 3, P = 2, Pnp = @"SD\DISK&VEN_SANDISK\5&3A1B&0", S = 31914983424L, Bus = 12, Media = 0, Rpm = 0L },
                new { I = 4, P = 3, Pnp = @"SCSI\DISK&VEN_&PROD_SAMSUNG_SSD_860\4&2B3C&0&010000", S = 250056737280L, Bus = 11, Media = 4, Rpm = 0L },
                new { I = 5, P = 1, Pnp = @"SCSI\DISK&VEN_&PROD_ST1000LM035\4&2B3C&0&020000", S = 1000202273280L, Bus = 11, Media = 3, Rpm = 5400L },
                new { I = 6, P = 1, Pnp = @"SCSI\DISK&VEN_SAMSUNG&PROD_PORTABLE_SSD_T5\7&1F2E&0&000000", S = 500107862016L, Bus = 7, Media = 4, Rpm = 0L },
            };
            // Bus 7 is written as a USB interface, and every other bus as SCSI.
            File.WriteAllText(Path.Combine(machine, "wmic", "diskdrive.txt"), string.Concat(disks.Select(d =>
                $"BytesPerSector=512\nIndex={d.I}\nInterfaceType={(d.Bus == 7 ? "USB" : "SCSI")}\nModel=Disk {d.I}\nPartitions={d.P}\nPNPDeviceID={d.Pnp}\nSize={d.S}\nStatus=OK\n\n")));
            // The physical disks are listed in reverse order with sizes 4258304 larger, so neither
            // position nor equal size can pair them with the drives.
            File.WriteAllText(Path.Combine(machine, "wmic", "MSFT_PhysicalDisk.txt"), string.Concat(disks.Reverse().Select(d =>
                $"BusType={d.Bus}\nCanPool=FALSE\nDeviceId={d.I}\nFriendlyName=Disk {d.I}\nMediaType={d.Media}\nSize={d.S + 4258304}\nSpindleSpeed={d.Rpm}\n\n")));

            string before = Environment.GetEnvironmentVariable("STARTNET_MACHINE");
            Environment.SetEnvironmentVariable("STARTNET_MACHINE", machine);
            try
            {
                List<Utils.DiskDrive> all = Utils.GetBuiltInDiskInfo(null);
                // The USB disks 1 and 6 are left out, and the rest are typed by bus and media;
                // disk 5 is the one spinning at 5400.
                Assert.Equal(new[] { "0 NVMe SSD", "2 MMC eMMC", "3 SD eMMC", "4 SATA SSD", "5 SATA HDD" },
                    all.Select(d => d.DiskIndex + " " + d.PhysicalBusType + " " + d.PhysicalDiskType));
                Utils.DiskDrive hdd = all.Last();
                // DiskSize_L is the drive's size, and PhysicalSizeGB is that size truncated to
                // whole gigabytes of 1024^3 bytes: 1000202273280 gives 931.
                Assert.Equal(new object[] { 1000202273280L, 931L, 1, 5400L, @"SCSI\DISK&VEN_&PROD_ST1000LM035\4&2B3C&0&020000" },
                    new object[] { hdd.DiskSize_L, hdd.PhysicalSizeGB, hdd.DiskPartitionCount, hdd.PhysicalDiskRPM, hdd.DiskPNPDeviceID });

                // An index argument narrows the result to that one disk.
                Assert.Equal(new[] { "2" }, Utils.GetBuiltInDiskInfo("2").Select(d => d.DiskIndex));
            }
            finally
            {
                // The variable is restored even when an assertion fails, so later tests see the
                // machine folder they expect.
                Environment.SetEnvironmentVariable("STARTNET_MACHINE", before);
            }
        }

        [Fact]
        public void CheckFFUDiskSize_L_TakesTheCapturedDiskSizeFromANumericDescriptionOnly()
        {
            string info = "Details for image : D:\\Images\\install.FFU\r\n\r\nIndex : 1\r\nName : Capture_FFU\r\nDescription : {0}\r\nSize : 512,105,932,800 bytes\r\n";
            // A numeric description becomes TARGET_IMAGE_DISK_SIZE_L and is also kept as
            // TARGET_IMAGE_DESCRIPTION.
            Assert.True(Utils.CheckFFUDiskSize_L(string.Format(info, "512105932800")));
            Assert.Equal(512105932800L, Main.TARGET_IMAGE_DISK_SIZE_L);
            Assert.Equal("512105932800", Main.TARGET_IMAGE_DESCRIPTION);
            // A description that is not a number is refused.
            Assert.False(Utils.CheckFFUDiskSize_L(string.Format(info, "Capture_OS")));
        }

        [Fact]
        public void ExtApp_IsFalseOnANonZeroExitCodeAndKeepsTheOutputTrueOnExitZero()
        {
            // The quotes keep the script together as one argument. Exit code 3 gives false, and
            // both standard output and standard error are kept in ExeOutputLog.
            Assert.False(Utils.ExtApp("sh", new List<string> { "-c", "\"echo out; echo err >&2; exit 3\"" }));
            Assert.Contains("out", Utils.ExeOutputLog);
            Assert.Contains("err", Utils.ExeOutputLog);
            Assert.True(Utils.ExtApp("sh", new List<string> { "-c", "\"echo done\"" }));
            // On exit 0 the output is exactly "done", with no trailing newline.
            Assert.Equal("done", Utils.ExeOutputLog);
        }
    }
}

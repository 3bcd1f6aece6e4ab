/*
 * xUnit tests for FileNet's ini reading, extension listing and copying. xUnit makes a new instance
 * for each test, so the field initializer gives every test its own random folder under the temp
 * directory.
 */
using System.IO;
using RentaTo;
using Xunit;

namespace Startnet.Tests
{
    public class FileNetTests
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        [Fact]
        public void ReadIniData_GivesDefaultForWhatIsMissingAndTheValueOfAPresentKey()
        {
            string ini = Path.Combine(dir, "Startnet.ini");
            // The ini has not been written yet, so this is the missing-file default.
            Assert.Equal("480", FileNet.ReadIniData("ImageInfo", "PBRPartitionSize", "480", ini));
            // The lowercase header, the comment, the spaces around key and value and the empty
            // values feed the asserts below.
            File.WriteAllText(ini, "[setting]\r\n; comment\r\nTargetDisk =  SSD \r\nCSize=\r\n[CaptureImageBackupFiles]\r\nFile1=Tools\r\nFile2=\r\n");
            // Section and key differ in case from the file, and "  SSD " comes back trimmed.
            Assert.Equal("SSD", FileNet.ReadIniData("Setting", "TARGETDISK", "Unknown", ini));
            // An empty value is returned as "", not the default.
            Assert.Equal("", FileNet.ReadIniData("Setting", "CSize", "0", ini));
            Assert.Equal("0", FileNet.ReadIniData("Setting", "DSize", "0", ini));
            Assert.Equal("0", FileNet.ReadIniData("ImageInfo", "CSize", "0", ini));
            Assert.Equal("Tools", FileNet.ReadIniData("CaptureImageBackupFiles", "File1", "NoDefined", ini));
            Assert.Equal("", FileNet.ReadIniData("CaptureImageBackupFiles", "File2", "NoDefined", ini));
            Assert.Equal("NoDefined", FileNet.ReadIniData("CaptureImageBackupFiles", "File3", "NoDefined", ini));
            Assert.Null(FileNet.ReadIniData("ImageInfo", "NewImageDefaultkey", null, ini));
        }

        [Fact]
        public void MapFiles_MatchesTheExtensionInAnyCaseAndLeavesTheExcludedNameOut()
        {
            File.WriteAllText(Path.Combine(dir, "install.wim"), "");
            File.WriteAllText(Path.Combine(dir, "Winre.wim"), "");
            File.WriteAllText(Path.Combine(dir, "install.esd"), "");
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "a.WIM"), "");

            // Top level only: install.esd has another extension and Winre.wim is excluded though
            // named in another case.
            Assert.Equal(new[] { Path.Combine(dir, "install.wim") }, FileNet.MapFiles(dir, ".WIM", false, "Winre.WIM"));
            // Recursion adds sub/a.WIM to the two top-level matches.
            Assert.Equal(3, FileNet.MapFiles(dir, ".wim", true, null).Count);
            Assert.Empty(FileNet.MapFiles(Path.Combine(dir, "none"), ".wim", false, null));
        }

        [Fact]
        public void Copy_CopiesAFolderTreeAFileIntoAFolderAndAFileOntoANewName()
        {
            string source = Path.Combine(dir, "Recovery");
            Directory.CreateDirectory(Path.Combine(source, "OEM"));
            File.WriteAllText(Path.Combine(source, "OEM", "a.cmd"), "a");
            File.WriteAllText(Path.Combine(source, "b.txt"), "b");
            string target = Path.Combine(dir, "W", "Backup");
            Directory.CreateDirectory(target);
            // A stale b.txt shows that copying overwrites.
            File.WriteAllText(Path.Combine(target, "b.txt"), "old");

            // The existing source folder selects the folder branch, so its contents land directly
            // in Backup.
            Assert.True(FileNet.Copy(source, target, string.Empty));
            Assert.Equal("a", File.ReadAllText(Path.Combine(target, "OEM", "a.cmd")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(target, "b.txt")));

            string panther = Path.Combine(dir, "W", "Panther");
            Assert.True(FileNet.Copy(Path.Combine(source, "b.txt"), panther, string.Empty));
            Assert.Equal("b", File.ReadAllText(Path.Combine(panther, "b.txt")));

            string renamed = Path.Combine(dir, "W", "Audit", "Unattend_Audit.xml");
            // isFileToFile makes the destination the file itself, creating Audit on the way.
            Assert.True(FileNet.Copy(Path.Combine(source, "b.txt"), renamed, string.Empty, false, true));
            Assert.Equal("b", File.ReadAllText(renamed));

            // Enumerating the missing folder throws, which Copy turns into false.
            Assert.False(FileNet.Copy(Path.Combine(dir, "missing"), panther, string.Empty, true));
        }
    }
}

/*
 * Runs the program's jobs end to end. Each test builds a Main through Host.NewMain from a language
 * and optional ini text, and may lay out a root file system with RootFs. It then drives Main_Load,
 * a button click or ApplyImageFromSelectedStorageDevice, and checks three things: the form's
 * controls, the form's log, and the external commands recorded in Host.CallLog. Host.Ui runs a
 * lambda on the form's thread and hands back its value. Host.Answer sets the reply for the next
 * message box with the given title. Expected texts come from Host.Text, so the checks follow the
 * language resources rather than fixed wording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Startnet.Tests
{
    /// <summary>One test a job of Startnet, started where the program starts it, with the stand-ins of stubs/.</summary>
    public class JobTests
    {
        /// <summary>
        /// Every dialog these tests answer is matched by this en-US title, so a job that shows a
        /// box under another title would be left waiting.
        /// </summary>
        private static readonly string Title = Host.Text("en-US", "msg_title");

        /// <summary>
        /// Returns the en-US text for a key, the language that most tests start Main with.
        /// </summary>
        private static string T(string key)
        {
            return Host.Text("en-US", key);
        }

        [Fact]
        public void Start_ShowsTheTextsOfItsLanguageAndWritesTheIni()
        {
            // The two parts are joined as plain strings, so CURRENTDIR has to end with a
            // separator. The file is deleted first so the final "[Setting]" check proves the
            // program wrote the ini again.
            string ini = Main.CURRENTDIR + Main.INIFILENAME;
            File.Delete(ini);
            var titles = new HashSet<string>();
            // Each language gets its own Main, which is checked and closed on the form's thread
            // before the next one is built.
            foreach (string lang in new[] { "zh-CN", "en-US", "ru-RU", "de-DE", "ja-JP", "ko-KR" })
            {
                Main main = Host.NewMain(lang);
                Host.Ui(() =>
                {
                    Assert.Equal(Host.Text(lang, "ui_btnCaptureImage"), Host.Control<Button>(main, "btnCaptureImage").Text);
                    Assert.Matches(@"^WinPE\d+_v\d+\.\d+\.\d+\.\d+$", Host.Control<Label>(main, "lbVersion").Text);
                    titles.Add(Host.Control<Label>(main, "lbTitle").Text);
                    main.Close();
                    return 0;
                });
            }
            // Six distinct titles show that each language loads its own resources; a fallback to
            // one shared language would shrink the set.
            Assert.Equal(6, titles.Count);
            Assert.Contains("[Setting]", File.ReadAllText(ini));
        }

        [Fact]
        public void StartUp_DetectsBiosAndDisksAndSetsTheGuiFromTheIni()
        {
            using (new RootFs())
            {
                // The ini picks the disk target and the C size of 60, and sets FormatTargetDisk=1;
                // each value is checked against its control below.
                Main main = Host.NewMain("en-US", "[Setting]\nTargetDisk=Disk\nCName=OS\nCSize=60\nFormatTargetDisk=1\n");
                // The worker sets the controls through the UI thread, the only one that may touch them.
                var setOffUi = new List<string>();
                Host.Ui(() =>
                {
                    int ui = Thread.CurrentThread.ManagedThreadId;
                    // Builds one handler per control name that records the name only when the
                    // event fires on a thread other than the form's, so setOffUi stays empty while
                    // every change goes through the UI thread.
                    Func<string, EventHandler> record = name => (s, e) => { if (Thread.CurrentThread.ManagedThreadId != ui) setOffUi.Add(name); };
                    Host.Control<RadioButton>(main, "rbtnAmi").CheckedChanged += record("rbtnAmi");
                    Host.Control<RadioButton>(main, "rbtnSSD").EnabledChanged += record("rbtnSSD");
                    Host.Control<TextBox>(main, "tbCSize").TextChanged += record("tbCSize");
                    // Main_Load is called by reflection on the form's thread, as the form would
                    // call it, and the background detection it starts is awaited next.
                    return Host.Call(main, "Main_Load", main, EventArgs.Empty);
                });
                // This log line is the point at which the tests treat storage detection as
                // finished and the controls as set.
                Host.WaitFor(() => Host.Log(main).Contains(T("initStorage_noWDS")));
                Host.Ui(() =>
                {
                    Assert.True(Host.Control<RadioButton>(main, "rbtnAmi").Checked);
                    Assert.False(Host.Control<RadioButton>(main, "rbtneMMC").Enabled);
                    Assert.True(Host.Control<RadioButton>(main, "rbtnSSD").Checked);
                    Assert.Equal("60", Host.Control<TextBox>(main, "tbCSize").Text);
                    Assert.True(Host.Control<CheckBox>(main, "cbCSize").Checked);
                    Assert.True(Host.Control<CheckBox>(main, "cbCName").Checked);
                    Assert.True(Host.Control<CheckBox>(main, "cbFormatDisk").Checked);
                    return 0;
                });
                // Host.Get with null reads a static member: detection chose disk "0" with its 4
                // partitions.
                Assert.Equal("0", Host.Get(null, "SELECTED_DISK"));
                Assert.Equal(4, Host.Get(null, "SELECT_DISK_PAR_COUNT"));
                Assert.Contains("cmd.exe /c wpeinit", Host.CallLog());
                // Nothing found to apply from: ghost mode, and no disk was touched.
                Assert.True(Host.Ui(() => Host.Control<Control>(main, "tlpGhost").Enabled));
                // Detection alone must not run diskpart, so no disk is changed before a job
                // starts.
                Assert.DoesNotContain("diskpart", Host.CallLog());
                Assert.Empty(setOffUi);
            }
        }

        [Fact]
        public void StartOutsideWindowsPE_SaysSoAndExits()
        {
            Main main = Host.NewMain();
            // Clearing the flag sends Main_Load down the path for a system that is not Windows PE,
            // which shows a box and then exits.
            Host.Set(main, "IsRunWinPE", false);
            var answered = Host.Answer(Title, DialogResult.OK);
            Host.Ui(() => Host.Call(main, "Main_Load", main, EventArgs.Empty));
            // The handle is set once the box got its OK; 30 seconds bounds the wait.
            Assert.True(answered.WaitOne(30000));
            Host.WaitForExit(main);
            // The program exits before wpeinit, so nothing of the Windows PE start runs.
            Assert.DoesNotContain("wpeinit", Host.CallLog());
        }

        [Fact]
        public void StartUp_FindsTheUsbKeyAndStopsThereWhenOnlyStartWinPE()
        {
            // An Images folder with install.wim on the root makes "/" the device the image is
            // found on.
            using (new RootFs().Dir("Images").File("Images/install.wim", Host.Image("Windows 11 Pro", "Windows 11 Pro")))
            {
                // OnlyStartWinPE=1 makes the start stop after storage detection, which the "Let me
                // stop here" log line marks.
                Main main = Host.NewMain("en-US", "[Setting]\nOnlyStartWinPE=1\n");
                Host.Ui(() => Host.Call(main, "Main_Load", main, EventArgs.Empty));
                Host.WaitFor(() => Host.Log(main).Contains("Let me stop here"));
                Assert.Contains(T("initStorage_selected") + "/", Host.Log(main));
                // No dism call means no image was applied.
                Assert.DoesNotContain("dism", Host.CallLog());
            }
        }

        [Fact]
        public void ApplyReleaseImage_PartitionsTheDiskAppliesTheImageAndSetsUpBoot()
        {
            using (var root = new RootFs().Dir("Images"))
            {
                // SSD target, a backup of the unattend file, and a recovery size of 480 from
                // [ImageInfo].
                Main main = Host.NewMain("en-US", "[Setting]\nTargetDisk=SSD\nBackupUnattend=1\n[ImageInfo]\nPBRPartitionSize=480\n");
                // Runs disk detection for this Main so that the job has a selected disk.
                Host.Detect(main);
                // No image yet: the job stops and gives the GUI back.
                Host.Job(() => Host.Call(main, "ApplyImageFromSelectedStorageDevice", false));
                Assert.Contains(T("applyImage_mapImage_no"), Host.Log(main));
                Assert.True(Host.Ui(() => Host.Control<Button>(main, "btnReCall").Enabled));

                // The same Main now finds an image, so the second call of the job gets past the
                // mapping step that failed above.
                root.File("Images/install.wim", Host.Image("Windows 11 Pro", "Windows 11 Pro"));
                // Only the compressed WinRE is on the applied system (a plain file name on Linux): it becomes the recovery's Winre.wim.
                string winre = Path.Combine(Host.Temp, @"W:\Windows\System32\Recovery\Winre.esd");
                File.WriteAllText(winre, "winre");
                // The image's audit unattend, and its copy in Panther (W:\Windows\Panther\ is no folder on Linux): the recovery gets its OOBE form.
                string unattend = "<unattend xmlns=\"urn:schemas-microsoft-com:unattend\"><settings pass=\"auditUser\" /><settings pass=\"oobeSystem\"><!--component name=\"Microsoft-Windows-Shell-Setup\"></component--></settings></unattend>";
                root.File(@"Images\Unattend.xml", unattend);
                File.WriteAllText(Path.Combine(Host.Temp, @"W:\Windows\Panther\Unattend.xml"), unattend);
                Host.Job(() => Host.Call(main, "ApplyImageFromSelectedStorageDevice", false));
                File.Delete(winre);
                // The applied system keeps its audit pass, while the recovery backup below loses
                // it.
                Assert.Contains("auditUser", File.ReadAllText(Path.Combine(Host.Temp, @"W:\Windows\Panther\Unattend.xml")));
                Assert.DoesNotContain("auditUser", File.ReadAllText(Path.Combine(Host.Temp, @"W:\Recovery\OEM\Backup\Unattend.xml")));
                string calls = Host.CallLog();
                // Single-OS layout: the disk is cleaned, turned into GPT and gets its EFI
                // partition first.
                Assert.Contains("select disk 0\nclean\nconvert gpt\ncreate partition efi size=260", calls);
                Assert.Contains("set id=\"de94bba4-06d1-4d40-a16a-bfd50179d6ac\"", calls);
                // Index 1 of the image is applied to W:, with the scratch folder on the target
                // itself.
                Assert.Contains(@"dism.exe /Apply-Image /ImageFile:/Images/install.wim /ApplyDir:W:\ /Index:1 /ScratchDir:W:\recycler", calls);
                // "/s S: /f all" points the boot files at the new EFI partition, which was given
                // letter S.
                Assert.Contains(@"cmd.exe /c W:\Windows\System32\Bcdboot.exe W:\WINDOWS /l en-US /s S: /f all", calls);
                // Winre.esd from the applied system ends up, with its content unchanged, as
                // Winre.wim in the recovery folder.
                Assert.Equal("winre", File.ReadAllText(Path.Combine(Host.Temp, @"R:\Recovery\windowsre\Winre.wim")));
                Assert.Contains(@"cmd.exe /c W:\Windows\System32\Reagentc.exe /SetREImage /Path R:\Recovery\windowsre /target W:\windows", calls);
                Assert.Contains(T("applyImage_complete"), Host.Log(main));
            }
        }

        [Fact]
        public void ApplyReleaseImageDualOS_DeletesTheWindowsPartitionsAndKeepsTheRestOfTheDisk()
        {
            using (new RootFs().Dir("Images").File("Images/install.wim", Host.Image("Windows 11 Pro", "Windows 11 Pro")))
            {
                Main main = Host.NewMain("en-US", "[Setting]\nTargetDisk=SSD\n");
                Host.Detect(main);
                // Choosing the dual-OS radio changes the partition plan of the next job.
                Host.Ui(() => Host.Control<RadioButton>(main, "rbtnDualOS").Checked = true);
                Host.Job(() => Host.Call(main, "ApplyImageFromSelectedStorageDevice", false));
                string calls = Host.CallLog();
                // Partitions 4, 3 and 2 are deleted from the highest number down with override,
                // while the other partitions of the disk stay.
                Assert.Contains("select partition 4\ndelete partition override\nselect partition 3\ndelete partition override\nselect partition 2\ndelete partition override", calls);
                Assert.DoesNotContain("clean", calls);
                Assert.DoesNotContain("create partition efi", calls);
                // Bcdboot ends right after the language, without "/s S: /f all", because no EFI
                // partition is created in this layout.
                Assert.Contains(@"cmd.exe /c W:\Windows\System32\Bcdboot.exe W:\WINDOWS /l en-US" + "\n", calls);
            }
        }

        [Fact]
        public void ApplySourceImage_AppliesBaseOSAfterConfirmation()
        {
            // An image under Images\BaseOS is taken as the source image, which asks for
            // confirmation before it is applied.
            using (new RootFs().Dir("Images").Dir(@"Images\BaseOS").File(@"Images\BaseOS\Install.wim", Host.Image("BaseOS", "BaseOS")))
            {
                Main main = Host.NewMain();
                Host.Detect(main);
                var answered = Host.Answer(Title, DialogResult.Yes);
                Host.Job(() => Host.Call(main, "ApplyImageFromSelectedStorageDevice", false));
                // WaitOne(0) only checks that the Yes was already given during the job, without
                // waiting.
                Assert.True(answered.WaitOne(0));
                string calls = Host.CallLog();
                // The source path creates one NTFS partition labelled Windows on W: and then lists
                // the volumes.
                Assert.Contains("create partition primary\nformat quick fs=ntfs label=\"Windows\"\nassign letter=\"W\"\nlist volume", calls);
                Assert.Contains(@"dism.exe /Apply-Image /ImageFile:/Images\BaseOS\Install.wim /ApplyDir:W:\ /Index:1 /ScratchDir:W:\recycler", calls);
                // /Get-intl reads the language settings of the applied system.
                Assert.Contains("/Get-intl", calls);
                Assert.Contains(T("applyImage_sourceComplete"), Host.Log(main));
            }
        }

        [Fact]
        public void ApplyFfuAndSfu_ApplyToTheWholeDiskAndRefuseAnFfuOfABiggerDisk()
        {
            Main main = Host.NewMain();
            // The FFU description is read as the disk size in bytes of the captured disk. The
            // first size matches the detected disk; the second is larger than that disk.
            foreach (string description in new[] { "512105932800", "1024105932800" })
            {
                using (new RootFs().Dir("Images").File("Images/install.ffu", Host.Image("Capture_FFU", description)))
                {
                    Host.Detect(main);
                    // Clearing the call log before each run leaves only the last, refused run in
                    // it for the check below.
                    File.WriteAllText(Host.Calls, "");
                    Host.Job(() => Host.Call(main, "ApplyImageFromSelectedStorageDevice", false));
                }
            }
            Assert.Contains("FFU image disk size_L matches the target disk size_L.", Host.Log(main));
            Assert.Contains("Deployment image completed.", Host.Log(main));
            Assert.Contains("FFU Cann't installed on a small disk.", Host.Log(main));
            // The FFU from the larger disk never reached its apply command.
            Assert.DoesNotContain("/Apply-Ffu", Host.CallLog());

            // Two .sfu files: the first one becomes the image file and the wildcard hands dism all
            // of them.
            using (new RootFs().Dir("Images").File("Images/install.sfu", "").File("Images/install2.sfu", ""))
            {
                Host.Detect(main);
                Host.Job(() => Host.Call(main, "ApplyImageFromSelectedStorageDevice", false));
            }
            // Split images are applied to the whole physical drive of the selected disk, here
            // drive 0.
            Assert.Contains(@"dism.exe /Apply-image /ImageFile:/Images/install.sfu /SFUFile:/Images\*.sfu /ApplyDrive:\\.\PhysicalDrive0", Host.CallLog());
        }

        [Fact]
        public void FormatDisk_CleansTheTargetDisk()
        {
            // With FormatTargetDisk=1 and no image storage, the job only formats the disk and
            // stops.
            Main main = Host.NewMain("en-US", "[Setting]\nFormatTargetDisk=1\n");
            Host.Detect(main);
            Host.Job(() => Host.Call(main, "ApplyImageFromSelectedStorageDevice", false));
            // diskpart runs a script at x:\FormatDisk.txt that selects disk 0 and cleans it.
            Assert.Contains("diskpart.exe /s x:\\FormatDisk.txt\nselect disk 0\nclean\n", Host.CallLog());
            Assert.Contains(T("applyImage_formatDisk_yes"), Host.Log(main));
            // btnReCall is enabled again, so the user can start over.
            Assert.True(Host.Ui(() => Host.Control<Button>(main, "btnReCall").Enabled));
        }

        [Fact]
        public void CaptureWim_FromTheButtonAndFromTheFactoryFlagFile()
        {
            using (var root = new RootFs().Dir("Images"))
            {
                // The path of the capture output under the root; it is read and deleted further
                // down.
                string image = root.Track(@"images\Install.wim");
                Main main = Host.NewMain();
                Host.Detect(main);
                // No installed Windows: the capture stops, gives the GUI back and stops the clock.
                Host.Answer(Title, DialogResult.Yes);
                Host.Click(main, "btnCaptureImage");
                Host.WaitForJob(main, T("captureImage_system_no"));
                // The capture's stopwatch, field _stopWath, must be stopped again after the early
                // exit.
                Assert.False(((System.Diagnostics.Stopwatch)Host.Get(main, "_stopWath")).IsRunning);

                // An existing Windows\System32 makes the root pass as an installed system, so the
                // next capture goes ahead.
                root.Dir(@"Windows\System32");
                Host.Answer(Title, DialogResult.Yes);
                Host.Click(main, "btnCaptureImage");
                Host.WaitForJob(main, T("captureImage_complete"));
                // The capture directory is the device "/" followed by ":\", the form that a drive
                // letter takes in Windows PE.
                Assert.Contains(@"dism.exe /Capture-Image /ImageFile:/images\Install.wim /CaptureDir:/:\ /Name:CaptureImage /Compress:fast", Host.CallLog());
                // The captured file carries the name CaptureImage that was passed to dism.
                Assert.Contains("Name : CaptureImage", File.ReadAllText(image));

                File.Delete(image);
                // The Factory flag file makes the apply job run a WIM capture instead of applying,
                // which the log and the new image file show.
                root.File(@"Factory\CaptureNormalImage.txt", "");
                Host.Job(() => Host.Call(main, "ApplyImageFromSelectedStorageDevice", false));
                Assert.Contains(T("applyImage_runCapture"), Host.Log(main));
                Assert.True(File.Exists(image));
            }
        }

        [Fact]
        public void CaptureFfu_CapturesTheWholeDiskWithItsSize()
        {
            using (var root = new RootFs().Dir("Images"))
            {
                string image = root.Track(@"Images\install.FFU");
                // CaptureImageType=FFU switches the capture button from a WIM capture to a capture
                // of the whole disk.
                Main main = Host.NewMain("en-US", "[ImageInfo]\nCaptureImageType=FFU\n");
                Host.Detect(main);
                Host.Answer(Title, DialogResult.Yes);
                Host.Click(main, "btnCaptureImage");
                Host.WaitForJob(main, T("captureImage_system_no"));
                Assert.False(((System.Diagnostics.Stopwatch)Host.Get(main, "_stopWath")).IsRunning);

                root.Dir(@"Windows\System32");
                Host.Answer(Title, DialogResult.Yes);
                Host.Click(main, "btnCaptureImage");
                Host.WaitForJob(main, T("captureImage_complete"));
                // The description passed to dism is the disk size in bytes, the value that an FFU
                // apply later compares with the target disk.
                Assert.Contains(@"dism.exe /Capture-FFU /ImageFile:/Images\install.FFU /CaptureDrive:\\.\physicalDrive0 /Name:Capture_FFU /description:512105932800", Host.CallLog());
                Assert.Contains("Description : 512105932800", File.ReadAllText(image));
            }
        }

        [Fact]
        public void Ghost_BacksUpTheInstalledSystemAndRestoresItOnReCall()
        {
            using (var root = new RootFs().Dir(@"Windows\System32"))
            {
                // The ghost backup is written to the root of the device chosen below.
                string image = root.Track("ghostSystem.wim");
                Main main = Host.NewMain();
                Host.Detect(main);
                // No removable drive here: the root stands for the USB key that ghost mode backs up to.
                Host.Set(null, "SELECTED_IMAGE_STORAGE_DEVICE", "/");
                Host.Answer(Title, DialogResult.Yes);
                Host.Click(main, "btnCaptureImage");
                // The completion log line ends with "->" and the path of the backup file.
                Host.WaitForJob(main, T("captureImage_complete") + "->/ghostSystem.wim");
                Assert.Contains("Name : QUADAREL_GHOST_IMAGE", File.ReadAllText(image));

                Host.Ui(() => Host.Control<Control>(main, "tlpGhost").Enabled = true);
                // rbtnRestore turns btnReCall into a restore of the ghost backup.
                Host.Ui(() => Host.Control<RadioButton>(main, "rbtnRestore").Checked = true);
                Host.Answer(Title, DialogResult.Yes);
                Host.Click(main, "btnReCall");
                Host.WaitForJob(main, T("applyImage_sourceComplete"));
                // The system drive is formatted quickly as NTFS, labelled Windows, before the
                // backup is applied to it.
                Assert.Contains("cmd.exe /c format / /FS:NTFS /v:Windows /Q /y", Host.CallLog());
                // The ghost backup's index 1 is applied to that drive.
                Assert.Contains("dism.exe /Apply-Image /ImageFile:/ghostSystem.wim /ApplyDir:/ /Index:1", Host.CallLog());
                // The boot files are built for the restored system (the drive is / here, C: in Windows PE).
                Assert.Contains(@"cmd.exe /c /\Windows\System32\Bcdboot.exe /\WINDOWS", Host.CallLog());
            }
        }

        [Fact]
        public void ReCall_SearchesTheStorageAgainAndReApplies()
        {
            // Starting with no root file system means InitImageStorageDevice finds no image
            // storage on the first click.
            Main main = Host.NewMain("en-US", "[Setting]\nFormatTargetDisk=1\n");
            // No storage found yet: ReCall gives the GUI back, to be pressed again.
            Host.Answer(Title, DialogResult.Yes);
            Host.Click(main, "btnReCall");
            Host.WaitForJob(main, T("initStorage_noWDS"));
            using (new RootFs().Dir("Images"))
            {
                // After the Images folder appears, a second click finds "/" and runs the job
                // again, here the format job.
                Host.Detect(main);
                Host.Answer(Title, DialogResult.Yes);
                Host.Click(main, "btnReCall");
                Host.WaitForJob(main, T("applyImage_formatDisk_yes"));
                Assert.Contains("ReApply image...", Host.Log(main));
                Assert.Contains(T("initStorage_selected") + "/", Host.Log(main));
            }
        }

        [Fact]
        public void Buttons_RunCmdShutdownAndReboot()
        {
            Main main = Host.NewMain();
            // btnRunCmd starts cmd.exe with no arguments in the background, so the test waits
            // until the call shows up in the log.
            Host.Click(main, "btnRunCmd");
            Host.WaitFor(() => Host.CallLog().Contains("cmd.exe\n"));
            Host.Answer(Title, DialogResult.Yes);
            Host.Click(main, "btnShutdown");
            // Shutdown is checked right after the click, so that call has already run by the time
            // the click returns.
            Assert.Contains("cmd.exe /c wpeutil shutdown", Host.CallLog());
            Host.Answer(Title, DialogResult.Yes);
            Host.Click(main, "btnReboot");
            // Reboot ends the program.
            Host.WaitForExit(main);
        }
    }
}

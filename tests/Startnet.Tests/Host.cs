using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Startnet.Tests
{
    /// <summary>
    /// Runs Startnet as Windows PE runs it here: the stand-ins of stubs/ first on PATH, SystemDrive X:,
    /// a stand-in machine copied into a temporary folder, and one UI thread with a message loop for the forms.
    /// </summary>
    public static class Host
    {
        public static readonly string Root = FindRoot();
        public static readonly string Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "startnet-" + Path.GetRandomFileName())).FullName;
        public static readonly string Machine = Path.Combine(Temp, "machine");
        public static readonly string Calls = Path.Combine(Temp, "calls.log");
        private static Control ui;
        private static Thread uiThread;

        static Host()
        {
            CopyTree(Path.Combine(Root, "stubs", "machine"), Machine);
            // ':' is the Unix PATH separator. Putting stubs first lets its programs shadow real
            // ones of the same name.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("STARTNET_MACHINE", Machine);
            Environment.SetEnvironmentVariable("STARTNET_CALLS", Calls);
            Environment.SetEnvironmentVariable("SystemDrive", "X:");
            // No X input method: Mono's X11 driver races it when a window opens off the thread that reads X events.
            Environment.SetEnvironmentVariable("MONO_WINFORMS_XIM_STYLE", "disabled");
            // Relative paths used by the program resolve inside the temporary folder.
            Environment.CurrentDirectory = Temp;
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                // GetDirectoryName of a path ending in '/' returns the same folder, so the trim is
                // needed for every step to move up. If no parent holds stubs, the walk reaches the
                // root, gets null, and Path.Combine throws.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        private static void CopyTree(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // The relative part starts after source plus one separator, so source must not end
                // in a separator. "/r/stubs/machine/a/b.txt" gives "a/b.txt".
                string to = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to, true);
            }
        }

        /// <summary>Runs f on the UI thread, starting a new one when Application.Exit ended the last.</summary>
        public static T Ui<T>(Func<T> f)
        {
            if (uiThread == null || !uiThread.IsAlive)
            {
                var ready = new ManualResetEvent(false);
                // Reading Handle creates the window on this thread, so Invoke has a thread to run
                // on. ready is set only after that, so no Invoke can come first. Application.Run
                // without a form loops until Application.Exit.
                uiThread = new Thread(() => { ui = new Control(); var h = ui.Handle; ready.Set(); Application.Run(); });
                uiThread.SetApartmentState(ApartmentState.STA);
                // A background thread does not keep the test process alive.
                uiThread.IsBackground = true;
                uiThread.Start();
                ready.WaitOne();
            }
            return (T)ui.Invoke(f);
        }

        /// <summary>A shown Main in the given language with its texts set, its ini at a fresh path of the temporary folder; Main_Load's worker is left to the tests.</summary>
        public static Main NewMain(string lang = "en-US", string ini = "")
        {
            string iniFile = Path.Combine(Temp, Path.GetRandomFileName() + ".ini");
            File.WriteAllText(iniFile, ini);
            Main.USER_INTERFACE_FILE_PATH = iniFile;
            File.WriteAllText(Calls, "");
            // Main's static fields outlive each form. Every writable string or value-type field is
            // reset to "" or its default, but literal and readonly fields cannot be set. Reference
            // fields other than strings are left as they are.
            foreach (FieldInfo field in typeof(Main).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                bool plain = field.FieldType == typeof(string) || field.FieldType.IsValueType;
                // DISMCOMMAND is set just below and USER_INTERFACE_FILE_PATH just above;
                // CURRENTDIR keeps its value.
                if (plain && !field.IsLiteral && !field.IsInitOnly && !new[] { "CURRENTDIR", "DISMCOMMAND", "USER_INTERFACE_FILE_PATH" }.Contains(field.Name))
                {
                    field.SetValue(null, field.FieldType == typeof(string) ? string.Empty : Activator.CreateInstance(field.FieldType));
                }
            }
            // Set after the reset, which would otherwise blank it.
            Set(null, "BIOS_VENDOR", "other");
            Main.DISMCOMMAND = "dism.exe";
            return Ui(() =>
            {
                // One window at a time, and no clock: Mono's forms do not bear other threads' calls well.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    form.Close();
                }
                var main = new Main(lang);
                ((System.Timers.Timer)Get(main, "_timer")).Stop();
                // Delegates compare by target and method, so a fresh delegate for the same
                // instance method removes the subscribed handler. This requires Main_Load to be an
                // instance method with the EventHandler signature.
                main.Load -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), main, "Main_Load");
                main.Show();
                // Main_Load no longer runs, so the GUI setup it performs is called by hand.
                Call(main, "InitGUI");
                // Hidden, with its handles kept, so that nothing paints: the program's workers still read controls (texts, checks),
                // and under Mono these share GDI+ and the control lists with the thread that paints.
                main.Hide();
                return main;
            });
        }

        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            // Picks the first method with this name and parameter count; parameter types are not
            // checked. A Type as target calls a static method.
            var m = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .First(x => x.Name == method && x.GetParameters().Length == args.Length);
            try
            {
                return m.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException ex)
            {
                // Unwrapping lets tests see the program's own exception, though rethrowing it
                // gives it a new stack trace.
                throw ex.InnerException;
            }
        }

        /// <summary>Runs a job on a worker thread, as the program does, and waits for it.</summary>
        public static void Job(Action job, int seconds = 60)
        {
            // Errors are captured and asserted on the test thread, because an exception left
            // unhandled on a worker thread would end the process.
            Exception error = null;
            var worker = new Thread(() =>
            {
                try
                {
                    job();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            worker.Start();
            // On timeout the worker keeps running; only the test fails.
            Assert.True(worker.Join(seconds * 1000), "the job did not end");
            Assert.Null(error);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            // Polls every 100 ms. The condition is checked once more after the loop, so only the
            // final state decides.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition(), "timed out");
        }

        /// <summary>Waits for text in the log of a job that a button started, then for its worker to give the GUI back: it is done before the next test.</summary>
        public static void WaitForJob(Main main, string text)
        {
            WaitFor(() => Log(main).Contains(text));
            // btnReCall turning enabled is taken as the sign that the worker has finished.
            WaitFor(() => Ui(() => Control<Button>(main, "btnReCall").Enabled));
        }

        /// <summary>The text of a stand-in image: the lines of dism's /Get-ImageInfo.</summary>
        public static string Image(string name, string description, string arch = "x64")
        {
            return "Index : 1\nName : " + name + "\nDescription : " + description + "\nSize : 16,123,456,789 bytes\nArchitecture : " + arch
                + "\nVersion : 10.0.22621\nEdition : Professional\nLanguages :\n        en-US (Default)\n";
        }

        public static FieldInfo Field(string name)
        {
            // An unknown name gives null, so Get, Set and Control throw NullReferenceException.
            return typeof(Main).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public static object Get(object main, string name)
        {
            return Field(name).GetValue(main);
        }

        public static void Set(object main, string name, object value)
        {
            Field(name).SetValue(main, value);
        }

        public static T Control<T>(Main main, string name) where T : Control
        {
            return (T)Field(name).GetValue(main);
        }

        public static string Log(Main main)
        {
            return Ui(() => Control<RichTextBox>(main, "rbLog").Text);
        }

        public static string CallLog()
        {
            return File.Exists(Calls) ? File.ReadAllText(Calls) : string.Empty;
        }

        public static string Text(string lang, string key)
        {
            return new System.Resources.ResourceManager("Startnet.languages." + lang, typeof(Main).Assembly).GetString(key);
        }

        /// <summary>Answers the next message box titled title with result, from another thread; the event is set once answered.</summary>
        public static ManualResetEvent Answer(string title, DialogResult result)
        {
            var answered = new ManualResetEvent(false);
            new Thread(() =>
            {
                // Up to 300 polls of 100 ms each, about 30 seconds. WaitOne serves as the pause
                // and ends the loop once the box is answered.
                for (int i = 0; i < 300 && !answered.WaitOne(100); i++)
                {
                    Form box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.GetType().Name == "MessageBoxForm"));
                    if (box != null)
                    {
                        // Setting DialogResult on a modal form closes it and makes ShowDialog
                        // return that result.
                        box.Invoke(new Action(() => box.DialogResult = result));
                        answered.Set();
                    }
                }
            }) { IsBackground = true }.Start();
            return answered;
        }

        /// <summary>Main_Load's worker up to the storage search: BIOS, built-in disks, ini -> GUI, image storage.</summary>
        public static void Detect(Main main)
        {
            Job(() =>
            {
                Call(main, "InitBios");
                Call(main, "InitBuiltInDisk");
                Call(main, "InitGuiValueFromIni", Main.USER_INTERFACE_FILE_PATH, true);
                Call(main, "InitImageStorageDevice", true, true);
            });
        }

        /// <summary>
        /// Waits until Application.Exit has closed main. When the exit came from the UI thread its loop ends; when it came
        /// from a worker, Mono quits the worker's queue and leaves the UI loop running: it is left, and the next form gets a new one.
        /// </summary>
        public static void WaitForExit(Main main)
        {
            WaitFor(() => main.IsDisposed);
            // The join result is ignored. Clearing the field makes the next Ui call start a new
            // thread even if the old loop still runs.
            uiThread.Join(5000);
            uiThread = null;
        }

        public static void Click(Main main, string button)
        {
            // PerformClick does nothing on a hidden button: OnClick raises Click as a pressed button does.
            Ui(() => Call(Control<Button>(main, button), "OnClick", EventArgs.Empty));
        }
    }

    /// <summary>
    /// Files and folders at the file system root, the only drive that Mono lists on Linux (the stand-in USB key
    /// is /Images, an installed Windows is /Windows\System32); removed at the end, a present /Images set aside meanwhile.
    /// </summary>
    public sealed class RootFs : IDisposable
    {
        private const string Aside = "/Images.startnet-tests";
        private readonly List<string> made = new List<string>();

        /// <summary>
        /// The aside path must not exist already, or Move throws.
        /// </summary>
        public RootFs()
        {
            if (Directory.Exists("/Images"))
            {
                Directory.Move("/Images", Aside);
            }
        }

        public RootFs Dir(string name)
        {
            Directory.CreateDirectory(Track(name));
            return this;
        }

        public RootFs File(string name, string text)
        {
            System.IO.File.WriteAllText(Track(name), text);
            return this;
        }

        public string Track(string name)
        {
            // Newest first, so Dispose removes children before their parents. File.Delete below
            // then never meets a folder that is already gone.
            made.Insert(0, "/" + name);
            return "/" + name;
        }

        public void Dispose()
        {
            foreach (string path in made)
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                // Also runs for folders just deleted; File.Delete does not throw for a missing
                // file whose folder exists.
                System.IO.File.Delete(path);
            }
            if (Directory.Exists(Aside))
            {
                // Restored after the tracked paths are gone, so an /Images folder made by a test
                // does not block the move.
                Directory.Move(Aside, "/Images");
            }
        }
    }
}

using System;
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
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("STARTNET_MACHINE", Machine);
            Environment.SetEnvironmentVariable("STARTNET_CALLS", Calls);
            Environment.SetEnvironmentVariable("SystemDrive", "X:");
            Environment.CurrentDirectory = Temp;
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        private static void CopyTree(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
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
                uiThread = new Thread(() => { ui = new Control(); var h = ui.Handle; ready.Set(); Application.Run(); });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.IsBackground = true;
                uiThread.Start();
                ready.WaitOne();
            }
            return (T)ui.Invoke(f);
        }

        /// <summary>A shown Main in the given language, its ini at a fresh path of the temporary folder.</summary>
        public static Main NewMain(string lang = "en-US", string ini = "")
        {
            string iniFile = Path.Combine(Temp, Path.GetRandomFileName() + ".ini");
            File.WriteAllText(iniFile, ini);
            Main.USER_INTERFACE_FILE_PATH = iniFile;
            File.WriteAllText(Calls, "");
            return Ui(() =>
            {
                var main = new Main(lang);
                main.Load -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), main, "Main_Load");
                main.Show();
                return main;
            });
        }

        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var m = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .First(x => x.Name == method && x.GetParameters().Length == args.Length);
            try
            {
                return m.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>Runs a job on a worker thread, as the program does, and waits for it.</summary>
        public static void Job(Action job, int seconds = 60)
        {
            var worker = new Thread(() => job());
            worker.Start();
            Assert.True(worker.Join(seconds * 1000), "the job did not end");
        }

        public static FieldInfo Field(string name)
        {
            return typeof(Main).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public static object Get(object main, string name)
        {
            object value = Field(name).GetValue(main);
            return value is Control control ? control : value;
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

        /// <summary>Answers the next message box titled title with result, from another thread.</summary>
        public static void Answer(string title, DialogResult result)
        {
            new Thread(() =>
            {
                for (int i = 0; i < 300; i++)
                {
                    Thread.Sleep(100);
                    Form box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.GetType().Name == "MessageBoxForm"));
                    if (box != null)
                    {
                        box.Invoke(new Action(() => box.DialogResult = result));
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
        }
    }
}

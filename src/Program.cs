/*
 * Runs the Windows Forms UI only when the process already holds the Administrator role; otherwise
 * it relaunches its own executable with the same arguments through the "runas" verb and exits. On
 * the elevated path it picks a supported UI culture, sets it as the default for new threads, and
 * passes that name to the Main form. Any exception is silently swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using System.Globalization;
using Startnet;

namespace Startnet
{
    static class Program
    {
        public static readonly List<string> SYSLANG = new List<string> { "zh-CN", "en-US", "ru-RU", "de-DE", "ja-JP", "ko-KR" }; // 支持的UI语言，不在列表中则使用简体中文

        /// <summary>
        /// 应用程序的主入口点
        /// </summary>
        [STAThread]
        static void Main(string[] Args)
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent(); // 获取Windows身份
            Application.EnableVisualStyles(); // 启用视觉样式

            WindowsPrincipal principal = new WindowsPrincipal(identity);
            try
            {
                if (principal.IsInRole(WindowsBuiltInRole.Administrator)) // 如果是管理员...
                {
                    string sLang = CultureInfo.CurrentCulture.Name; // 获取区域语言信息...
                    // Example: "fr-FR" is not in SYSLANG, so sLang becomes "zh-CN".
                    sLang = SYSLANG.Contains(sLang) ? sLang : "zh-CN"; // 判定列表是否存在，不存在就初始化简体中文UI

                    CultureInfo cultureInfo = new CultureInfo(sLang); // 设置Localisation,根据数组设置加载对应语言资源
                    // Only the defaults for threads created later are changed.
                    if (Thread.CurrentThread.CurrentUICulture.Name != sLang)
                    {
                        CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
                        CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
                    }

                    Application.EnableVisualStyles();

                    Application.Run(new Main(sLang)); // 运行WinForm
                }
                else // 否则，以管理员权限重新启动
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = Application.ExecutablePath;
                    startInfo.Arguments = String.Join(" ", Args);
                    startInfo.Verb = "runas"; // 请求权限
                    // If the user declines the elevation prompt, Process.Start throws, and the
                    // empty catch ends the program.
                    Process.Start(startInfo);

                    Application.Exit();
                }
            }
            catch { };
        }
    }
}

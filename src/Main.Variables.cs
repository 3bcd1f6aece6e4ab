using System;
using System.Windows.Forms;
using System.Management;
using System.Runtime;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO.Compression;

namespace Startnet
{
    public partial class Main : Form
    {
        private void TlpMain_Paint(object sender, PaintEventArgs e)
        {
        }

        #region 启动变量

        /// <summary>
        /// 当前Main实例引用
        /// </summary>
        public static Main pMain = null;

        private static bool ISRUNNING = false;
        private static bool IsRunIniLog = false;
        /// <summary>
        /// DEBUG 命令行不自动重启,直接停留于命令行,报错不退回重新显示菜单
        /// </summary>
        public static bool DEBUG = false;

        /// <summary>
        /// 应用程序启动的路径
        /// </summary>
        public static string CURRENTDIR = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Dism执行程序路径,相对路径基于CURRENTDIR
        /// </summary>
        public static string DISMCOMMAND = "dism.exe";

        /// <summary>
        /// Startnet.ini文件完整路径
        /// </summary>
        public static string USER_INTERFACE_FILE_PATH = CURRENTDIR + "Startnet.ini";

        /// <summary>
        /// BIOS VENDER - ami,award,dell,phoenix
        /// </summary>
        private static string BIOS_VENDOR = "other";

        /// <summary>
        /// 备份分区：分区号，目标映像:用于捕获操作检测，备份分区：文件，备份任务通过该属性获取目标映像完整路径
        /// </summary> 
        private static string SELECTED_IMAGE_STORAGE_DEVICE = string.Empty;

        /// <summary>
        /// 是否启动自USB, 用于排除启动映像所在设备开发捕获分区
        /// </summary>
        private static bool IS_BOOT_FROM_USBKEY = false;

        /// <summary>
        /// 安装分区：分区号，源映像 -初始化硬盘列表，安装任务通过SELECTED_DISK进行安装的分区表操作
        /// </summary>
        private static string SELECTED_DISK = string.Empty;

        /// <summary>
        /// 安装分区：遍历用户定义的Disk(5|{Boot}-1:F:y,2:C:y,3:d:y,4:z:y,5:x:y,6:M:y)取第一个可用分区,也用于默认选择可用分区
        /// </summary>
        private static string USER_DEFINED_DISK = string.Empty;

        /// <summary>
        /// 分区数量 用于判定分区是否低于4个，低于则引导分区安装DD镜像，第一分区会被安装，导致系统启动不成功，CUR2,CUR5下选择有用分区进行安装
        /// </summary>
        private static int SELECT_DISK_PAR_COUNT = 0;

        /// <summary>
        /// eMMC TYPE:用于生成硬盘列表用于捕获（初始化）
        /// </summary>
        private static string Index_eMMC = string.Empty;

        /// <summary>
        /// eMMC PAR COUNT:用于生成硬盘列表用于捕获（初始化）
        /// </summary>
        private static int ParCount_eMMC = 0;

        /// <summary>
        /// SSD TYPE:用于生成硬盘列表用于捕获（初始化）
        /// </summary>
        private static string Index_SSD = string.Empty;

        /// <summary>
        /// SSD PAR COUNT:用于生成硬盘列表用于捕获（初始化）
        /// </summary>
        private static int ParCount_SSD = 0;

        /// <summary>
        /// IDE TYPE:用于生成硬盘列表用于捕获（初始化）
        /// </summary>
        private static string Index_IDE = string.Empty;

        /// <summary>
        /// IDE PAR COUNT:用于生成硬盘列表用于捕获（初始化）
        /// </summary>
        private static int ParCount_IDE = 0; 
        
        /// <summary>
        /// 目标映像存放完整路径
        /// </summary>
        private static string TARGET_IMAGE_PATH = string.Empty;

        /// <summary>
        /// 目标映像存放文件名称
        /// </summary>
        private static string TARGET_IMAGE_FILE = string.Empty;

        /// <summary>
        /// 核心参数：映像捕获参数
        /// </summary>
        private static string IMAGE_CAPTURE_ARGS = string.Empty;

        /// <summary>
        /// 核心参数：映像应用参数
        /// </summary>
        private static string IMAGE_APPLY_ARGS = string.Empty;

        /// <summary>
        /// 当前系统部分程序适配 Win10 1809
        /// </summary>
        private static string TARGET_IMAGE_VERSION_FLAG = string.Empty;

        /// <summary>
        /// 目标映像大小，用于检测分区大小是否匹配源映像
        /// </summary>
        private static long TARGET_IMAGE_SIZE = 0L;

        /// <summary>
        /// 目标映像, 源映像分区大小，目标分区大小，用于比较大小是否超过体积，并决定是否提交操作
        /// </summary>
        public static long TARGET_IMAGE_DISK_SIZE_L = 0L, TARGET_DISK_SIZE_L = 0L;

        /// <summary>
        /// 目标映像描述，在安装前将把此项写入命令行题目供用户识别
        /// </summary>
        public static string TARGET_IMAGE_DESCRIPTION = string.Empty;

        /// <summary>
        /// 目标映像类型
        /// </summary>
        private static Utils.ImageType TARGET_IMAGE_TYPE = Utils.ImageType.NONE;

        /// <summary>
        /// SWM 分卷文件 映像名
        /// </summary>
        private static string SWMFILE_SUB_FILE = string.Empty;

        /// <summary>
        /// SFU 分割文件 映像名
        /// </summary>
        private static string SFUFILE_SUB_FILE = string.Empty;

        /// <summary>
        /// 确定目标映像是否是源映像,从而确定是否启用特殊方法处理 用于在部署前处理部分操作
        /// </summary>
        private static bool IS_SOURCE_IMAGE = false;

        /// <summary>
        /// 是否是WIMBOOT映像 用于安装时优先采用全量模式
        /// </summary>
        private static bool IS_WIMBOOT_IMAGE = false;

        /// <summary>
        /// 映像默认语言 用于初始化可定制参数
        /// </summary>
        private static string IMAGE_DEFAULT_LANGUAGE = string.Empty;

        /// <summary>
        /// 存放REAGENT.XML的分区是否存在
        /// </summary>
        private static bool IS_EXIST_RE_FILE = false;

        /// <summary>
        /// 映像备份到分区的号码
        /// </summary>
        private static string TARGET_RE_FILE = string.Empty;

        /// <summary> 
        /// 映像备份到分区的大小
        /// </summary>
        private static long TARGET_RE_SIZE = 0L;

        /// <summary>
        /// 系统盘分区大小
        /// </summary>
        private static long PBR_PARTITON_SIZE = 0L;

        /// <summary>
        /// 是否备份恢复环境分区
        /// </summary>
        private static bool BACKUP_PBR_SWITCH = false;

        /// <summary>
        /// 引导完成后的操作解析
        /// </summary>
        private static string AfterApplyReleaseAction = string.Empty;

        #endregion
    }
}

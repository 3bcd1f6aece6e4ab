/*
 * Static file-system helpers: a managed ini reader that scans the file line by line, a directory
 * listing filtered by extension, a recursive copy and a delete that report success as a bool, and
 * two small queries on folder contents and file size. Copy and Delete catch every exception, print
 * it to the console and return false, so callers learn of failures only through the return value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RentaTo
{
    public class FileNet
    {
        /// <summary>
        /// 读取ini文件中的值（托管实现，不依赖kernel32）
        /// </summary>
        /// <param name="section">节名称，不区分大小写</param>
        /// <param name="key">键名称，不区分大小写</param>
        /// <param name="defaultValue">文件、节或键不存在时返回的默认值</param>
        /// <param name="iniFilePath">ini文件路径</param>
        /// <returns>键值（去除首尾空格，可为空）或默认值</returns>
        public static string ReadIniData(string section, string key, string defaultValue, string iniFilePath)
        {
            // A missing file yields the default rather than an exception.
            if (!File.Exists(iniFilePath))
                return defaultValue;
            // Key lines before any header are never matched, and a section that appears twice is
            // searched in both of its blocks.
            bool inSection = false;
            foreach (string rawLine in File.ReadAllLines(iniFilePath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The name between the brackets is trimmed, so "[ Setting ]" matches
                    // "setting"; any other header switches matching off until the wanted one
                    // recurs.
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int split = line.IndexOf('=');
                // Only ';' marks a comment, and lines without '=' are skipped.
                if (!inSection || line.StartsWith(";") || split < 0)
                    continue;
                // The first '=' splits key from value, so a value may contain '='. For "TargetDisk
                // =  SSD" the split is at index 11, the key trims to "TargetDisk" and the value to
                // "SSD". The first matching key wins, and an empty value returns "" rather than
                // the default.
                if (string.Equals(line.Substring(0, split).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(split + 1).Trim();
            }
            return defaultValue;
        }

        /// <summary>
        /// 列出目录中指定扩展名的文件
        /// </summary>
        /// <param name="dir">目录</param>
        /// <param name="extension">扩展名，如".wim"，不区分大小写</param>
        /// <param name="recursive">是否包含子目录</param>
        /// <param name="excludeFileName">排除的文件名，不区分大小写，可为null</param>
        /// <returns>文件完整路径列表，目录不存在时为空列表</returns>
        public static List<string> MapFiles(string dir, string extension, bool recursive, string excludeFileName)
        {
            if (!Directory.Exists(dir))
                return new List<string>();
            // Path.GetExtension gives only the last extension with its dot, so "x.tar.wim" matches
            // ".wim" and "wim" without a dot matches nothing. The excluded name is compared with
            // the bare file name, so it drops matches in every subfolder; null excludes nothing.
            return Directory.GetFiles(dir, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(f => string.Equals(Path.GetExtension(f), extension, StringComparison.OrdinalIgnoreCase))
                .Where(f => !string.Equals(Path.GetFileName(f), excludeFileName, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// 复制目录（含子目录）或文件，覆盖已存在的文件
        /// </summary>
        /// <param name="source">源目录或文件</param>
        /// <param name="destination">目标目录；isFileToFile为true时为目标文件</param>
        /// <param name="excludeList">跳过的文件或目录名（调用方均传空）</param>
        /// <param name="isDirectory">源是目录（源为已存在的目录时亦按目录复制）</param>
        /// <param name="isFileToFile">源文件复制为目标文件名</param>
        /// <returns>true或者false</returns>
        public static bool Copy(string source, string destination, string excludeList, bool isDirectory = false, bool isFileToFile = false)
        {
            try
            {
                // An existing source folder takes this branch even when isDirectory is false; with
                // isDirectory true and no such folder, enumeration throws after destination has
                // been created.
                if (isDirectory || Directory.Exists(source))
                {
                    Directory.CreateDirectory(destination);
                    // The contents go straight into destination, not into a subfolder named after
                    // the source.
                    foreach (string entry in Directory.GetFileSystemEntries(source))
                    {
                        string name = Path.GetFileName(entry);
                        bool copied = Directory.Exists(entry)
                            ? Copy(entry, Path.Combine(destination, name), excludeList, true, false)
                            : Copy(entry, Path.Combine(destination, name), excludeList, false, true);
                        // The first failure ends the copy; entries already copied stay.
                        if (!copied)
                            return false;
                    }
                    return true;
                }
                // Without isFileToFile, destination is a folder that receives the file under its
                // own name.
                string target = isFileToFile ? destination : Path.Combine(destination, Path.GetFileName(source));
                string targetDir = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(targetDir))
                    Directory.CreateDirectory(targetDir);
                File.Copy(source, target, true);
                return File.Exists(target);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR<FileNet.Copy>:{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 删除目录（含子目录）或文件
        /// </summary>
        /// <param name="path">目录或文件路径</param>
        /// <param name="excludeList">保留的文件或目录名（调用方均传空）</param>
        /// <param name="isDirectory">是否是目录</param>
        /// <returns>删除后不存在返回true</returns>
        public static bool Delete(string path, string excludeList, bool isDirectory)
        {
            try
            {
                if (isDirectory)
                {
                    // A folder that is already absent counts as deleted.
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                    return !Directory.Exists(path);
                }
                // File.Delete refuses read-only files, so the attributes are reset first.
                if (File.Exists(path))
                    File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return !File.Exists(path);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR<FileNet.Delete>:{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 目录是否为空
        /// </summary>
        public static bool IsDirectoryEmpty(string dir)
        {
            // Any stops at the first entry; a missing folder throws instead of returning true.
            return !Directory.EnumerateFileSystemEntries(dir).Any();
        }

        /// <summary>
        /// 文件大小（MB）
        /// </summary>
        public static long GetFileMBSize(string file)
        {
            // Integer division by 1048576 truncates: a 1,572,864-byte file reports 1, and any file
            // under that size divided down reports 0 below 1048576 bytes.
            return new FileInfo(file).Length / 1048576;
        }
    }
}

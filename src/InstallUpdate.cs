/*
 * Applies a downloaded update package. Load reads UpdateList.xml from the Update\<version> folder
 * under the startup directory and records the entry-point executable. It then passes every file in
 * that folder to ReplaceFile, which kills running processes named after the entry point, copies
 * each listed file into the target folder, deletes the package and calls StartupProgram.
 * StartupProgram starts the entry point and ends the current process. The static fields carry
 * state between these steps, so Load runs first, and OverwritePath must be set before Load to
 * change where files go.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using System.IO;
using System.Threading;
using System.Diagnostics;
namespace UpdateCopier
{
    public class InstallUpdate
    {
        /// <summary>
        /// Used only when it is non-empty and names an existing folder; otherwise files go to the
        /// startup directory.
        /// </summary>
        public static string OverwritePath;
        /// <summary>
        /// Set by Load; ReplaceFile looks up Files/File entries in it, so it must be loaded before
        /// ReplaceFile runs.
        /// </summary>
        public static XElement UpdateElement = null;
        /// <summary>
        /// Entry-point file name, e.g. "App.exe", used both to find processes to kill and to choose
        /// the program to restart.
        /// </summary>
        public static string MainAppExe = "";
       /// <summary>
        /// 当前升级包版本
        /// </summary>
        public static string Version { get; set; }

        /// <summary>
        /// 加载升级包
        /// </summary>
        /// <param name="_Version"></param>
        public static void Load(string _Version)
        {
            try
            {
                string path = Application.StartupPath + "\\Update\\";
                Version = _Version;
                string TempPath = path + _Version;



                // With version "1.0" this reads "...\Update\1.0/UpdateList.xml"; a missing or
                // malformed file throws into the catch below.
                UpdateElement = XElement.Load(CombineUrl(TempPath, "UpdateList.xml"));
                if (null != UpdateElement)
                {
                    // First() throws when no EntryPoint element exists, which ends the update
                    // through the catch.
                    MainAppExe = UpdateElement.Elements("Application").Elements("EntryPoint").First().Value; //启动程序
                    // The package folder serves as both arguments: its files are the sources, and
                    // its path is stripped from each one to form the name looked up in the list.
                    ReplaceFile(TempPath, TempPath);
                }
                else
                {
                    MessageBox.Show("更新配置文件不存在!");
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("更新失败！错误消息：" + ex.Message, "提示");
            }
        }

        #region 文件操作，可能文件被锁定
        /// <summary>
        /// 替换文件
        /// </summary>
        /// <param name="fileName">临时解压文件夹</param>
        /// <param name="tempPath">备份文件夹</param>
        public static void ReplaceFile(string fileName, string tempPath)
        {
            try
            {
                if (File.Exists(fileName))
                    File.Delete(fileName);

                // Subfolders are included, so a nested file gets a relative name like "sub\a.dll".
                string[] files = Directory.GetFiles(tempPath, "*", SearchOption.AllDirectories);


                ReplaceFile(fileName, files);
            }
            catch
            { }
        }


        /// <summary>
        /// 替换文件
        /// </summary>
        /// <param name="tempPath">临时解压文件夹</param>
        /// <param name="files">待替换的文件</param>
        public static void ReplaceFile(string tempPath, IEnumerable<string> files)
        {
            try
            {

                // "App.exe" becomes "App", because ProcessName has no extension; a name without a
                // dot makes LastIndexOf return -1 and Substring throw.
                string exeName = MainAppExe.Substring(0, MainAppExe.LastIndexOf("."));
                Process[] currentProcess = Process.GetProcesses();

                // Each pass kills one matching process, waits five seconds and takes a fresh
                // snapshot, and the loop repeats until no process of that name remains, so its
                // files are free to overwrite.
                while (currentProcess.Any(p => p.ProcessName == exeName))
                {




                    Process process = currentProcess.FirstOrDefault(p => p.ProcessName == exeName);
                    if (process != null)
                    {
                        try
                        {  //释放线程
                            for (int i = 0; i < process.Threads.Count; i++)
                            {
                                process.Threads[i]?.Dispose();
                            }
                            process.Kill();
                        }
                        catch
                        { }
                        Thread.Sleep(5000); //5秒钟
                        currentProcess = Process.GetProcesses();
                    }
                }


                string path = null;
                if (!string.IsNullOrEmpty(OverwritePath) && Directory.Exists(OverwritePath))
                {
                    path = OverwritePath;
                    //覆盖指定目录
                }
                else
                {
                    path = Application.StartupPath;
                    //覆盖当前目录
                }




                foreach (string fileName in files)
                {

                    // A file at "<tempPath>\sub\a.dll" becomes "sub\a.dll" ("sub/a.dll" under Mono, which
                    // joins with "/"), which must match the Name attribute exactly, case included.
                    string relativePath = fileName.Replace(tempPath + Path.DirectorySeparatorChar, ""); //相对路径
                    // A file that the list does not name, such as a list that leaves itself out,
                    // is not copied.
                    var targetNode = UpdateElement.Elements("Files").Elements("File").FirstOrDefault(c => c.Attribute("Name").Value.Equals(relativePath));
                    if (targetNode == null)
                    {
                        continue;
                    }

                    string rPath = (string)targetNode.Attribute("RelativePath"); //向下面的路径导出

                    // RelativePath is appended with no separator, so it needs a leading one:
                    // "C:\App" + "\lib\a.dll" gives "C:\App\lib\a.dll". Without the attribute, the
                    // file keeps its package layout, e.g. "C:\App\sub\a.dll".
                    string newFile = (rPath != null ? path + rPath : path + "\\" + relativePath);

                    // Entries that resolve outside the target, such as "..\x.dll", are skipped.
                    if (!IsInsideFolder(path, newFile))
                    {
                        continue;
                    }

                    //相对路径不存在就创建
                    if (!Directory.Exists(Path.GetDirectoryName(newFile)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(newFile));

                    }
                    //文件存在替换
                    if (File.Exists(fileName))
                    {
                        File.Copy(fileName, newFile, true);
                    }
                }



                if (!string.IsNullOrEmpty(MainAppExe))
                {
                    // On success StartupProgram ends this process, so the package folder must be
                    // removed before it is called.
                    Directory.Delete(tempPath, true);
                    StartupProgram(path); //启动程序  
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("替换文件失败！错误消息：" + ex.Message, "提示");
            }
        }

        /// <summary> 
        /// 连接URL，用于拼凑策略文件路径和临时缓存路径。
        /// </summary> 
        public static string CombineUrl(string path, string fileName)
        {
            if (!path.EndsWith("/"))
            {
                path += "/";
            }
            fileName = fileName.Replace("\\", "/");
            return path + fileName;
        }

        /// <summary>
        /// 启动主程序
        /// </summary>
        /// <param name="path">覆盖的目录</param>
        public static void StartupProgram(string path)
        {
            try
            {
                string exePath = path + "\\" + MainAppExe;
                // The entry point must resolve inside the target folder before it is started.
                if (!IsInsideFolder(path, exePath))
                {
                    throw new InvalidOperationException("启动程序路径无效：" + MainAppExe);
                }
                System.Diagnostics.Process.Start(exePath);
                // This ends the updater at once; if starting fails, the message is shown and the
                // updater keeps running.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动程序失败！错误消息：" + ex.Message, "提示");
            }
        }

        private static bool IsInsideFolder(string baseFolder, string target)
        {
            // Trailing separators are trimmed and exactly one is added, so "C:\App" becomes
            // "C:\App\" and "C:\App2\x.dll" does not match; GetFullPath resolves ".." first.
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(target);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        #endregion
    }
}

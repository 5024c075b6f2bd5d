/*
 * Passes the first argument to InstallUpdate.Load, first setting InstallUpdate.OverwritePath from
 * the second if given; no arguments does nothing.
 */
using System;
namespace UpdateCopier
{
    static class Program
    {
        /// <summary>
        /// UpdateCopier.exe 版本 [覆盖目录]
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
                return;
            if (args.Length > 1)
                InstallUpdate.OverwritePath = args[1]; //覆盖指定目录
            InstallUpdate.Load(args[0]);
        }
    }
}

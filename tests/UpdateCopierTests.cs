using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace UpdateCopier.Tests
{
    // Each test runs the built UpdateCopier.exe under Mono, as the README starts it, in an
    // application folder of its own. The tests of one class run one after another, so a
    // dialog or a process named Main belongs to the running test.
    public class UpdateCopierTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "updatecopier-" + Guid.NewGuid().ToString("N"));
        readonly string app;
        Process updater;

        public UpdateCopierTests()
        {
            app = Path.Combine(root, "app");
            Directory.CreateDirectory(app);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "UpdateCopier.exe"), Path.Combine(app, "UpdateCopier.exe"));
        }

        public void Dispose()
        {
            if (updater != null && !updater.HasExited)
                updater.Kill();
            Directory.Delete(root, true);
        }

        string Write(string path, string text)
        {
            string full = Path.Combine(app, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        void Run(params string[] args)
        {
            var info = new ProcessStartInfo("mono") { WorkingDirectory = app };
            info.ArgumentList.Add("UpdateCopier.exe");
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["MONO_IOMAP"] = "all";
            updater = Process.Start(info);
        }

        // True once a window captioned 提示 is on the display.
        static bool DialogShown()
        {
            for (int i = 0; i < 60; i++)
            {
                var xwininfo = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { RedirectStandardOutput = true });
                string windows = xwininfo.StandardOutput.ReadToEnd();
                xwininfo.WaitForExit();
                if (windows.Contains("\"提示\""))
                    return true;
                Thread.Sleep(500);
            }
            return false;
        }

        string Tree() => string.Join("\n", Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .OrderBy(f => f, StringComparer.Ordinal).Select(f => f + "=" + File.ReadAllText(f)));

        [Fact]
        public void MissingListShowsUpdateFailedAndChangesNothing()
        {
            Write("a.dll", "old");
            Write("Update/1.0/a.dll", "new");
            string before = Tree();

            Run("1.0");

            Assert.True(DialogShown());
            Assert.Equal(before, Tree());
        }
    }
}

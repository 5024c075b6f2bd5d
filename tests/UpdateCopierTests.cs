/*
 * Black-box tests of the updater as a separate process. Each test builds an Update/1.0 package and
 * marker scripts with Package and Script, starts the updater with Run, then judges the result only
 * from the file system and from windows found with xwininfo and answered with xdotool.
 * DialogAnswered reads the updater field, so Run must come first. Dispose stops any process left
 * in updater or main and deletes the whole temporary root.
 */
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
        /// <summary>
        /// The Guid in "N" form gives each test instance its own folder, so runs never share files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "updatecopier-" + Guid.NewGuid().ToString("N"));
        readonly string app;
        Process updater, main;

        public UpdateCopierTests()
        {
            // Kept one level below root so tests can check that nothing lands beside the
            // application folder, such as root/x.dll.
            app = Path.Combine(root, "app");
            Directory.CreateDirectory(app);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "UpdateCopier.exe"), Path.Combine(app, "UpdateCopier.exe"));
        }

        public void Dispose()
        {
            // Processes are stopped and awaited before the delete, so none still writes under root
            // while it is removed.
            foreach (Process process in new[] { updater, main })
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            Directory.Delete(root, true);
        }

        void Write(string path, string text)
        {
            string full = Path.Combine(app, path);
            // Creates nested folders such as Update/1.0/sub first; does nothing if they exist.
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
        }

        void Run(params string[] args)
        {
            var info = new ProcessStartInfo("mono") { WorkingDirectory = app };
            // ArgumentList passes each argument as one item, so a folder path with spaces stays
            // whole.
            info.ArgumentList.Add("UpdateCopier.exe");
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            // Mono's IOMAP lets the Windows-style paths in the package, such as \lib\b.dll,
            // resolve on this file system.
            info.Environment["MONO_IOMAP"] = "all";
            updater = Process.Start(info);
        }

        // Polls every 100 ms until done, for at most the given seconds.
        static bool Within(int seconds, Func<bool> done)
        {
            // For example, 30 seconds gives 300 polls; the check after the loop counts a condition
            // met during the last sleep.
            for (int i = 0; i < seconds * 10; i++)
            {
                if (done())
                    return true;
                Thread.Sleep(100);
            }
            return done();
        }

        // The lines of the window tree that name a window captioned 提示.
        static string[] Dialogs()
        {
            var xwininfo = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { RedirectStandardOutput = true });
            // Output is read to the end before waiting, so a full pipe cannot stall xwininfo.
            string windows = xwininfo.StandardOutput.ReadToEnd();
            xwininfo.WaitForExit();
            return windows.Split('\n').Where(w => w.Contains("\"提示\"")).ToArray();
        }

        // True once a window captioned 提示 is on the display.
        static bool DialogShown() => Within(30, () => Dialogs().Any());

        // Presses Enter on the 提示 dialog (again, while it may not be mapped yet) until the updater ends.
        bool DialogAnswered() => Within(10, () =>
        {
            foreach (string dialog in Dialogs())
                Process.Start("xdotool", "windowfocus " + dialog.Trim().Split(' ')[0] + " key Return").WaitForExit();
            // Half a second per round for the updater to exit after the key press.
            return updater.WaitForExit(500);
        });

        // Writes Update/1.0 with each file (its content is its name) and a list naming them all.
        void Package(string entryPoint, params (string Name, string RelativePath)[] files)
        {
            // The list names itself, so the updater is expected to copy UpdateList.xml too.
            string entries = "<File Name=\"UpdateList.xml\" />";
            foreach (var file in files)
            {
                Write("Update/1.0/" + file.Name, file.Name);
                // For ("sub/b.dll", "\\lib\\b.dll") this adds <File Name="sub/b.dll"
                // RelativePath="\lib\b.dll" />; a null RelativePath omits the attribute.
                entries += "<File Name=\"" + file.Name + "\"" + (file.RelativePath == null ? "" : " RelativePath=\"" + file.RelativePath + "\"") + " />";
            }
            Write("Update/1.0/UpdateList.xml", "<Update><Application><EntryPoint>" + entryPoint + "</EntryPoint></Application><Files>" + entries + "</Files></Update>");
        }

        // A script that leaves <path>.ran when it runs.
        static void Script(string path)
        {
            File.WriteAllText(path, "#!/bin/sh\ntouch '" + path + ".ran'\n");
            // 0b111_101_101 is mode 755, so the script can be started as the entry point.
            File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        }

        /// <summary>
        /// The entry point may run only after the updater has exited, so its marker is awaited.
        /// </summary>
        static bool Appears(string path) => Within(5, () => File.Exists(path));

        /// <summary>
        /// Ordinal sorting and file contents make two snapshots equal only if no file was added,
        /// removed or changed.
        /// </summary>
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
            // Compared only after the dialog appears, so the updater has reached its failure.
            Assert.Equal(before, Tree());
        }

        [Fact]
        public void UpdateCopiesListedFilesDeletesPackageAndStartsMain()
        {
            Write("a.dll", "old");
            Script(Path.Combine(app, "Main.sh"));
            // Covers a plain file, a redirected one, a nested one and a RelativePath above the
            // folder, which must not be written.
            Package("Main.sh", ("a.dll", null), ("sub/b.dll", "\\lib\\b.dll"), ("sub/c.dll", null), ("x.dll", "\\..\\x.dll"));
            Write("Update/1.0/unlisted.dll", "unlisted");

            Run("1.0");

            Assert.True(updater.WaitForExit(30000));
            // Content equals the name, showing the packaged file replaced "old".
            Assert.Equal("a.dll", File.ReadAllText(Path.Combine(app, "a.dll")));
            Assert.True(File.Exists(Path.Combine(app, "lib/b.dll")));
            Assert.True(File.Exists(Path.Combine(app, "sub/c.dll")));
            Assert.True(File.Exists(Path.Combine(app, "UpdateList.xml")));
            Assert.False(File.Exists(Path.Combine(root, "x.dll")));
            Assert.False(File.Exists(Path.Combine(app, "unlisted.dll")));
            Assert.False(Directory.Exists(Path.Combine(app, "Update/1.0")));
            Assert.True(Appears(Path.Combine(app, "Main.sh.ran")));
        }

        [Fact]
        public void TargetFolderIsUsedOnlyWhenItExists()
        {
            string target = Path.Combine(root, "target");
            Directory.CreateDirectory(target);
            Script(Path.Combine(app, "Main.sh"));
            Script(Path.Combine(target, "Main.sh"));
            Package("Main.sh", ("a.dll", null));
            Run("1.0", target);
            Assert.True(updater.WaitForExit(30000));
            Assert.True(File.Exists(Path.Combine(target, "a.dll")));
            Assert.True(Appears(Path.Combine(target, "Main.sh.ran")));
            Assert.False(File.Exists(Path.Combine(app, "a.dll")));

            // Packaged again because a successful update is expected to remove Update/1.0.
            Package("Main.sh", ("a.dll", null));
            Run("1.0", Path.Combine(root, "missing"));
            Assert.True(updater.WaitForExit(30000));
            Assert.True(File.Exists(Path.Combine(app, "a.dll")));
        }

        [Fact]
        public void FailedCopyKeepsThePackage()
        {
            // A file named sub stands where the package needs a folder, so copying sub/b.dll has
            // to fail.
            Write("sub", "a file where the package has a folder");
            Package("Main.sh", ("sub/b.dll", null));

            Run("1.0");

            Assert.True(DialogShown());
            Assert.True(DialogAnswered());
            Assert.True(File.Exists(Path.Combine(app, "Update/1.0/sub/b.dll")));
        }

        [Fact]
        public void RunningMainIsStoppedBeforeTheCopy()
        {
            string mainPath = Path.Combine(app, "Main");
            // The copy of sleep gets the process name Main and runs 60 seconds, far longer than
            // the wait, so its exit shows the updater stopped it.
            File.Copy("/bin/sleep", mainPath);
            main = Process.Start(mainPath, "60");
            Script(Path.Combine(app, "Main.sh"));
            Package("Main.sh", ("a.dll", null));

            Run("1.0");

            Assert.True(updater.WaitForExit(30000));
            Assert.True(main.HasExited);
            Assert.True(File.Exists(Path.Combine(app, "a.dll")));
            Assert.True(Appears(Path.Combine(app, "Main.sh.ran")));
        }

        [Fact]
        public void EntryPointOutsideTheFolderIsNotStarted()
        {
            string outside = Path.Combine(root, "x.sh");
            Script(outside);
            // Points one level above the folder; the files are still expected to be copied while
            // the script must not run.
            Package("..\\x.sh", ("a.dll", null));

            Run("1.0");

            Assert.True(DialogShown());
            Assert.True(File.Exists(Path.Combine(app, "a.dll")));
            Assert.False(File.Exists(outside + ".ran"));
        }
    }
}

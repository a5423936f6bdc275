/*
 * Runs the AutoUpdater executable under mono as a separate process, the way a calling application
 * would, against a fresh temporary folder holding a target directory and a package. Each test
 * builds a package with MakeZip or copies the stub App as an installer, then runs Update, which
 * passes --zip, --target and --exe. The tests then check the target folder, the package file, or
 * the started.txt line the stub writes. Error paths are checked by polling window titles with
 * xdotool while the updater shows its dialog, then killing it.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

namespace AutoUpdater.Tests
{
    // Chạy AutoUpdater.exe bằng mono như ứng dụng gọi nó, trên gói và thư mục đích tạm.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Climbs five folders up from the test output directory to reach the folder that holds
        /// both stubs and src builds.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        static readonly string App = Path.Combine(Root, "stubs/App/bin/Debug/net48/App.exe");
        /// <summary>
        /// Each test instance makes its own folder, so tests never share a target or package.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("upd").FullName;
        string Target => Path.Combine(dir, "target");
        string Zip => Path.Combine(dir, "update.zip");

        public UpdaterTests() => Directory.CreateDirectory(Target);

        public void Dispose() => Directory.Delete(dir, true);

        // "App.exe" lấy từ bản build của App, các mục khác chứa chữ "new"
        void MakeZip(params string[] entries)
        {
            using var zip = ZipFile.Open(Zip, ZipArchiveMode.Create);
            foreach (var e in entries)
                if (e == "App.exe") zip.CreateEntryFromFile(App, e);
                else using (var w = new StreamWriter(zip.CreateEntry(e).Open())) w.Write("new");
        }

        static Process Start(params string[] args)
        {
            var psi = new ProcessStartInfo("mono");
            psi.ArgumentList.Add(Path.Combine(Root, "src/bin/Debug/net48/AutoUpdater.exe"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            return Process.Start(psi);
        }

        void Update(string exe = "App.exe", string zip = null, params string[] more)
        {
            // Passing zip lets a test hand over a file that is not a zip, and more appends extra
            // switches after the fixed ones.
            using var p = Start(new[] { "--zip", zip ?? Zip, "--target", Target, "--exe", exe }.Concat(more).ToArray());
            // Fails the test if the updater has not exited within 30 seconds.
            Assert.True(p.WaitForExit(30000));
        }

        static bool WaitFor(Func<bool> done)
        {
            // Polls up to 100 times at 200 ms, about 20 seconds. The final call decides the
            // result, so a condition that turns true during the last sleep still counts.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(200);
            return done();
        }

        // Hộp thoại có tiêu đề kết thúc bằng title phải hiện ra; sau đó đóng tiến trình
        static void AssertBox(string title, params string[] args)
        {
            using var p = Start(args);
            try
            {
                Assert.True(WaitFor(() =>
                {
                    // Lists every window whose name matches any character, and %@ prints each
                    // match's name on its own line.
                    var psi = new ProcessStartInfo("xdotool", "search --name . getwindowname %@") { RedirectStandardOutput = true };
                    using var x = Process.Start(psi);
                    return x.StandardOutput.ReadToEnd().Split('\n').Any(n => n.EndsWith(title));
                }));
            }
            finally { p.Kill(); }
        }

        string T(string path) => Path.Combine(Target, path);

        [Fact]
        public void UpdatesFromZipAndRelaunches()
        {
            MakeZip("App.exe", "sub/deep/a.txt", "keep.txt");
            File.WriteAllText(T("keep.txt"), "old");
            Directory.CreateDirectory(T("x"));
            File.WriteAllText(T("x/stray.old"), "");
            Update();
            Assert.Equal("new", File.ReadAllText(T("sub/deep/a.txt")));
            Assert.Equal("new", File.ReadAllText(T("keep.txt")));
            // A stray file in a folder the package lacks must be gone, while keep.txt is
            // overwritten rather than kept.
            Assert.False(File.Exists(T("x/stray.old")));
            Assert.False(File.Exists(Zip));
            // The updater relaunches App.exe from the target, and the stub writes started.txt
            // beside itself there.
            Assert.True(WaitFor(() => File.Exists(T("started.txt"))));
        }

        [Fact]
        public void SkipsEntriesOutsideTarget()
        {
            MakeZip("../outside.txt", "in.txt");
            Update();
            // Path.Combine(Target, "../outside.txt") would land directly in dir, so that file must
            // not appear there.
            Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));
            Assert.True(File.Exists(T("in.txt")));
        }

        [Fact]
        public void ClosesCallingApplication()
        {
            // A sleep process plays the calling application and is expected to exit once its id is
            // given with --pid.
            using var parent = Process.Start("sleep", "60");
            MakeZip("a.txt");
            Update(more: new[] { "--pid", parent.Id.ToString() });
            Assert.True(parent.WaitForExit(5000));
            Assert.True(File.Exists(T("a.txt")));
        }

        [Fact]
        public void KillsLeftoverProcesses()
        {
            // A random name keeps the copied sleep from matching any other process, and --exe is
            // given the same name with .exe appended.
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
            File.Copy("/bin/sleep", Path.Combine(dir, name));
            using var leftover = Process.Start(Path.Combine(dir, name), "60");
            MakeZip("a.txt");
            Update(name + ".exe");
            Assert.True(leftover.WaitForExit(5000));
        }

        [Fact]
        public void RunsInstallerSilently()
        {
            string setup = Path.Combine(dir, "setup.exe");
            File.Copy(App, setup);
            // An .exe given as the package is expected to be run with silent switches instead of
            // being extracted. It writes started.txt in dir, where the copy lives, and leaves the
            // target empty.
            Update(zip: setup);
            string started = Path.Combine(dir, "started.txt");
            Assert.True(WaitFor(() => File.Exists(started)));
            Assert.Equal("/SILENT /CLOSEAPPLICATIONS", File.ReadAllText(started).Trim());
            Assert.Empty(Directory.GetFileSystemEntries(Target));
        }

        [Fact]
        public void ShowsUsageOnInvalidArguments()
        {
            // Omits --exe and points at a missing package, which should bring up the usage dialog.
            AssertBox("Auto Updater", "--zip", Path.Combine(dir, "none.zip"), "--target", Target);
            Assert.Empty(Directory.GetFileSystemEntries(Target));
        }

        [Fact]
        public void ShowsErrorOnUnusablePackage()
        {
            // Content that cannot be opened as a zip must leave the target empty and the package
            // file in place.
            File.WriteAllText(Zip, "not a package");
            AssertBox("Lỗi Cập Nhật", "--zip", Zip, "--target", Target);
            Assert.Empty(Directory.GetFileSystemEntries(Target));
            Assert.True(File.Exists(Zip));
        }
    }
}

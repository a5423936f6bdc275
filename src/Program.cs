using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;

namespace AutoUpdater
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // System.IO.Compression đôi khi không load kịp trên máy hoặc bị cắm cờ bảo mật.
            // Đăng ký AssemblyResolve để tự tìm file nếu CLR không tự load được ngay.
            AppDomain.CurrentDomain.AssemblyResolve += (s, ev) =>
            {
                try
                {
                    var name = new System.Reflection.AssemblyName(ev.Name);
                    if (string.Equals(name.Name, "System.IO.Compression", StringComparison.OrdinalIgnoreCase))
                    {
                        return System.Reflection.Assembly.Load("System.IO.Compression, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
                    }
                }
                catch { }
                // Returning null lets any other unresolved assembly fail as normal.
                return null;
            };
            int parentPid = 0;
            string zipPath = null;
            string targetDir = null;
            string exeName = "AutoVLTKM.exe";

            // Phân tích tham số dòng lệnh
            for (int i = 0; i < args.Length; i++)
            {
                // A flag with no following value is ignored, a repeated flag keeps the last value,
                // and a non-numeric --pid leaves 0, which skips the parent wait.
                if (string.Equals(args[i], "--pid", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    int.TryParse(args[++i], out parentPid);
                else if (string.Equals(args[i], "--zip", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    zipPath = args[++i];
                else if (string.Equals(args[i], "--target", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    targetDir = args[++i];
                else if (string.Equals(args[i], "--exe", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    exeName = args[++i];
            }
            if (string.IsNullOrEmpty(zipPath) || string.IsNullOrEmpty(targetDir) || !File.Exists(zipPath))
            {
                MessageBox.Show("Trình cập nhật yêu cầu tham số hợp lệ:\nAutoUpdater.exe --pid <PID> --zip <ZIP_PATH> --target <TARGET_DIR> --exe <EXE_NAME>", 
                    "Đăng Khoa Auto Updater", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // AV/Windows Defender đôi khi chặn quyền ghi vào file EXE đang được Updater mở.
            // Cách lách: Tự COPY chính AutoUpdater.exe ra thư mục Temp và RE-LAUNCH nó từ đó!
            string selfPath = Process.GetCurrentProcess().MainModule?.FileName;

            try
            {
                if (!string.IsNullOrEmpty(selfPath) && !string.IsNullOrEmpty(targetDir))
                {
                    string dirTarget = Path.GetFullPath(targetDir).TrimEnd('\\', '/');
                    string dirSelf = Path.GetDirectoryName(Path.GetFullPath(selfPath))?.TrimEnd('\\', '/');

                    // The temp copy runs from a different directory, so it fails this test and
                    // does not relaunch again.
                    if (string.Equals(dirTarget, dirSelf, StringComparison.OrdinalIgnoreCase))
                    {
                        string tempDir = Path.Combine(Path.GetTempPath(), "BeldaVoAuto_Updater");
                        Directory.CreateDirectory(tempDir);

                        // A fresh name per run avoids colliding with an earlier copy that may
                        // still be running.
                        string tempSelf = Path.Combine(tempDir, $"AutoUpdater_{Guid.NewGuid():N}.exe");
                        File.Copy(selfPath, tempSelf, true);

                        // Re-launch từ temp
                        var psi = new ProcessStartInfo
                        {
                            FileName = tempSelf,
                            // Nhân đôi các dấu \ ở cuối tham số để chúng không thoát dấu " đóng
                            Arguments = string.Join(" ", Array.ConvertAll(args, a => a.Contains(" ") ? $"\"{a}{new string('\\', a.Length - a.TrimEnd('\\').Length)}\"" : a)),
                            // Giữ thư mục làm việc hiện tại để đường dẫn tương đối trong tham số vẫn đúng
                            WorkingDirectory = Environment.CurrentDirectory,
                            UseShellExecute = true
                        };
                        Process.Start(psi);
                        // The temp copy gets the same --pid and does the waiting, so this process
                        // exits immediately.
                        return; // Kết thúc Updater.exe bản gốc
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[Updater] Lỗi spawn sang temp: " + ex.Message);
            }

            try
            {
                // 1. Đợi ứng dụng cha thoát hoàn toàn — bắt buộc dùng handle-based wait, không dùng Thread.Sleep đơn thuần
                if (parentPid > 0)
                {
                    try
                    {
                        // GetProcessById throws ArgumentException when no process has that PID,
                        // which means the parent already exited.
                        var parentProcess = Process.GetProcessById(parentPid);
                        if (!parentProcess.HasExited)
                        {
                            // Chờ tối đa 15 giây để app cha tự thoát
                            bool exited = parentProcess.WaitForExit(15000);
                            if (!exited)
                            {
                                // Nếu sau 15s chưa thoát, force kill
                                parentProcess.Kill();
                                parentProcess.WaitForExit(5000);
                            }
                        }
                    }
                    catch (ArgumentException) { /* PID đã không tồn tại — OK, tiếp tục */ }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("[Updater] Lỗi chờ process cha: " + ex.Message);
                    }
                }

                // 2. Kill tất cả process có cùng tên exe (dọn supply process nếu còn sót)
                try
                {
                    string appProcessName = Path.GetFileNameWithoutExtension(exeName);
                    // GetProcessesByName expects the name without ".exe".
                    foreach (var proc in Process.GetProcessesByName(appProcessName))
                    {
                        try
                        {
                            // Không kill chính mình
                            if (!proc.HasExited && proc.Id != Process.GetCurrentProcess().Id)
                            {
                                proc.Kill();
                                proc.WaitForExit(3000);
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                // Killed processes may keep file handles briefly, so extraction starts only after
                // this pause.
                Thread.Sleep(1500);

                bool isInstaller = false;
                try
                {
                    using (var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        if (fs.Length >= 2)
                        {
                            if (fs.ReadByte() == 0x4D && fs.ReadByte() == 0x5A)
                            {
                                isInstaller = true;
                            }
                        }
                    }
                }
                catch { }

                bool isValidZip = false;
                try
                {
                    using (var testZip = ZipFile.OpenRead(zipPath))
                    {
                        isValidZip = testZip.Entries.Count > 0;
                    }
                }
                catch { isValidZip = false; }

                // The installer is started only when the file is not a usable zip. A zip with no
                // entries counts as unusable.
                if (!isValidZip && isInstaller)
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = zipPath,
                        Arguments = "/SILENT /CLOSEAPPLICATIONS",
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                    // The installer path neither relaunches the app nor deletes the downloaded
                    // file.
                    return;
                }

                // The trailing separator keeps a sibling such as C:\App2\x from passing the prefix
                // test for C:\App.
                string extractRoot = Path.GetFullPath(targetDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // An entry with an empty Name is a directory entry and has no file to
                        // write.
                        if (string.IsNullOrEmpty(entry.Name)) continue;

                        // An entry with "..\" or a rooted FullName resolves outside extractRoot
                        // and is skipped below.
                        var destPath = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
                        // Chỉ giải nén các tệp nằm bên trong thư mục đích
                        if (!destPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase)) continue;

                        var parentDir = Path.GetDirectoryName(destPath);
                        
                        if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                        {
                            Directory.CreateDirectory(parentDir);
                        }

                        // Bỏ qua chính file updater đang chạy (self-update)
                        if (!string.IsNullOrEmpty(selfPath) && string.Equals(Path.GetFullPath(destPath), Path.GetFullPath(selfPath), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Ngay cả khi kill xong, có thể Windows File Lock chưa chịu giải phóng dll.
                        // Dùng vòng lặp retry kèm tính năng Dual-file swap (đổi tên file bị lock) không cho bản update bị hụt.
                        int extractTries = 0;
                        // Each entry gets up to 15 handled failures. The filter stops matching on
                        // the 16th, so that exception reaches the outer catch, shows the error box
                        // and leaves the remaining entries unextracted. Each retry waits 500 ms,
                        // so one entry can stall for about 7.5 s.
                        while (true)
                        {
                            try
                            {
                                entry.ExtractToFile(destPath, overwrite: true);
                                break;
                            }
                            catch (Exception) when (++extractTries <= 15)
                            {
                                try
                                {
                                    // Nếu bị locked, đổi tên nó làm reserve trước khi Extract mới
                                    if (File.Exists(destPath))
                                    {
                                        // A file held open by a running process can often be
                                        // renamed even when it cannot be overwritten. Any earlier
                                        // .old is deleted first because File.Move throws if the
                                        // destination exists.
                                        string oldPath = destPath + ".old";
                                        if (File.Exists(oldPath)) File.Delete(oldPath);
                                        File.Move(destPath, oldPath);
                                        entry.ExtractToFile(destPath, overwrite: true);
                                        break; 
                                    }
                                }
                                catch { /* Hết cách */ }
                                Thread.Sleep(500);
                            }
                        }
                    }
                }

                // Dọn các tệp .old thừa thải đã sinh ra do cơ chế Dual-file swap bên trên
                try
                {
                    // Files still locked stay as .old. Each delete fails on its own without
                    // stopping the rest.
                    foreach (var oldFile in Directory.GetFiles(targetDir, "*.old", SearchOption.AllDirectories))
                    {
                        try { File.Delete(oldFile); } catch { }
                    }
                }
                catch { }

                string relaunchPath = Path.Combine(targetDir, exeName);
                if (File.Exists(relaunchPath))
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = relaunchPath,
                        WorkingDirectory = targetDir,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }

                try
                {
                    // The package is deleted only after extraction and relaunch. A failed delete
                    // is ignored.
                    if (File.Exists(zipPath)) File.Delete(zipPath);
                }
                catch { }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Đã có lỗi xảy ra trong quá trình cập nhật:\n{ex.Message}\n\nVui lòng thử khởi động lại ứng dụng.", 
                    "Lỗi Cập Nhật", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}

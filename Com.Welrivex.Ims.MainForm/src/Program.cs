/*
 * Starts the application only if no other instance runs, checked by a named mutex and, on Mono, by
 * an exclusive flock on a lock file in the temp directory. It then sets WinForms rendering and the
 * Yitter ID generator, runs MainForm and shows any exception it throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Com.Welrivex.Ims.MainForm
{
    internal static class Program
    {
        private const string MutexName = "Com.Welrivex.Ims.MainForm.exe";

        /// <summary>Mono 上的单实例锁文件，进程结束时随之释放。</summary>
        private static FileStream _lockFile;

        [DllImport("libc", SetLastError = true)]
        private static extern int flock(int fd, int operation);

        /// <summary>
        /// Mono 的命名互斥体不跨进程，另用临时目录下锁文件的 flock 排他锁保证只运行一个实例；
        /// .NET Framework 上直接返回 true。
        /// </summary>
        private static bool LockOnMono()
        {
            if (Type.GetType("Mono.Runtime") == null) return true;
            const int LockExclusive = 2;
            const int LockNonBlocking = 4;
            // FileShare.ReadWrite lets a second instance open the file and fail only at flock; the
            // static field keeps the descriptor, and so the lock, open.
            _lockFile = new FileStream(Path.Combine(Path.GetTempPath(), MutexName + ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            // LOCK_EX | LOCK_NB: returns 0 when the lock is taken, or fails at once instead of
            // waiting if another process holds it.
            return flock(_lockFile.SafeFileHandle.DangerousGetHandle().ToInt32(), LockExclusive | LockNonBlocking) == 0;
        }

        [STAThread]
        private static void Main()
        {
            bool createdNew;
            using (var mutex = new Mutex(true, MutexName, out createdNew))
            {
                // Short-circuit evaluation means the lock file is tried only when the mutex was
                // newly created.
                if (!createdNew || !LockOnMono())
                {
                    MessageBox.Show("生产任务管理系统已经在运行，请不要重复启动。", "系统提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // 将 Yitter 雪花 ID 节点号固定为 2
                try
                {
                    Yitter.IdGenerator.YitIdHelper.SetIdGenerator(new Yitter.IdGenerator.IdGeneratorOptions(2) { WorkerIdBitLength = 5 });
                }
                catch (Exception)
                {
                    // 设置失败时保持组件默认，不影响系统继续运行
                }
                try
                {
                    Application.Run(new MainForm());
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString(), "系统提示");
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}

/*
 * Makes Explorer pick up changed settings. NotifyShellChanged sends a shell change notification
 * and ignores failures. Restart ends every explorer process, waits for one to come back in this
 * session, starts one itself if none does, and then sends the notification.
 */
using System;
using System.Runtime.InteropServices;

namespace MyWinPref
{
    public static class ExplorerHelper
    {
        private const int ShcneAssocChanged = 0x08000000;
        private const uint ShcnfFlush = 0x00001000;

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        public static void NotifyShellChanged()
        {
            try
            {
                // Both item pointers are zero because this event carries no item.
                SHChangeNotify(ShcneAssocChanged, ShcnfFlush, IntPtr.Zero, IntPtr.Zero);
            }
            catch
            {
            }
        }

        public static bool Restart(Logger log)
        {
            try
            {
                log.Info("正在重启资源管理器...");
                System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcessesByName("explorer");
                foreach (System.Diagnostics.Process p in procs)
                {
                    try
                    {
                        p.Kill();
                        // Each kill waits up to 3 seconds. A failure on one process is logged, and
                        // the remaining processes are still ended.
                        p.WaitForExit(3000);
                    }
                    catch (Exception ex)
                    {
                        log.Warn("结束 explorer.exe 失败：" + ex.Message);
                    }
                }
                // Polls 20 times at 250 ms, about 5 seconds in all, for a relaunched Explorer in this
                // session; another user's explorer, which could not be ended, does not count.
                int session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
                for (int i = 0; i < 20; i++)
                {
                    System.Threading.Thread.Sleep(250);
                    if (Array.Exists(System.Diagnostics.Process.GetProcessesByName("explorer"), delegate(System.Diagnostics.Process e) { return e.SessionId == session; }))
                    {
                        NotifyShellChanged();
                        log.Info("资源管理器已重启。");
                        return true;
                    }
                }
                // Windows normally relaunches automatically; ensure explorer is running.
                System.Diagnostics.Process.Start("explorer.exe");
                // The pause gives the new process time to start before the notification is sent.
                System.Threading.Thread.Sleep(800);
                NotifyShellChanged();
                log.Info("已启动资源管理器。");
                return true;
            }
            catch (Exception ex)
            {
                // Returns false only when the process lookup or the manual start throws;
                // per-process kill errors do not change the result.
                log.Error("重启资源管理器失败：" + ex.Message);
                return false;
            }
        }
    }
}

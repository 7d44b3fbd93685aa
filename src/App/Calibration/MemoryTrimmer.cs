/*
 * Lowers the process's memory footprint. TrimWorkingSet forces a blocking, compacting full
 * collection and then asks Windows to page out the working set. TrimWorkingSetThrottled does a
 * lighter generation-1 collection and working-set trim on the thread pool, only in the Safe state
 * and at most once per 30 seconds.
 */
using System.Runtime;

namespace App.Calibration
{
    public static class MemoryTrimmer
    {
        /// <summary>
        /// Starts at the time statics are initialized, so the first throttled trim comes at least
        /// 30 s later.
        /// </summary>
        private static DateTime lastTrimUtc = DateTime.UtcNow;
        private static readonly object trimLock = new object();

        [System.Runtime.InteropServices.DllImport("psapi.dll", EntryPoint = "EmptyWorkingSet")]
        private static extern int EmptyWorkingSet(IntPtr processHandle);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize")]
        private static extern bool SetProcessWorkingSetSize(IntPtr processHandle, IntPtr minimumSize, IntPtr maximumSize);

        public static void TrimWorkingSet()
        {
            try {
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();

                var handle = System.Diagnostics.Process.GetCurrentProcess().Handle;
                EmptyWorkingSet(handle);
                // Passing -1 for both sizes asks Windows to remove as many pages as possible from
                // the working set.
                SetProcessWorkingSetSize(handle, (IntPtr)(-1), (IntPtr)(-1));
            } catch {
            }
        }

        public static void TrimWorkingSetThrottled(ThreatState state)
        {
            if (state != ThreatState.Safe) {
                return;
            }

            var now = DateTime.UtcNow;
            if ((now - lastTrimUtc).TotalSeconds < 30.0) {
                return;
            }

            // Rechecks under the lock so concurrent callers that passed the first test can't both
            // claim the same slot. The time is recorded before the work runs, so a failed trim
            // still counts.
            lock (trimLock) {
                if ((now - lastTrimUtc).TotalSeconds < 30.0) {
                    return;
                }

                lastTrimUtc = now;
            }

            Task.Run(delegate {
                try {
                    GC.Collect(1, GCCollectionMode.Optimized, blocking: false);
                    EmptyWorkingSet(System.Diagnostics.Process.GetCurrentProcess().Handle);
                } catch {
                }
            });
        }
    }
}

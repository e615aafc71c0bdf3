using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.Common.Windows.Miscellaneous
{
    /// <summary>
    /// Contains information about CPU usage.
    /// </summary>
    public sealed class CpuLoad
    {
        /// <summary>
        /// Checks if the object could collect the initial system data required for
        /// load calculating.
        /// </summary>
        /// <returns>True if the system call was successful and the initial data
        /// has been gathered.</returns>
        public bool IsAvailable { get; }

        public CpuLoad()
        {
            _logger = Logger.GetLogger(this);
            _threadLoads = new double[Environment.ProcessorCount];
            _totalLoad = 0;

            // Takes the first sample as baseline; if it fails, IsAvailable stays false and Update
            // never computes anything.
            GetTimes(out _idleTimes, out _totalTimes);
            if (_idleTimes != null)
            {
                IsAvailable = true;
            }
        }

        /// <summary>
        /// Gets the total recorded load. A call to Update() must have taken place at least
        /// once at an prior to this call.
        /// </summary>
        /// <returns>Total load of all available cores (0-100).</returns>
        public double GetTotalLoad()
        {
            _logger.Debug($"Total CPU load: {_totalLoad}%");
            return _totalLoad;
        }

        /// <summary>
        /// Updates the load info.
        /// </summary>
        public void Update()
        {
            ulong[] idleTimes, totalTimes;
            // Keeps the previous loads when there is no baseline or sampling fails.
            if (_idleTimes == null || !GetTimes(out idleTimes, out totalTimes))
            {
                return;
            }

            const uint MIN_DIFF = 100000;
            for (int i = 0; i < Math.Min(totalTimes.Length, _totalTimes.Length); ++i)
            {
                // One core advancing by less than MIN_DIFF rejects the whole sample, which also
                // keeps the division below off zero; the old baseline stays, so the next call
                // measures a longer interval.
                if (totalTimes[i] - _totalTimes[i] < MIN_DIFF)
                {
                    _logger.Warn($"Inconsistent CPU times detected: {totalTimes[i]} - {_totalTimes[i]} < {MIN_DIFF}");
                    return;
                }
            }

            // Calculate total load
            double totalLoad = 0.0;
            int usedCoreCount = 0;
            // Bounded by all three arrays so a changed core count cannot index past any of them.
            for (int i = 0; i < _threadLoads.Length && i < _idleTimes.Length && i < idleTimes.Length; ++i)
            {
                // Idle share of the interval for one core, e.g. idle grew 600000 of 1000000 gives
                // 0.6, meaning 40% busy.
                var load = (double)(idleTimes[i] - _idleTimes[i]) / (totalTimes[i] - _totalTimes[i]);
                // Clamped to 0..1 so counter jitter cannot give loads outside 0-100%.
                load = load < 0.0 ? 0.0 : load;
                load = load > 1.0 ? 1.0 : load;

                var percentage = 100.0 * (1.0 - Math.Min(load, 1.0));
                _threadLoads[i] = Math.Round(percentage, 2);

                totalLoad += load;
                usedCoreCount++;
            }

            if (usedCoreCount > 0)
            {
                // Average idle share turned into busy share, e.g. cores at 0.6 and 0.8 idle
                // average 0.7, giving 0.3 and so 30%.
                totalLoad = 1.0 - (totalLoad / usedCoreCount);
                totalLoad = totalLoad < 0.0 ? 0.0 : totalLoad;
                totalLoad = totalLoad > 1.0 ? 1.0 : totalLoad;
            }
            else
            {
                // No comparable core reports 0 instead of dividing by zero.
                totalLoad = 0.0;
            }

            _totalLoad = Math.Round(totalLoad * 100.0, 2);
            // The new sample becomes the baseline only after a complete calculation.
            _totalTimes = totalTimes;
            _idleTimes = idleTimes;
        }

        #region Private

        private readonly ILogger _logger;

        // Values from 0.0 to 1.0
        private readonly double[] _threadLoads;
        private double _totalLoad;

        // Cumulative times
        private ulong[] _idleTimes;
        private ulong[] _totalTimes;

        /// <summary>
        /// Sets a CPU core's cumulative idle time and cumulative processor usage
        /// (including unused idle time) time.
        /// </summary>
        /// <param name="idle">Cumulative idle time of all cores.</param>
        /// <param name="total">Cumulative idle time plus processor usage for all cores.</param>
        /// <returns>True if the gathered data is available.</returns>
        private bool GetTimes(out ulong[] idle, out ulong[] total)
        {
            idle = null;
            total = null;
            IntPtr buffer = IntPtr.Zero;

            try
            {
                int infoSize = Marshal.SizeOf(typeof(SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION));
                // Room for 64 entries first, so most machines need only one call.
                int bufferSize = infoSize * 64; // Preallocate 64 "cores", shrink later if we don't need the space
                buffer = Marshal.AllocHGlobal(bufferSize);
                uint resultSize;

                // First attempt, preallocated buffer
                NT_STATUS status;
                // Repeats with the size reported by the call until the buffer is large enough.
                while ((status = NtQuerySystemInformation(
                        SYSTEM_INFORMATION_CLASS.SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION,
                        buffer,
                        (uint)bufferSize,
                        out resultSize))
                        == NT_STATUS.STATUS_INFO_LENGTH_MISMATCH)
                {
                    // Second try, extending the buffer size
                    bufferSize = (int)resultSize;
                    // ReAllocHGlobal may move the block, so buffer is reassigned and finally frees
                    // the current one.
                    buffer = Marshal.ReAllocHGlobal(buffer, new IntPtr(bufferSize));
                }

                // Other failures are thrown, logged by the catch, and leave idle and total null.
                if ((uint)status != 0)
                {
                    throw new CustomException($"STATUS: {status}");
                }

                // Entry count comes from the returned byte size, not from
                // Environment.ProcessorCount.
                int numCpus = (int)(resultSize / infoSize);
                SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION[] cpuInfo = new SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION[numCpus];

                for (int i = 0; i < numCpus; ++i)
                {
                    IntPtr indirectPtr = IntPtr.Add(buffer, i * infoSize);
                    cpuInfo[i] = Marshal.PtrToStructure<SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION>(indirectPtr);
                }

                idle = new ulong[cpuInfo.Length];
                total = new ulong[cpuInfo.Length];
                for (int i = 0; i < total.Length; ++i)
                {
                    idle[i] = cpuInfo[i].IdleTime;
                    // Kernel time already includes idle time, so this sum covers the whole
                    // interval and idle can be divided by it.
                    total[i] = cpuInfo[i].KernelTime + cpuInfo[i].UserTime;

                }
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to get CPU times: " + e.Message);
                _logger.Debug(e.StackTrace);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            // False on any failure, since both arrays are only set after a successful call.
            return idle != null && total != null;
        }

        /// <see cref="SYSTEM_INFORMATION_CLASS.SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION"/>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION
        {
            public ulong IdleTime;
            public ulong KernelTime;
            public ulong UserTime;
            /// <summary>
            /// Processor time spent delivering interrupts DPCs.
            /// </summary>
            public ulong DpcTime;
            public ulong InterruptTime;
            public uint InterruptCount;
        }

        [Flags]
        private enum SYSTEM_INFORMATION_CLASS : uint
        {
            SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION = 8
        }

        private enum NT_STATUS : uint
        {
            STATUS_SUCCESS = 0,
            STATUS_INFO_LENGTH_MISMATCH = 0xC0000004
        }

        /// <see cref="https://msdn.microsoft.com/en-us/library/windows/desktop/ms724509(v=vs.85).aspx"/>
        /// <returns>This function returns an NTSTATUS success or error code.</returns>
        [DllImport("ntdll.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern NT_STATUS NtQuerySystemInformation(
            SYSTEM_INFORMATION_CLASS infoClass,
            IntPtr info, // Can be NULL and output
            uint size, // Can be 0 and outputs array size
            out uint length // Output parameter that receives the number of bytes the caller allocated.
            );
    }

    #endregion
}

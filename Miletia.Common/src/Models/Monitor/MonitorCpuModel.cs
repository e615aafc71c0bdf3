namespace Miletia.Common.Models.Monitor
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// MonitorCpuModel class
    /// </summary>
    [Serializable]
    public class MonitorCpuModel : IModelCommand
    {
        /// <summary>
        ///     Gets or Sets MessageNumber
        /// </summary>
        public int MessageNumber { get; set; }
        /// <summary>
        ///     Gets or Sets MessageParams
        /// </summary>
        public string[] MessageParams { get; set; }

        /// <summary>
        /// Gets or sets the date.
        /// </summary>
        /// <value>
        /// The date.
        /// </value>
        public DateTime Date { get; set; }

        /// <summary>
        /// Gets or sets the label.
        /// </summary>
        /// <value>
        /// The label.
        /// </value>
        public string Label { get; set; }

        /// <summary>
        /// Gets or sets the cpu used
        /// </summary>
        public long UsedCpu { get; set; }

        /// <summary>
        ///     Gets or Sets Message
        /// </summary>
        public string Message { get; set; }
    }


    /// <summary>
    /// JSonCpu class
    /// </summary>
    public class JSonCpu
    {
        /// <summary>
        /// Series label for the CPU chart data.
        /// </summary>
        public String label;

        /// <summary>
        /// Each inner array is one data point, the same jagged shape as in the RAM and temperature
        /// series.
        /// </summary>
        public long[][] data;
    }


    /// <summary>
    /// MonitorCpuModelComparer class
    /// </summary>
    public class MonitorCpuModelComparer : IComparer<MonitorCpuModel>
    {
        /// <summary>
        /// Compares the specified x.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns></returns>
        public int Compare(MonitorCpuModel x, MonitorCpuModel y)
        {
            // Orders CPU samples by Date, earliest first. Equal dates compare as 0, so a sort may
            // leave them in any order. A null x or y throws.
            return x.Date.CompareTo(y.Date);
        }
    }
}

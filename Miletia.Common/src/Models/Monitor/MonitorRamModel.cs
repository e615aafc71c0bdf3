namespace Miletia.Common.Models.Monitor
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// MonitorRamModel class
    /// </summary>
    [Serializable]
    public class MonitorRamModel : IModelCommand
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
        /// Gets or sets  the memory used
        /// </summary>
        public long UsedMemory { get; set; }

        /// <summary>
        ///     Gets or Sets Message
        /// </summary>
        public string Message { get; set; }
    }


    /// <summary>
    /// JSonRam class
    /// </summary>
    public class JSonRam
    {
        /// <summary>
        /// Series label for the memory chart data.
        /// </summary>
        public String label;

        /// <summary>
        /// Each inner array is one data point, the same jagged shape as in the CPU and temperature
        /// series.
        /// </summary>
        public long[][] data;
    }


    /// <summary>
    /// MonitorRamModelComparer class
    /// </summary>
    public class MonitorRamModelComparer : IComparer<MonitorRamModel>
    {
        /// <summary>
        /// Compares the specified x.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns></returns>
        public int Compare(MonitorRamModel x, MonitorRamModel y)
        {
            // Orders memory samples by Date, earliest first. Equal dates compare as 0, and a null
            // argument throws.
            return x.Date.CompareTo(y.Date);
        }
    }
}

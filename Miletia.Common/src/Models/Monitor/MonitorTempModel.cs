namespace Miletia.Common.Models.Monitor
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// MonitorTempModel class
    /// </summary>
    [Serializable]
    public class MonitorTempModel : IModelCommand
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
        /// Gets or sets the label.
        /// </summary>
        /// <value>
        /// The label.
        /// </value>
        public string Label { get; set; }

        /// <summary>
        /// Gets or sets the date.
        /// </summary>
        /// <value>
        /// The date.
        /// </value>
        public DateTime Date { get; set; }

        /// <summary>
        /// Gets or sets the temperature
        /// </summary>
        public long Temperature { get; set; }

        /// <summary>
        ///     Gets or Sets Message
        /// </summary>
        public string Message { get; set; }
    }


    /// <summary>
    /// JSonTemp class
    /// </summary>
    public class JSonTemp
    {
        /// <summary>
        /// Series label for the temperature chart data.
        /// </summary>
        public String label;

        /// <summary>
        /// Each inner array is one data point, the same jagged shape as in the CPU and RAM series.
        /// </summary>
        public long[][] data;
    }


    /// <summary>
    /// MonitorTempModelComparer class
    /// </summary>
    public class MonitorTempModelComparer : IComparer<MonitorTempModel>
    {
        /// <summary>
        /// Compares the specified x.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns></returns>
        public int Compare(MonitorTempModel x, MonitorTempModel y)
        {
            // Orders temperature samples by Date, earliest first. Equal dates compare as 0, and a
            // null argument throws.
            return x.Date.CompareTo(y.Date);
        }
    }
}

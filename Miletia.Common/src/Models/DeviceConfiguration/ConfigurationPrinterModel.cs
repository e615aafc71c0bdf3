/*
 * Describes a printer action: printer, driver and port names, a new name, a PrinterActions value,
 * a default printer name and a nested printer list.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class ConfigurationPrinterModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string PrinterName { get; set; }

        public string DriverName { get; set; }

        public string PortName { get; set; }

        public string NewPrinterName { get; set; }

        public PrinterActions Action { get; set; }

        /// <summary>
        /// Holds models of this same type, so one command can carry several printers; null unless
        /// assigned.
        /// </summary>
        public List<ConfigurationPrinterModel> Printers { get; set; }

        public String Message { get; set; }

        public String DefaultPrinter { get; set; }
    }
}

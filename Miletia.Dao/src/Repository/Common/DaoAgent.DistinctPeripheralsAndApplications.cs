/*
 * Reads inventory data through the NHibernate session that this partial agent DAO inherits. It
 * returns the distinct values of one filled-in property at a time, covering pointing devices,
 * keyboards, printers, sound cards, installed applications, the operating system, and BIOS,
 * processor and motherboard serials. Each method builds one QueryOver, projects a single column
 * with Projections.Distinct so the database removes duplicates, filters blank values in the WHERE
 * clause and loads the result with List. The methods keep no state besides the shared session
 * field and can be called in any order, each making one database round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Inventory.Card;

namespace Miletia.Dao.Repository.Common
{
    public partial class DaoAgent : DaoBase<AgentPoco, int>
    {

        /// <summary>
        /// This is the pattern for the string lookups that follow. A DISTINCT projection of one
        /// column excludes both null and "" in SQL, so an empty table, or one holding only blank
        /// values, yields an empty list rather than null. No ordering is added, so values come back
        /// in whatever order the database returns them.
        /// </summary>
        public IList<string> GetAllDistinctPointerInterface()
        {
            return
                session.QueryOver<DevicePointingPoco>().Select(
                    Projections.Distinct(Projections.Property<DevicePointingPoco>(x => x.Interface))).Where(
                        x => x.Interface != null).And(x => x.Interface != "").List<string>();
        }

        /// <summary>
        /// The pointing-device manufacturer column gets the same null and empty filtering. Whether
        /// "Acme" and "acme" count as one value is decided by the database collation applied to
        /// DISTINCT.
        /// </summary>
        public IList<string> GetAllDistinctPointerManufacturer()
        {
            return
                session.QueryOver<DevicePointingPoco>().Select(
                    Projections.Distinct(Projections.Property<DeviceMonitorPoco>(x => x.Manufacturer))).Where(
                        x => x.Manufacturer != null).And(x => x.Manufacturer != "").List<string>();
        }

        public IList<string> GetAllDistinctPointerModel()
        {
            return
                session.QueryOver<DevicePointingPoco>().Select(Projections.Distinct(Projections.Property<DevicePointingPoco>(
                    x => x.Model))).Where(x => x.Model != null).And(x => x.Model != "").List<string>();
        }


         /// <summary>
         /// Each of the five keyboard lookups queries DeviceKeyboardPoco for a different column
         /// with identical blank filters, so each list is independent of the others.
         /// </summary>
         public IList<string> GetAllDistinctKeyboardDescription()
         {
             return
                 session.QueryOver<DeviceKeyboardPoco>().Select(
                     Projections.Distinct(Projections.Property<DeviceKeyboardPoco>(x => x.Description))).Where(
                         x => x.Description != null).And(x => x.Description != "").List<string>();
         }

         public IList<string> GetAllDistinctKeyboardType()
         {
             return
                 session.QueryOver<DeviceKeyboardPoco>().Select(
                     Projections.Distinct(Projections.Property<DeviceKeyboardPoco>(x => x.Type))).Where(
                         x => x.Type != null).And(x => x.Type != "").List<string>();
         }

         public IList<string> GetAllDistinctKeyboardCaption()
         {
             return
                 session.QueryOver<DeviceKeyboardPoco>().Select(
                     Projections.Distinct(Projections.Property<DeviceKeyboardPoco>(x => x.Caption))).Where(
                         x => x.Caption != null).And(x => x.Caption != "").List<string>();
         }

         public IList<string> GetAllDistinctKeyboardManufacturer()
         {
             return
                 session.QueryOver<DeviceKeyboardPoco>().Select(
                     Projections.Distinct(Projections.Property<DeviceKeyboardPoco>(x => x.Manufacturer))).Where(
                         x => x.Manufacturer != null).And(x => x.Manufacturer != "").List<string>();
         }

         public IList<string> GetAllDistinctKeyboardModel()
         {
             return
                 session.QueryOver<DeviceKeyboardPoco>().Select(
                     Projections.Distinct(Projections.Property<DeviceKeyboardPoco>(x => x.Model))).Where(
                         x => x.Model != null).And(x => x.Model != "").List<string>();
         }

         /// <summary>
         /// The printer lookups read DevicePrinterPoco the same way, one column per method.
         /// </summary>
         public IList<string> GetAllDistinctPrinterModel()
         {
             return
                 session.QueryOver<DevicePrinterPoco>().Select(
                     Projections.Distinct(Projections.Property<DevicePrinterPoco>(x => x.Model))).Where(
                         x => x.Model != null).And(x => x.Model != "").List<string>();
         }

         public IList<string> GetAllDistinctPrinterDriver()
         {
             return
                 session.QueryOver<DevicePrinterPoco>().Select(
                     Projections.Distinct(Projections.Property<DevicePrinterPoco>(x => x.Driver))).Where(
                         x => x.Driver != null).And(x => x.Driver != "").List<string>();
         }

         public IList<string> GetAllDistinctPrinterPort()
         {
             return
                 session.QueryOver<DevicePrinterPoco>().Select(
                     Projections.Distinct(Projections.Property<DevicePrinterPoco>(x => x.Port))).Where(
                         x => x.Port != null).And(x => x.Port != "").List<string>();
         }

         public IList<string> GetAllDistinctPrinterManufacturer()
         {
             return
                 session.QueryOver<DevicePrinterPoco>().Select(
                     Projections.Distinct(Projections.Property<DevicePrinterPoco>(x => x.Manufacturer))).Where(
                         x => x.Manufacturer != null).And(x => x.Manufacturer != "").List<string>();
         }

         /// <summary>
         /// The sound card lookups run against CardSoundPoco with the same null and empty
         /// exclusion.
         /// </summary>
         public IList<string> GetAllDistinctSoundModel()
         {
             return
                 session.QueryOver<CardSoundPoco>().Select(
                     Projections.Distinct(Projections.Property<CardSoundPoco>(x => x.Model))).Where(
                         x => x.Model != null).And(x => x.Model != "").List<string>();
         }

         public IList<string> GetAllDistinctSoundManufacturer()
         {
             return
                 session.QueryOver<CardSoundPoco>().Select(
                     Projections.Distinct(Projections.Property<CardSoundPoco>(x => x.Manufacturer))).Where(
                         x => x.Manufacturer != null).And(x => x.Manufacturer != "").List<string>();
         }

         public IList<string> GetAllDistinctSoundDescription()
         {
             return
                 session.QueryOver<CardSoundPoco>().Select(
                     Projections.Distinct(Projections.Property<CardSoundPoco>(x => x.Description))).Where(
                         x => x.Description != null).And(x => x.Description != "").List<string>();
         }


         /// <summary>
         /// DISTINCT is applied to the stored DateTime values, and each one is then formatted with
         /// ToShortDateString in the current culture after loading. Because the time of day is
         /// dropped only after de-duplication, installs at 10:00 and 15:30 on the same day give two
         /// equal strings. Rows equal to DateTime.MinValue are excluded before projection.
         /// </summary>
         public IList<string> GetAllDistinctApplicationInstalledDate()
         {
             return
                 session.QueryOver<ApplicationInstalledPoco>().Select(
                    Projections.Distinct(Projections.Property<ApplicationInstalledPoco>(x => x.InstallDate))).
                    Where(x=>x.InstallDate != DateTime.MinValue).List<DateTime>().ToList().ConvertAll(
                         x =>x.ToShortDateString());
         }

        /// <summary>
        /// Only null is filtered in SQL, and no DISTINCT is sent. Every description row is loaded,
        /// and then the empty strings are removed and duplicates collapsed in memory by LINQ
        /// Distinct. That uses ordinal string equality, so case variants stay separate regardless
        /// of database collation.
        /// </summary>
        public IList<string> GetAllDistinctApplicationInstalledDescription()
        {
            return
                 session.QueryOver<ApplicationInstalledPoco>().Select(x=>x.Description).Where(x=>x.Description!=null).List<string>().Where(x=> x!=string.Empty).Distinct().ToList();
        }

        /// <summary>
        /// Only sizes greater than zero pass the filter. The distinct values are turned into text
        /// with ToString after loading, so they follow culture-independent integer formatting such
        /// as "2048".
        /// </summary>
        public IList<string> GetAllDistinctApplicationInstalledSize()
         {
             return
                 session.QueryOver<ApplicationInstalledPoco>().Select(
                    Projections.Distinct(Projections.Property<ApplicationInstalledPoco>(x => x.InstalledSize))).
                    Where(x => x.InstalledSize > 0.0).List<int>().ToList().ConvertAll(
                         x => x.ToString());
         }

         /// <summary>
         /// Names, publishers and versions come from ApplicationGlobalPoco rather than from
         /// ApplicationInstalledPoco, which is used by the date, description and size lookups.
         /// </summary>
         public IList<string> GetAllDistinctApplicationInstalledName()
         {
             return
                 session.QueryOver<ApplicationGlobalPoco>().Select(
                    Projections.Distinct(Projections.Property<ApplicationGlobalPoco>(x => x.Name))).
                    Where(x => x.Name != null).And(x => x.Name != "").List<string>();
         }

        /// <summary>
        /// Returns one object array per distinct non-empty application name that has a non-zero
        /// UninstallerOption. Element 0 is the smallest option for that name and element 1 is the
        /// name, following the SelectMin then SelectGroup order. For example, rows (App, 3) and
        /// (App, 1) give [1, "App"]. Rows with option 0 are removed before grouping, so a name
        /// whose rows all have 0 is absent.
        /// </summary>
        public IList<object[]>GetListOfInstalledAppWithUninstallDetail()
        {
             return
                 session.QueryOver<ApplicationInstalledPoco>().
                     SelectList(
                         list =>
                         list.SelectMin(x => x.UninstallerOption).SelectGroup(x => x.Name)).Where(
                             x => x.Name != null).And(x => x.Name != "").And(x=> x.UninstallerOption!=0).List<object[]>();
        }

        public IList<string> GetAllDistinctApplicationInstalledPublisher()
        {
            return
                 session.QueryOver<ApplicationGlobalPoco>().Select(
                    Projections.Distinct(Projections.Property<ApplicationGlobalPoco>(x => x.Publisher))).
                    Where(x => x.Publisher != null).And(x => x.Publisher != "").List<string>();
        }
        
        public IList<string> GetAllDistinctApplicationInstalledVersion()
        {
            return
                 session.QueryOver<ApplicationGlobalPoco>().Select(
                    Projections.Distinct(Projections.Property<ApplicationGlobalPoco>(x => x.Version))).
                    Where(x => x.Version != null).And(x => x.Version != "").List<string>();
        }

         /// <summary>
         /// The operating system and hardware lookups exclude only values equal to the four-letter
         /// text "null". Database NULLs are also dropped, because comparing NULL with a value is
         /// not true under SQL three-valued logic, but empty strings pass through.
         /// </summary>
         public IList<string> GetAllDistinctOsBuildNumber()
         {
             return
                 session.QueryOver<OperatingSystemPoco>().Select(
                    Projections.Distinct(Projections.Property<OperatingSystemPoco>(x => x.BuildNumber))).
                    Where(x => x.BuildNumber !="null").List<string>();
         }

         /// <summary>
         /// The product id lookup uses the same literal "null" exclusion on OperatingSystemPoco.
         /// </summary>
         public IList<string> GetAllDistinctOsProductId()
         {
             return
                 session.QueryOver<OperatingSystemPoco>().Select(
                    Projections.Distinct(Projections.Property<OperatingSystemPoco>(x => x.ProductId))).
                    Where(x => x.ProductId != "null").List<string>();
         }

         /// <summary>
         /// BIOS serials are filtered the same way, so an empty serial can appear as one entry of
         /// the result.
         /// </summary>
         public IList<string> GetAllDistinctBiosSerialNumber()
         {
             return
                 session.QueryOver<BiosPoco>().Select(
                    Projections.Distinct(Projections.Property<BiosPoco>(x => x.Serial))).
                    Where(x => x.Serial != "null").List<string>();
         }

         /// <summary>
         /// Processor serials follow the identical rule, with duplicates across machines collapsed
         /// by DISTINCT.
         /// </summary>
         public IList<string> GetAllDistinctProcessorSerialNumber()
         {
             return
                 session.QueryOver<ProcessorPoco>().Select(
                    Projections.Distinct(Projections.Property<ProcessorPoco>(x => x.Serial))).
                    Where(x => x.Serial != "null").List<string>();
         }

         /// <summary>
         /// Motherboard serials use the same projection and filter, one entry per distinct stored
         /// value.
         /// </summary>
         public IList<string> GetAllDistinctMotherBoardSerialNumber()
         {
             return
                 session.QueryOver<MotherboardPoco>().Select(
                    Projections.Distinct(Projections.Property<MotherboardPoco>(x => x.Serial))).
                    Where(x => x.Serial != "null").List<string>();
         }
    }
}

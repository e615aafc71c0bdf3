/*
 * Builds lists of the distinct values stored for single properties of inventory records (video
 * cards, disks, partitions, monitors and pointing devices), so callers get each value once. Each
 * method runs one NHibernate QueryOver on the class's session. That query projects a single column
 * through SELECT DISTINCT, drops missing values in the same SQL statement and returns the rows as
 * strings. Text columns lose null and empty strings, while the numeric size and free-space columns
 * lose anything not above zero and are then turned into decimal text. The methods share no state
 * beyond the session and can be called in any order. None sorts its result, so the order is
 * whatever the database returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Impl;
using NHibernate.SqlCommand;
using NHibernate.Type;
using System.Collections;
using NHibernate.Transform;
using System.Globalization;
using NHibernate.Linq;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.Manager.Common.Domain.Inventory.Drive;

namespace Miletia.Dao.Repository.Common
{
    public partial class DaoAgent : DaoBase<AgentPoco, int>
    {
        /// <summary>
        /// Both conditions go into the SQL WHERE clause, so a NULL or empty resolution never
        /// reaches the DISTINCT set. A value made only of spaces, such as " ", is not equal to ""
        /// and is still returned. With no video card rows, or none with a resolution, the result is
        /// an empty list.
        /// </summary>
        public IList<string> GetAllDistinctVideoCardResolution()
        {
            // The Where call may follow Select because QueryOver collects restrictions and
            // projections separately and emits a single SELECT DISTINCT ... WHERE ... statement
            // whatever the call order.
            return session.QueryOver<CardVideoPoco>().
                Select(
                    Projections.Distinct(Projections.Property<CardVideoPoco>(x => x.Resolution)))
                .Where(x => x.Resolution != null).And(x => x.Resolution != "")
                .List<string>();
        }

        /// <summary>
        /// Distinct runs in the database, so whether two model strings that differ only in case
        /// count as one entry depends on the column's collation, not on C# string comparison.
        /// </summary>
        public IList<string> GetAllDistinctVideoCardModel()
        {

            return session.QueryOver<CardVideoPoco>().
                Select(
                    Projections.Distinct(Projections.Property<CardVideoPoco>(x => x.Model)))
                .Where(x => x.Model != null).And(x => x.Model != "")
                .List<string>();
        }

        public IList<string> GetAllDistinctVideoCardChipset()
        {

            return session.QueryOver<CardVideoPoco>().
                Select(
                    Projections.Distinct(Projections.Property<CardVideoPoco>(x => x.Chipset)))
                .Where(x => x.Chipset != null).And(x => x.Chipset != "")
                .List<string>();
        }


        /// <summary>
        /// Manufacturer names come back exactly as stored, with no trimming, so "WD" and "WD "
        /// appear as separate entries.
        /// </summary>
        public IList<string> GetAllDistinctDiskManufacturer()
        {
            return session.QueryOver<DriveDiskPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DriveDiskPoco>(x => x.Manufacturer)))
                .Where(x => x.Manufacturer != null).And(x => x.Manufacturer != "")
                .List<string>();
        }

        public IList<string> GetAllDistinctDiskModel()
        {
            return session.QueryOver<DriveDiskPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DriveDiskPoco>(x => x.Model)))
                .Where(x => x.Model != null).And(x => x.Model != "")
                .List<string>();
        }

        /// <summary>
        /// The size filter uses And with no preceding Where. In QueryOver, And adds the same
        /// restriction as Where, so zero and negative sizes are removed in SQL. The remaining Int64
        /// values are copied into a List so ConvertAll can build a new List&lt;string&gt;. Because
        /// only positive numbers remain, the parameterless ToString() gives plain digits with no
        /// sign or separators: 500107862016 becomes "500107862016", the same text the
        /// invariant-culture conversions in the other numeric lists produce.
        /// </summary>
        public IList<string> GetAllDistinctDiskSize()
        {
            return session.QueryOver<DriveDiskPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DriveDiskPoco>(x => x.Size)))
                    .And(x => x.Size > 0)
                .List<Int64>().ToList().ConvertAll<string>(delegate (Int64 x) { return x.ToString(); });


        }

        public IList<string> GetAllDistinctDiskDescription()
        {
            return session.QueryOver<DriveDiskPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DriveDiskPoco>(x => x.Description)))
                .Where(x => x.Description != null).And(x => x.Description != "")
                .List<string>();
        }

        public IList<string> GetAllDistinctDiskType()
        {
            return session.QueryOver<DriveDiskPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DriveDiskPoco>(x => x.Type)))
                .Where(x => x.Type != null).And(x => x.Type != "")
                .List<string>();
        }

        public IList<string> GetAllDistinctDiskName()
        {
            return session.QueryOver<DriveDiskPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DriveDiskPoco>(x => x.Name)))
                .Where(x => x.Name != null).And(x => x.Name != "")
                .List<string>();
        }

        public IList<string> GetAllDistinctDiskStatus()
        {
            return session.QueryOver<DriveDiskPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DriveDiskPoco>(x => x.Status)))
                .Where(x => x.Status != null).And(x => x.Status != "")
                .List<string>();
        }

        public IList<string> GetAllDistinctDiskVersion()
        {
            return session.QueryOver<DriveDiskPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DriveDiskPoco>(x => x.Version)))
                .Where(x => x.Version != null).And(x => x.Version != "")
                .List<string>();
        }

        /// <summary>
        /// Free-space values are made distinct as numbers before conversion, so two rows holding
        /// 1024 yield a single "1024". The invariant culture keeps the text independent of the
        /// regional settings of the process.
        /// </summary>
        public IList<string> GetAllDistinctDiskFree()
        {
            return session.QueryOver<DriveDiskPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DriveDiskPoco>(x => x.Free)))
                    .And(x => x.Free > 0)
                    .List<Int64>().ToList().ConvertAll<string>(delegate (Int64 x) { return x.ToString(CultureInfo.InvariantCulture); });
        }

        /// <summary>
        /// Partition queries read DrivePartitionPoco rather than DriveDiskPoco, so these lists
        /// reflect partition rows even where a disk has a property of the same name.
        /// </summary>
        public IList<string> GetAllDistinctPartitionFileSystem()
        {
            return session.QueryOver<DrivePartitionPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DrivePartitionPoco>(x => x.FileSystem)))
                .Where(x => x.FileSystem != null).And(x => x.FileSystem != "")
                .List<string>();
        }

        public IList<string> GetAllDistinctPartitionFree()
        {
            return session.QueryOver<DrivePartitionPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DrivePartitionPoco>(x => x.Free)))
                .And(x => x.Free > 0)
                .List<Int64>().ToList().ConvertAll<string>(delegate (Int64 x) { return x.ToString(CultureInfo.InvariantCulture); });
        }

        /// <summary>
        /// Letters are compared as stored, so if some rows hold "C:" and others "C", both forms are
        /// listed.
        /// </summary>
        public IList<string> GetAllDistinctPartitionLetter()
        {
            return session.QueryOver<DrivePartitionPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DrivePartitionPoco>(x => x.Letter)))
                .Where(x => x.Letter != null).And(x => x.Letter != "")
                .List<string>();
        }

        /// <summary>
        /// A partition whose size is 0 is left out, so the list holds only positive sizes rendered
        /// as digits, for example 104857600 becoming "104857600".
        /// </summary>
        public IList<string> GetAllDistinctPartitionSize()
        {
            return session.QueryOver<DrivePartitionPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DrivePartitionPoco>(x => x.Size)))
                .And(x => x.Size > 0)
                .List<Int64>().ToList().ConvertAll<string>(delegate (Int64 x) { return x.ToString(CultureInfo.InvariantCulture); });
        }

        public IList<string> GetAllDistinctPartitionType()
        {
            return session.QueryOver<DrivePartitionPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DrivePartitionPoco>(x => x.Type)))
                .Where(x => x.Type != null).And(x => x.Type != "")
                .List<string>();
        }

        public IList<string> GetAllDistinctPartitionVolumeName()
        {
            return session.QueryOver<DrivePartitionPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DrivePartitionPoco>(x => x.VolumeName)))
                .Where(x => x.VolumeName != null).And(x => x.VolumeName != "")
                .List<string>();
        }

        /// <summary>
        /// Libelle is used as the property name as it stands. The filter and the distinct
        /// projection follow the same rules as the other text lists.
        /// </summary>
        public IList<string> GetAllDistinctMonitorLibelle()
        {
            return session.QueryOver<DeviceMonitorPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DeviceMonitorPoco>(x => x.Libelle)))
                .Where(x => x.Libelle != null).And(x => x.Libelle != "")
                .List<string>();
        }

        public IList<string> GetAllDistinctMonitorMonitorType()
        {
            return session.QueryOver<DeviceMonitorPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DeviceMonitorPoco>(x => x.MonitorType)))
                .Where(x => x.MonitorType != null).And(x => x.MonitorType != "")
                .List<string>();
        }


        public IList<string> GetAllDistinctMonitorDescription()
        {
            return session.QueryOver<DeviceMonitorPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DeviceMonitorPoco>(x => x.Description)))
                .Where(x => x.Description != null).And(x => x.Description != "")
                .List<string>();
        }

        public IList<string> GetAllDistinctMonitorCaption()
        {

            return session.QueryOver<DeviceMonitorPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DeviceMonitorPoco>(x => x.Caption)))
                .Where(x => x.Caption != null).And(x => x.Caption != "")
                .List<string>();
        }

        /// <summary>
        /// BuildDate is compared with "" and read through List&lt;string&gt;, so the projection is
        /// treated as text. Dates come back in whatever form they were stored, without parsing or
        /// date ordering.
        /// </summary>
        public IList<string> GetAllDistinctMonitorBuildDate()
        {

            return session.QueryOver<DeviceMonitorPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DeviceMonitorPoco>(x => x.BuildDate)))
                .Where(x => x.BuildDate != null).And(x => x.BuildDate != "")
                .List<string>();
        }

        /// <summary>
        /// Pointing-device lists query DevicePointingPoco and, like the monitor lists, return an
        /// empty list when no row has a non-empty value.
        /// </summary>
        public IList<string> GetAllDistinctPointerDescription()
        {
            return session.QueryOver<DevicePointingPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DevicePointingPoco>(x => x.Description)))
                .Where(x => x.Description != null).And(x => x.Description != "")
                .List<string>();
        }

        public IList<string> GetAllDistinctPointerType()
        {
            return session.QueryOver<DevicePointingPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DevicePointingPoco>(x => x.Type)))
                .Where(x => x.Type != null).And(x => x.Type != "")
                .List<string>();

        }

        /// <summary>
        /// Caption values repeated across many devices collapse to one entry, and the number of
        /// devices per caption is not returned.
        /// </summary>
        public IList<string> GetAllDistinctPointerCaption()
        {

            return session.QueryOver<DevicePointingPoco>().
                Select(
                    Projections.Distinct(Projections.Property<DevicePointingPoco>(x => x.Caption)))
                .Where(x => x.Caption != null).And(x => x.Caption != "")
                .List<string>();

        }

    }
}

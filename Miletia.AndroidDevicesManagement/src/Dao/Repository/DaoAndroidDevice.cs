/*
 * Looks up Android device records through the NHibernate session inherited from DaoGapi. One
 * lookup finds a single record by its exact current name. The other gathers every record tied to a
 * device across renames: rows with the current name, rows whose stored raw JSON lists that name as
 * a former one, and rows named with supplied earlier names.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Type;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.Dao;
using Miletia.Dao.Utils;

namespace Miletia.AndroidDevicesManagement.Dao.Repository
{
    public class DaoAndroidDevice : DaoGapi<AndroidDevicePoco>
    {
        public DaoAndroidDevice(DaoTransaction transaction) : base(transaction)
        {}

        /// <summary>
        /// Whitespace-only names are rejected as if they were null. Returns null when no record has
        /// exactly this Name.
        /// </summary>
        public AndroidDevicePoco Get(string deviceName)
        {
            if (string.IsNullOrWhiteSpace(deviceName))
                throw new ArgumentNullException(nameof(deviceName));

            AndroidDevicePoco androidDevicePoco = null;

            var result =
                session.QueryOver<AndroidDevicePoco>(() => androidDevicePoco)
                    .Where(Restrictions.Eq(Projections.Property(() => androidDevicePoco.Name), deviceName));
            return result.SingleOrDefault<AndroidDevicePoco>();
        }

        public IList<AndroidDevicePoco> Get(string deviceName, string[] previousDeviceNames)
        {
            if (string.IsNullOrWhiteSpace(deviceName))
                throw new ArgumentNullException(nameof(deviceName));

            AndroidDevicePoco androidDevicePoco = null;

            // check in raw device 
            var subWhere = new SQLCriterion(SqlString.Parse("EXISTS (SELECT 1 FROM OPENJSON({alias}.RawDevice, '$.previousDeviceNames') WHERE value = ?)"), new object[]{ deviceName }, new IType[] { NHibernateUtil.String });
            // current name or previous
            var where = Restrictions.Disjunction().Add(Restrictions.Eq(Projections.Property(() => androidDevicePoco.Name), deviceName)).Add(subWhere);
            // Example: deviceName B with previousDeviceNames [A] returns rows named B, rows whose
            // RawDevice lists B as a former name, and rows named A. A null or empty array leaves
            // only the first two conditions.
            if (previousDeviceNames != null && previousDeviceNames.Length > 0)
            {
                where.Add(QueryUtils.In<string>(() => androidDevicePoco.Name, previousDeviceNames));
            }
            var result = session.CreateCriteria<AndroidDevicePoco>(() => androidDevicePoco)
                    .Add(where)
                    .AddOrder(Order.Desc(Projections.Property(() => androidDevicePoco.CreationDate)))
                ;

            // Rows come newest CreationDate first, so index 0 is the most recently created record.
            // The list is empty when nothing matches.
            return result.List<AndroidDevicePoco>();
        }
    }
}

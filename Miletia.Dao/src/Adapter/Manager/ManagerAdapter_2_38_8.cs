/*
 * Adds FeatureUpdateVersion to the operating-system mapping. LoadEntity and ExtractModel guard
 * against null input themselves, delegate to the base, and then copy the extra field.
 * LoadInventory does not call the base. Instead it copies exactly six fields from the newly
 * received record into the existing one.
 */
using System;
using Miletia.Common.Models.Inventory;
using Miletia.Manager.Common.Domain.Inventory.System;

namespace Miletia.Dao.Adapter.Manager
{
	public class ManagerAdapter_2_38_8 : ManagerAdapter_2_38_7
	{
        public ManagerAdapter_2_38_8() : this(null)
        {
        }

        public ManagerAdapter_2_38_8(DaoTransaction transaction) : base(transaction)
        {
            MinVersion = new Version(2, 38, 8);

            Parser = new WrapParserV1(this);
        }

        /// <summary>
        /// The null check runs before the base. On null input the error is logged and false is
        /// returned without calling the base.
        /// </summary>
        protected override bool LoadEntity(OperatingSystemPoco poco, OperatingSystemInformationsModel dto)
        {
            bool isOk = true;

            if (poco != null && dto != null)
            {
                isOk = base.LoadEntity(poco, dto);

                // This is copied even when the base returned false.
                poco.FeatureUpdateVersion = dto.FeatureUpdateVersion;
            }
            else
            {
                _logger.Error("OperatingSystemPoco is null ? : {0},OperatingSystemInformationsModel is null ? : {1}",
                    poco is null, dto is null);

                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// A null poco returns false with result untouched.
        /// </summary>
        protected override bool ExtractModel(OperatingSystemPoco poco, ref OperatingSystemInformationsModel result)
        {
            bool isOk = true;

            if (poco is null)
            {
                isOk = false;
            }
            else
            {
                if (result is null)
                {
                    // The result is created before the base call, so the base always receives a
                    // non-null instance.
                    result = new OperatingSystemInformationsModel();
                }

                isOk = base.ExtractModel(poco, ref result);

                // This is copied whatever the base returned; the method's return value is the base
                // result.
                result.FeatureUpdateVersion = poco.FeatureUpdateVersion;
            }

            return isOk;
        }

        /// <summary>
        /// Replaces the inherited merge instead of extending it: only these six fields are
        /// overwritten, and every other field of operatingSystem keeps its old value. Neither
        /// argument is checked for null.
        /// </summary>
        protected override void LoadInventory(OperatingSystemPoco operatingSystem, OperatingSystemPoco newOperatingSystem)
        {
            operatingSystem.BuildNumber = newOperatingSystem.BuildNumber;
            operatingSystem.OsAndSp = newOperatingSystem.OsAndSp;
            operatingSystem.OsName = newOperatingSystem.OsName;
            operatingSystem.ProductId = newOperatingSystem.ProductId;
            operatingSystem.Architecture = newOperatingSystem.Architecture;
            operatingSystem.FeatureUpdateVersion = newOperatingSystem.FeatureUpdateVersion;
        }
    }
}

/*
 * Adds drive status and numeric sizes for disks, partitions, memory and video cards on top of
 * ManagerAdapter_1_6_0. The extract overrides let the base build the model and then copy Status.
 * The load overrides check for null, and most of them call the base before parsing size strings
 * into long fields. The TryParse paths store 0 when the text is not a number. The disk-information
 * path uses Parse and only logs a failure, leaving the old value.
 */
using System;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Models.Inventory;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Inventory;
using Miletia.Manager.Common.Models;

namespace Miletia.Dao.Adapter.Manager
{
	public class ManagerAdapter_2_4_0 : ManagerAdapter_1_6_0
	{
        public ManagerAdapter_2_4_0() : this(null)
        {
        }

        public ManagerAdapter_2_4_0(DaoTransaction transaction) : base(transaction)
        {
            MinVersion = new Version(2, 4, 0);

            Parser = new WrapParserV1(this);
        }

        #region drive

        /// <summary>
        /// Status is copied whatever the base returns, onto the instance the base left in model.
        /// </summary>
        protected override bool ExtractModel(DriveDiskPoco poco, ref Miletia.Manager.Common.Inventory.DriveDisk model)
        {
            bool isOk = base.ExtractModel(poco, ref model);

            model.Status = poco.Status;

            return isOk;
        }

        /// <summary>
        /// Does not call the base. Returns false for a null argument or a blank DiskFree or
        /// DiskSize. Returns true once both strings are non-blank, even if parsing fails.
        /// </summary>
        protected override bool LoadEntity(DriveDiskPoco poco, DiskDriveInformationsModel model)
        {
            var isOk = false;

            if (!ReferenceEquals(poco, null) && !ReferenceEquals(model, null))
            {
                poco.Status = model.Status;

                // Status has already been written at this point, even if this check fails.
                if (!string.IsNullOrWhiteSpace(model.DiskFree) && !string.IsNullOrWhiteSpace(model.DiskSize))
                {
                    try
                    {
                        // Free is assigned before Size is parsed. For example, DiskFree "100" with
                        // DiskSize "abc" sets Free to 100, logs the FormatException and keeps the
                        // old Size.
                        poco.Free = Int64.Parse(model.DiskFree);
                        poco.Size = Int64.Parse(model.DiskSize);
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e.Message);
                    }

                    isOk = true;
                }
                else
                {
                    // Both raw values are logged so the blank one can be identified.
                    _logger.Error("Impossible to parse null or empty value for DiskFree ({0}) or DiskSize ({1})", model.DiskFree, model.DiskSize);
                }
            }
            return isOk;
        }

        /// <summary>
        /// This is the same Status step as the other extract override, for the DiskDriveModel
        /// shape.
        /// </summary>
        protected override bool ExtractModel(DriveDiskPoco poco, ref Miletia.Common.Models.Inventory.DiskDriveModel model)
        {
            bool isOk = base.ExtractModel(poco, ref model);

            model.Status = poco.Status;

            return isOk;
        }

        /// <summary>
        /// Status is set before the base call, so it is kept even when the base fails. Size is only
        /// overwritten on success.
        /// </summary>
        protected override bool LoadEntity(DriveDiskPoco poco, DiskDriveModel model)
        {
            var isOk = false;

            if (!ReferenceEquals(poco, null) && !ReferenceEquals(model, null))
            {
                poco.Status = model.Status;

                isOk = base.LoadEntity(poco, model);

                if (isOk)
                {
                    try
                    {
                        // TryParse yields 0 for text that is not a plain integer. For example,
                        // "512" gives 512, while null or "512 GB" gives 0 and overwrites the
                        // stored size.
                        long.TryParse(model.Size, out long size);
                        poco.Size = size;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                    }
                }
            }

            return isOk;
        }

        /// <summary>
        /// FreeSpace and TotalSize are parsed independently. For example, FreeSpace "x" with
        /// TotalSize "2048" stores Free 0 and Size 2048.
        /// </summary>
        protected override bool LoadEntity(DrivePartitionPoco poco, PartitionModel model)
        {
            var isOk = false;

            if (!ReferenceEquals(poco, null) && !ReferenceEquals(model, null))
            {
                isOk = base.LoadEntity(poco, model);

                if (isOk)
                {
                    try
                    {
                        long.TryParse(model.FreeSpace, out long free);
                        poco.Free = free;
                        long.TryParse(model.TotalSize, out long size);
                        poco.Size = size;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                    }
                }
            }

            return isOk;
        }

        /// <summary>
        /// The memory size string becomes poco.Size after a successful base load; unparsable text
        /// stores 0.
        /// </summary>
        protected override bool LoadEntity(CardMemoryPoco poco, MemoryModel model)
        {
            var isOk = false;

            if (!ReferenceEquals(poco, null) && !ReferenceEquals(model, null))
            {
                isOk = base.LoadEntity(poco, model);

                if (isOk)
                {
                    try
                    {
                        long.TryParse(model.Size, out long size);
                        poco.Size = size;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                    }
                }
            }

            return isOk;
        }

        /// <summary>
        /// The video memory string becomes MemoryQuantity after a successful base load; unparsable
        /// text stores 0.
        /// </summary>
        protected override bool LoadEntity(CardVideoPoco poco, VideoCardModel model)
        {
            var isOk = false;

            if (!ReferenceEquals(poco, null) && !ReferenceEquals(model, null))
            {
                isOk = base.LoadEntity(poco, model);

                if (isOk)
                {
                    try
                    {
                        long.TryParse(model.Memory, out long mem);
                        poco.MemoryQuantity = mem;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                    }
                }
            }

            return isOk;
        }

        #endregion
    }
}

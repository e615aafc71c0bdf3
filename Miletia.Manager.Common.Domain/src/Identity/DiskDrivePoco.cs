using Miletia.Common.Agent;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Identity
{
    /// <summary>
    /// Plain Old CLR Object representing a disk drive.
    /// </summary>
    public class DiskDrivePoco : Entity
    {
        /// <summary>
        /// Model and SerialNumber are copied both ways unchanged, so a null on either side stays
        /// null.
        /// </summary>
        public virtual string Model { get; set; }

        public virtual string SerialNumber { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public DiskDrivePoco()
        {
            Model = null;
            SerialNumber = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiskDrivePoco"/> class.
        /// </summary>
        /// <param name="diskDrive">The disk drive.</param>
        public DiskDrivePoco(DiskDrive diskDrive)
        {
            Model = diskDrive.Model;
            SerialNumber = diskDrive.SerialNumber;
        }

        /// <summary>
        /// Extracts a DiskDrive instance from this POCO.
        /// </summary>
        /// <returns></returns>
        public virtual DiskDrive ExtractDiskDrive()
        {
            return new DiskDrive { Model = Model, SerialNumber = SerialNumber };
        }
    }
}

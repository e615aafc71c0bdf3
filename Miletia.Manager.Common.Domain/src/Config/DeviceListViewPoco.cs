/*
 * Holds one device's row data for a device list view: agent identity, online, enrollment and
 * write-filter state, OS, network and hardware details, its group and its tags. It derives from
 * Entity and has no logic. Every property is a virtual auto-property, so a derived class can
 * override it, and [Serializable] lets .NET serializers copy instances whole.
 */
using System;
using Miletia.Common;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Config
{
    [Serializable]
    public class DeviceListViewPoco : Entity
    {
        /// <summary>
        /// Guid is a value type, so an AgentIdentifier that was never assigned reads as Guid.Empty,
        /// not null.
        /// </summary>
        public virtual Guid AgentIdentifier { get; set; }
       
        public virtual bool WriteFilterState { get; set; } //Write Filter mode
      
        public virtual string MachineName { get; set; }
       
        public virtual Boolean IsOnline { get; set; }
        
        /// <summary>
        /// Date d'enrollement du device.
        /// </summary>
        public virtual DateTime EnrollementDate { get; set; }
        
        /// <summary>
        /// Etat du device.
        /// </summary>
        public virtual EnrollementState EnrollementState { get; set; }
        
        /// <summary>
        /// LastPulse and CreateDate are non-nullable DateTime values. When never assigned they hold
        /// DateTime.MinValue, so an unset time cannot be found with a null check.
        /// </summary>
        public virtual DateTime LastPulse { get; set; }
              
        public virtual DateTime CreateDate { get; set; }
        
        public virtual string DeviceAgentVersion { get; set; }
                
        /// <summary>
        /// IsInPersistance and IsInPersistanceFuture are separate flags, and nothing here keeps
        /// them consistent with each other or with WriteFilterState.
        /// </summary>
        public virtual Boolean IsInPersistance { get; set; }

        public virtual Boolean IsInPersistanceFuture { get; set; } 

        public virtual string WriteFilterType { get; set; }
 
        public virtual bool IsLocalServer { get; set; }

        public virtual bool WriteFiltersAvailable { get; set; }

        /// <summary>
        /// Inventaire activation flag
        /// </summary>
        public virtual bool InventoryEnabled { get; set; }

        #region prop added for future ListViewPoco
        
        public virtual LicenseType Licence { get; set; }
      
        public virtual OperatingSystemType OperatingSystemType { get; set; }
      
        public virtual string OsName { get; set; }
     
        public virtual string OsAndSp { get; set; }
        
        public virtual string Model { get; set; }
       
        public virtual string IpAddress { get; set; } 
       
        public virtual string MacAddress { get; set; }
       
        public virtual string NetworkAddress { get; set; }
        
        public virtual Boolean Removed { get; set; }
        
        /// <summary>
        /// Group holds the GroupManual object itself rather than a key, and as a reference it stays
        /// null until assigned.
        /// </summary>
        public virtual GroupManual Group { get; set; }
        
        /// <summary>
        /// The tags are fixed slots, Tag1 to Tag5 and TagAuto1 to TagAuto5, each its own string
        /// property rather than a collection, so adding a slot means adding a property.
        /// </summary>
        public virtual string Tag1 { get; set; }
       
        public virtual string Tag2 { get; set; }
        
        public virtual string Tag3 { get; set; }
        
        public virtual string Tag4 { get; set; }
        
        public virtual string Tag5 { get; set; }
        
        public virtual string TagAuto1 { get; set; }
        
        public virtual string TagAuto2 { get; set; }
        
        public virtual string TagAuto3 { get; set; }
      
        public virtual string TagAuto4 { get; set; }
      
        public virtual string TagAuto5 { get; set; }
      
        public virtual bool Dhcp { get; set; }

        public virtual string Manufacturer { get; set; }

        #endregion

    }
}

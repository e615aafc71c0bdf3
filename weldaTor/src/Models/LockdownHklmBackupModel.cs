/*
 * Pairs a string key with a RegistryDetails entry describing one registry operation.
 */
using Microsoft.Win32;

namespace weldaTor.Models
{
    public class LockdownHklmBackupModel
    {
        public string key { get; set; }
        public RegistryDetails value { get; set; }
    }
}

/*
 * Plain settable record of a profile's SID, local path and load state.
 */
namespace Miletia.Common.Windows.Models
{
    public class UserProfile
    {
        public string Sid { get; set; }
        public string LocalPath { get; set; }
        public bool IsLoaded { get; set; }
    }
}

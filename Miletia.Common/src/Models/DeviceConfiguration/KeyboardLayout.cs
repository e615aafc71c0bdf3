/*
 * A keyboard layout entry, with language, code and a current flag, that sorts by language name.
 */
using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class KeyboardLayout : IComparable<KeyboardLayout>
    {
        public String Language { get; set; }
        
        public String Code { get; set; }
        
        public Boolean Current { get; set; }
        
        #region IComparable<KeyboardLayout> Members

        public int CompareTo(KeyboardLayout other)
        {
            // Culture-sensitive string order; a null Language here or a null other throws
            // NullReferenceException.
            return this.Language.CompareTo(other.Language);
        }

        #endregion
    }
}

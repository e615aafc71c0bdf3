using System;
using System.Runtime.Serialization;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.WebManager
{
    [DataContract(Name = "license")]
    public class LicensePoco : Entity
    {
        #region members

        /// <summary>
        /// Code la license
        /// </summary>
        public virtual string Key { get; set; }

        /// <summary>
        /// Nom de la license
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// Date de la création de la license
        /// </summary>
        public virtual DateTime CreateDate { get; set; }

        #endregion        

        #region Methods

        /// <summary>
        /// Reduces a hash to a value from 0 to 9. For example, a hash of -27 gives -7 through the
        /// remainder, which becomes 7.
        /// </summary>
        public static int MakeHashkey(string value)
        {
            var hashkey = Utils.GetHashCode(value) % 10;
            if (hashkey < 0)
            {
                hashkey *= -1;
            }
            return hashkey;
        }

        #endregion
    }
}

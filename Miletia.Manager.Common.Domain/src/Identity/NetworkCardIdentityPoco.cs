using System;
using Miletia.Common.Agent;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Identity
{
    /// <summary>
    /// Plain Old CLR Object representing a network card.
    /// </summary>
    public class NetworkCardIdentityPoco : Entity
    {
        public virtual string Name { get; set; }

        public virtual string IPv4Address { get; set; }

        public virtual string IPv6Address { get; set; }

        public virtual string MacAddress { get; set; }

        public virtual int Type { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public NetworkCardIdentityPoco()
        {
            Name = null;
            IPv4Address = null;
            IPv6Address = null;
            MacAddress = null;
            Type = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkCardIdentityPoco"/> class.
        /// </summary>
        /// <param name="networkCard">The network card.</param>
        /// <exception cref="System.ArgumentNullException">Thrown if the network card parameter is null.</exception>     
        public NetworkCardIdentityPoco(NetworkCard networkCard)
        {
            if (networkCard == null)
            {
                throw new ArgumentNullException(nameof(networkCard));
            }
            Name = networkCard.Name;
            IPv4Address = networkCard.IPv4Address;
            IPv6Address = networkCard.IPv6Address;
            MacAddress = networkCard.MacAddress;
            // The adapter type enum is stored as its int value, so renumbering NetworkCard.Type
            // members changes how stored rows are read back.
            Type = (int) networkCard.AdapterType;
        }

        /// <summary>
        /// Extracts a NetworkCard instance from this POCO.
        /// </summary>
        public virtual NetworkCard ExtractNetworkCard()
        {
            return new NetworkCard { Name = Name, IPv4Address = IPv4Address, IPv6Address = IPv6Address, MacAddress = MacAddress, AdapterType = (NetworkCard.Type) Type };
        }
    }
}

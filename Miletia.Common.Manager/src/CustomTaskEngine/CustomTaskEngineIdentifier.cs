/*
 * Describes which queue entry a request is about, by numeric Id or by Guid, along with details
 * from the requesting agent such as versions and OS family. CheckEntry receives it. Each
 * constructor sets only one key and leaves the other at its default: 0 for Id or Guid.Empty for
 * Identifier.
 */
using System;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Common.Manager.CustomTaskEngine
{
    public class CustomTaskEngineIdentifier
    {
        public Guid Identifier
        {
            get;
            set;
        }

        public int Id
        {
            get;
            set;
        }

        public int FileIdentifier
        {
            get;
            set;
        }

        public bool HelloTime
        {
            get;
            set;
        }

        public string DeviceAgentVersion
        {
            get;
            set;
        }

        public string DotNetVersion
        {
            get;
            set;
        }

        public OSFamily OSFamily { get; set; }

        public CustomTaskEngineIdentifier()
        {
        }

        public CustomTaskEngineIdentifier(int id)
        {
            this.Id = id;
        }

        public CustomTaskEngineIdentifier(Guid guid)
        {
            this.Identifier = guid;
        }
    }
}

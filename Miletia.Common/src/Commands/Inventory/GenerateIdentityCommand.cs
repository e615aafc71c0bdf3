using System;
using Miletia.Common.Models.Inventory;

namespace Miletia.Common.Commands.Inventory
{
    [Serializable]
    [System.Runtime.InteropServices.Guid(GenerateIdentityCommand.GUID)]
    public class GenerateIdentityCommand : Command<IdentityModel>
    {
        public const string GUID = "5B0C3E2A-9D41-4F6E-8A27-C3E1D8F40B19";

        /// <summary>
        /// Same adapter and controller as GenerateHashCommand, which it replaces.
        /// </summary>
        public override Guid AdapterGuid
        {
            get { return new Guid("0a113aec-539a-4abd-8c72-926208f7408e"); }
        }

        public override Guid ControllerGuid
        {
            get { return new Guid("3680AD67-49EB-4F59-B336-3FE43474CD61"); }
        }

        public override Guid CommandGuid
        {
            get { return typeof(GenerateIdentityCommand).GUID; }
        }
    }
}

/*
 * Defines a serializable command whose result type is UniqueGuidModel; its adapter and controller
 * GUIDs equal those of GenerateHashCommand.
 */
using System;
using Miletia.Common.Models.Inventory;

namespace Miletia.Common.Commands.Inventory
{
    [Serializable]
    [System.Runtime.InteropServices.Guid(GetUniqueGuidCommand.GUID)]
    public class GetUniqueGuidCommand : Command<UniqueGuidModel>
    {
        public const string GUID = "6647CC3C-080C-40E6-9854-9BFA72EBA4A2";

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
            // This value comes from the Guid attribute, so it always equals GUID, and editing that
            // constant changes this command's identity.
            get { return typeof(GetUniqueGuidCommand).GUID; }
        }
    }
}

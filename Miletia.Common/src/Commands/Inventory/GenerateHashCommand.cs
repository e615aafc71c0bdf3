/*
 * Defines a serializable command whose result type is HashModel and which names its adapter,
 * controller and own command by GUID.
 */
using System;
using Miletia.Common.Models.Inventory;

namespace Miletia.Common.Commands.Inventory
{
    [Serializable]
    [System.Runtime.InteropServices.Guid(GenerateHashCommand.GUID)]
    public class GenerateHashCommand : Command<HashModel>
    {
        public const string GUID = "70138039-EE68-42A5-9691-2D599517D0E7";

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
            // Type.GUID reads the Guid attribute, which is set from GUID, so this returns the same
            // value as that constant.
            get { return typeof(GenerateHashCommand).GUID; }
        }
    }
}

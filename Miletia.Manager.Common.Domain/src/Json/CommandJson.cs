/*
 * Flattens a CommandPoco's binary command into a plain object of display and link fields; GetJson
 * copies each value once, so later changes to the command are not reflected.
 */
using System;
using System.Runtime.Serialization;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Common.Domain.Json
{
    [DataContract(Name = "miletia-d${Version}.common.domain.json.manager.miletia", Namespace = "common.domain.json.manager.miletia")]
    public class CommandJson
    {
        public int DependsOn { get; set; }
        
        /// <summary>
        /// GetJson sets this to the command's own name or, when that is null or empty, to the
        /// localized text keyed by its runtime class name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Taken from the binary command's WebGuid, not from the poco's own identity.
        /// </summary>
        public Guid Guid { get; set; }

        public bool IsEditable { get; set; }

        public bool IsViewable { get; set; }

        public bool IsNotLinkable { get; set; }

        /// <summary>
        /// BinaryCommand must not be null; non-editable commands report false for both editable
        /// flags.
        /// </summary>
        public static CommandJson GetJson(CommandPoco command)
        {
            // The as-cast yields null instead of throwing for commands without editing support,
            // which the flag checks below rely on.
            var editable = command.BinaryCommand as ICommandEditable;
            var binaryCommand = command.BinaryCommand;

            return new CommandJson()
            {
                DependsOn = binaryCommand.DependsOn,
                // We must set a name to the command
                Name = string.IsNullOrEmpty(binaryCommand.CommandName) ? Localization.Instance[binaryCommand.GetType().Name] : binaryCommand.CommandName,
                Guid = binaryCommand.WebGuid,
                IsEditable = editable != null && editable.IsEditable,
                IsViewable = editable != null && editable.IsViewable,
                IsNotLinkable = command.BinaryCommand.IsNotLinkable
            };
        }


        
    }
}

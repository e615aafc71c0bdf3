/*
 * Serializable command payload that carries an Active Directory path plus the message number, text
 * and parameters shared by IModelCommand types.
 */
using System;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class ActiveDirectoryInformationModel : IModelCommand
    {
        public string FullPath { get; set; }

        public int MessageNumber { get; set; }

        public string Message { get; set; }

        public string[] MessageParams { get; set; }
    }
}

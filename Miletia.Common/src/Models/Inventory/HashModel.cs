/*
 * Holds the result data of GenerateHashCommand: a message number, parameters and text, plus an
 * agent identifier, a hash string and network cards.
 */
using System;
using System.Security.Cryptography;
using Miletia.Common.Agent;
using Miletia.Common.Models.Inventory;


namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class HashModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
        public Guid AgentIdentifier { get; set; }
        public string Hash { get; set; }
        public NetworkCard[] NetworkCards { get; set; }
    }
}

using System;

namespace Miletia.Common.Models
{
    /// <summary>
    /// Fields of a file transfer, shared by the transfer models.
    /// </summary>
    [Serializable]
    public abstract class ModelTransfer : IModelTransfer
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public string Protocol { get; set; }

        public string TargetPath { get; set; }

        public string Path { get; set; }

        public long Size { get; set; }

        public string Hash { get; set; }

        public string Name { get; set; }

        public int RessourceId { get; set; }

        public Guid ResourceGuid { get; set; }

        public bool UseP2P { get; set; }

        public bool OverwriteFile { get; set; }
    }
}

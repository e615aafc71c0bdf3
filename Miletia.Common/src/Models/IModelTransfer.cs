/*
 * A command model that describes a transfer: protocol, path and target path, size, hash, name,
 * resource id and GUID, plus P2P and overwrite flags.
 */
namespace Miletia.Common.Models
{
    public interface IModelTransfer : IModelCommand
    {
        string Protocol { get; set; }

        string TargetPath { get; set; }

        string Path { get; set; }

        long Size { get; set; }

        string Hash { get; set; }

        string Name { get; set; }
        int RessourceId { get; set; }

        System.Guid ResourceGuid { get; set; }

        bool UseP2P { get;set;}

        bool OverwriteFile { get; set; }
    }
}

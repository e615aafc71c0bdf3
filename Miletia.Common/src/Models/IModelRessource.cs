/*
 * A command model that carries a resource: its id, name, compressor, raw bytes, destination path
 * and a send flag.
 */
namespace Miletia.Common.Models
{
    public interface IModelRessource : IModelCommand
    {
        int RessourceId { get; set; }

        string Compressor { get; set; }

        byte[] Ressources { get; set; }

        string DestinationPath { get; set; }

        string Name { get; set; }

        bool SendRessources { get; set; }
       
    }
}

using Google.Apis.Auth.OAuth2;

namespace Miletia.AndroidDevicesManagement.Models
{
    /// <summary>
    /// Pairs a Google API project id with the credential used for its calls.
    /// </summary>
    public interface IProject
    {
        /// <summary>
        /// Google API project identifier.
        /// </summary>
        string Identifier { get; }

        /// <summary>
        /// Google service account credentials. 
        /// </summary>
        ICredential Credential { get; }
    }
}

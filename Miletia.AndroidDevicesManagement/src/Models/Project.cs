/*
 * Loads a Google service account key file from the path AndroidEngine.MapPath gives for bin plus
 * the key file name. It scopes the credential with the two scopes in AndroidConstants and keeps
 * the resulting ServiceAccountCredential, whose ProjectId serves as Identifier.
 */
namespace Miletia.AndroidDevicesManagement.Models;

using System.IO;
using Google.Apis.Auth.OAuth2;
using Miletia.Common.Utils;

internal class Project : IProject
{
    private readonly ServiceAccountCredential _credential;

    public string Identifier => _credential.ProjectId;
    public ICredential Credential => _credential;

    internal Project()
    {
        var info = new FileInfo(AndroidEngine.MapPath(Path.Combine("bin", AndroidConstants.GOOGLE_OAUTH_KEY_FILE)));
        // A missing file fails before any parsing, with the full path in the exception.
        if (!info.Exists) throw new FileNotFoundException($"The credential file {info.FullName} could not be found.", info.FullName);

        GoogleCredential credential;
        // The stream is disposed as soon as the credential has been read from it.
        using (var stream = info.OpenRead())
        {
            credential = GoogleCredential.FromStream(stream).CreateScoped(
                AndroidConstants.ANDROID_MANAGEMENT_SCOPE,
                AndroidConstants.PUB_SUB_SCOPE);
        }

        // Any key file that is not a service account is rejected, because Identifier needs
        // ServiceAccountCredential.ProjectId.
        if (credential.UnderlyingCredential is ServiceAccountCredential serviceAccountCredential)
        {
            _credential = serviceAccountCredential;
        }
        else
        {
            throw new AndroidDevicesManagementException(Localization.Instance["AndroidDevicesManagement_InvalidCredentialFile"]);
        }
    }
}

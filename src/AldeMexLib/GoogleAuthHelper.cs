using System.Threading;
using System.Windows.Forms;
using Google.Apis.Services;
using GoogleSignIn;

namespace AldeMexLib.Google.Service
{
    public static class GoogleAuthHelper
    {
        /// <summary>
        /// Signs in the settings' Google user and returns the initializer for that account's
        /// services; applicationName defaults to AldeMex.
        /// </summary>
        public static BaseClientService.Initializer CreateServiceInitiator(Settings settings, bool forceSignIn, bool readOnly, CancellationToken cancellationToken, string applicationName, string[] scopes, Form parentForm)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return new BaseClientService.Initializer
            {
                ApplicationName = applicationName ?? "AldeMex",
                HttpClientInitializer = UserCredential.SignIn(settings.GoogleUser)
            };
        }
    }
}

/*
 * Builds a ContactsRequest for the user whose credential the initializer holds, taking the
 * password and the SSL choice from the settings and turning on automatic paging.
 */
using Google.Apis.Services;
using Google.Contacts;
using Google.GData.Client;
using Google.GData.Contacts;
using GoogleSignIn;

namespace AldeMexLib.Contacs
{
    public static class ContactsEngine
    {
        /// <summary>Builds the contacts request for the user signed in by the initializer.</summary>
        public static ContactsRequest CreateContactRequest(Settings settings, BaseClientService.Initializer initializer)
        {
            // The cast throws InvalidCastException if HttpClientInitializer holds anything other
            // than a UserCredential.
            string user = ((UserCredential)initializer.HttpClientInitializer).UserId;
            RequestSettings requestSettings = new RequestSettings(initializer.ApplicationName, user, settings.GooglePasswd)
            {
                AutoPaging = true,
                UseSSL = settings.UseSsl
            };

            return new ContactsRequest(requestSettings) { Service = new ContactsService(initializer.ApplicationName) };
        }
    }
}

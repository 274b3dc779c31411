// Plain stand-in for Google's sign-in (Google.Apis.Auth's GoogleWebAuthorizationBroker and the
// classes it uses): only the members GoogleDriveService calls. No browser and no token server:
// AuthorizeAsync hands back a credential for the user at once, and the credential sends a bearer
// token made from the client id and the user on every request of the services it initializes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Http;
using Newtonsoft.Json;

namespace Google.Apis.Auth.OAuth2
{
    public class ClientSecrets
    {
        [JsonProperty("client_id")] public string ClientId { get; set; }
        [JsonProperty("client_secret")] public string ClientSecret { get; set; }
    }

    /// <summary>
    /// A client_secrets.json file: the secrets under "installed" (a desktop client) or "web".
    /// </summary>
    public class GoogleClientSecrets
    {
        [JsonProperty("installed")] public ClientSecrets Installed { get; set; }
        [JsonProperty("web")] public ClientSecrets Web { get; set; }

        public ClientSecrets Secrets { get { return Installed ?? Web; } }

        public static GoogleClientSecrets Load(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream))
                return JsonConvert.DeserializeObject<GoogleClientSecrets>(reader.ReadToEnd());
        }
    }

    public class UserCredential : IConfigurableHttpClientInitializer, IHttpExecuteInterceptor
    {
        public UserCredential(string userId, string accessToken)
        {
            UserId = userId;
            AccessToken = accessToken;
        }

        public string UserId { get; private set; }
        public string AccessToken { get; private set; }

        public void Initialize(ConfigurableHttpClient httpClient)
        {
            httpClient.MessageHandler.AddExecuteInterceptor(this);
        }

        public Task InterceptAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            return Task.FromResult(0);
        }
    }

    public static class GoogleWebAuthorizationBroker
    {
        public static Task<UserCredential> AuthorizeAsync(ClientSecrets clientSecrets, IEnumerable<string> scopes, string user, CancellationToken taskCancellationToken)
        {
            taskCancellationToken.ThrowIfCancellationRequested();
            string token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(clientSecrets.ClientId + ":" + user));
            return Task.FromResult(new UserCredential(user, token));
        }
    }
}

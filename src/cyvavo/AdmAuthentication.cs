/*
 * Builds the form body once in the constructor and sends it again on each GetAccessToken call, so
 * every call asks the token service for a fresh token. The JSON answer is read straight from the
 * response stream into AdmAccessToken by the data contract serializer.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;

namespace cyvavo
{
    /// <summary>
    /// Gets an access token for the translator from its token service: a form POST of the client
    /// id and secret, answered with the token as JSON. The env var MST_TOKEN_URL points the token
    /// address elsewhere.
    /// </summary>
    public class AdmAuthentication
    {
        public static readonly string DatamarketAccessUri = "https://datamarket.accesscontrol.windows.net/v2/OAuth2-13";
        private string clientId;
        private string clientSecret;
        private string request;

        public AdmAuthentication(string clientId, string clientSecret)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            // Both values are URL-encoded, so an "&" or "=" inside them cannot split or add form
            // fields.
            this.request = string.Format("grant_type=client_credentials&client_id={0}&client_secret={1}&scope=http://api.microsofttranslator.com",
                HttpUtility.UrlEncode(clientId), HttpUtility.UrlEncode(clientSecret));
        }

        public AdmAccessToken GetAccessToken()
        {
            // The variable is read on every call, so a change to it takes effect on the next
            // request.
            string uri = Environment.GetEnvironmentVariable("MST_TOKEN_URL") ?? DatamarketAccessUri;
            WebRequest webRequest = WebRequest.Create(uri);
            webRequest.ContentType = "application/x-www-form-urlencoded";
            webRequest.Method = "POST";
            // ASCII is enough because URL encoding leaves only ASCII characters in the body.
            byte[] bytes = Encoding.ASCII.GetBytes(this.request);
            // The length must be set before the request stream is opened.
            webRequest.ContentLength = bytes.Length;
            using (Stream outputStream = webRequest.GetRequestStream())
            {
                outputStream.Write(bytes, 0, bytes.Length);
            }
            using (WebResponse webResponse = webRequest.GetResponse())
            using (Stream stream = webResponse.GetResponseStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AdmAccessToken));
                return (AdmAccessToken)serializer.ReadObject(stream);
            }
        }
    }
}

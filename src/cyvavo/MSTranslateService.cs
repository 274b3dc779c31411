/*
 * Wraps a web translation service behind static calls that report status through a ref string
 * instead of throwing: it is set to "<okay/>" on success and to "<err>...</err>" on failure.
 * MSTLogon builds a "Bearer" header value from a token obtained with the shared CLIENT_ID and
 * CLIENT_SECRET fields, so these must be filled in first. That value is then passed as authToken
 * to MSTTranslate and MSTGenerateSpeechFile. When no source language is given, both of those ask
 * MSTDetectLanguage and fall back to a local culture if detection yields an empty string.
 * WebExceptions are turned into text by MSTProcessWebException.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net.Security;
using System.ServiceModel.Configuration;
using ralvebexwdservice.ServiceTranslate;
using System.Web;
using cyvavo;

namespace cyvavo
{
    class MSTranslateService
    {
        public static string CLIENT_ID = "";
        public static string CLIENT_SECRET = "";

        /// <summary>
        /// Returns the header value, or an empty string if fetching the token failed; in that case
        /// result carries the error, so the return value alone does not tell success apart.
        /// </summary>
        public static string MSTLogon(ref string result)
        {
            AdmAccessToken admToken;
            string headerValue = "";
            result = "<okay/>";
            //Create a new AdmAuthentication object.
            AdmAuthentication admAuth = new AdmAuthentication(CLIENT_ID, CLIENT_SECRET);
            try
            {
                admToken = admAuth.GetAccessToken();
                // Create a header with the access_token property of the returned token
                headerValue = "Bearer " + admToken.access_token;
            }
            catch (WebException e)
            {
                // WebExceptions carry the server's status and response body, so they get the
                // detailed text; any other failure keeps only its message.
                result = "<err>" + MSTProcessWebException(e) + "</err>";
            }
            catch (Exception ex)
            {
                result = "<err>" + ex.Message + "</err>";
            }

            return headerValue;
        }

        /// <summary>
        /// Returns the translated text, or an empty string on failure with the error in result. The
        /// client is aborted in finally on every path, including the successful return from inside
        /// the scope.
        /// </summary>
        public static string MSTTranslate(string authToken, string text, string languageFrom, string languageTo, ref string result)
        {
            result = "<okay/>";
            string translatedText = "";
            LanguageServiceClient client = null;
            try
            {
                client = new LanguageServiceClient();

                // Creates an HttpRequestMessageProperty instance and the associated Authorization header.
                HttpRequestMessageProperty httpRequestProperty = new HttpRequestMessageProperty();
                httpRequestProperty.Method = "POST";
                // authToken is expected to be the full value from MSTLogon, including the "Bearer
                // " prefix.
                httpRequestProperty.Headers.Add("Authorization", authToken);

                // Creates a new OperationContextScope to be used with the WCF Interop layer.
                using (new OperationContextScope(client.InnerChannel))
                {
                    // Assigns the authentication header to the outgoing request.
                    OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;


                    if (languageFrom == null || languageFrom == "")
                    {
                        string textToDetect = "";
                        // Only the first 100 characters are sent for detection: a 250-character
                        // text sends characters 0 to 99, while a 40-character one goes whole.
                        if (text.Length < 100)
                            textToDetect = text;
                        else
                            textToDetect = text.Substring(0, 100);
                        languageFrom = MSTDetectLanguage(authToken, textToDetect);
                        // MSTDetectLanguage returns "" on any failure, so this falls back to the
                        // current culture's two-letter language code.
                        if (languageFrom == "")
                        {
                            languageFrom = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                        }
                    }

                    // The empty first argument leaves authorization to the header set above; the
                    // content type is plain text and the category is general.
                    translatedText = client.Translate("", text, languageFrom, languageTo, "text/plain", "general");

                    return translatedText;
                }
            }
            catch (WebException e)
            {
                result = "<err>" + MSTProcessWebException(e) + "</err>";
            }
            catch (Exception ex)
            {
                result = "<err>" + ex.Message + "</err>";
            }
            finally
            {
                if (client != null) client.Abort();
            }

            return translatedText;

        }

        /// <summary>
        /// Writes the spoken form of text as an MP3 file at filePath, replacing any existing file.
        /// Detection here uses up to 500 characters, and the fallback is the default keyboard input
        /// language in upper case, for example "EN".
        /// </summary>
        public static void MSTGenerateSpeechFile(string authToken, string text, string language, string filePath, ref string result)
        {
            result = "<okay/>";
            if (language == null || language.Length == 0)
            {
                string textToDetect = "";
                if (text.Length < 500)
                    textToDetect = text;
                else
                    textToDetect = text.Substring(0, 500);
                language = MSTDetectLanguage(authToken, textToDetect);
                if (language == "")
                {
                    InputLanguage keyboardLanguage = InputLanguage.DefaultInputLanguage;
                    language = keyboardLanguage.Culture.TwoLetterISOLanguageName.ToUpper();
                }
            }

            // MST_HTTP_BASE, when set, replaces the default base address and must end with a
            // slash, since the operation name is appended directly. text and the format are
            // URL-encoded, while language is inserted as is.
            string url = (Environment.GetEnvironmentVariable("MST_HTTP_BASE") ?? "https://api.microsofttranslator.com/v2/Http.svc/") + "Speak?text=" + HttpUtility.UrlEncode(text) + "&language=" + language + "&format=" + HttpUtility.UrlEncode("audio/mp3") + "&options=MaxQuality";
            WebRequest request = WebRequest.Create(url);
            request.Headers.Add("Authorization", authToken);
            WebResponse response = null;
            try
            {
                response = request.GetResponse();
                using (Stream stream = new BufferedStream(response.GetResponseStream()))   // buffered: Mono reads a network stream byte by byte very slowly
                using (Stream output = File.Create(filePath))
                {
                    Write(stream, output);
                }
            }
            catch (WebException e)
            {
                result = "<err>" + MSTProcessWebException(e) + "</err>";
            }
            catch (Exception ex)
            {
                result = "<err>" + ex.Message + "</err>";
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                    response = null;
                }
            }
        }

        /// <summary>
        /// Copies one byte at a time until ReadByte returns -1, so an empty source gives an empty
        /// file.
        /// </summary>
        private static void Write(Stream from, Stream to)
        {
            for (int d; (d = from.ReadByte()) != -1; to.WriteByte((byte)d)) ;
        }

        /// <summary>
        /// Returns the language code the service reports for the text, or an empty string on any
        /// exception, which both callers treat as not detected. The body is read with
        /// DataContractSerializer as a serialized string, not as plain text.
        /// </summary>
        private static string MSTDetectLanguage(string authToken, string textToDetect)
        {
            string uri = (Environment.GetEnvironmentVariable("MST_HTTP_BASE") ?? "https://api.microsofttranslator.com/v2/Http.svc/") + "Detect?text=" + HttpUtility.UrlEncode(textToDetect);
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
            httpWebRequest.Headers.Add("Authorization", authToken);
            WebResponse response = null;
            try
            {
                response = httpWebRequest.GetResponse();
                using (Stream stream = response.GetResponseStream())
                {
                    System.Runtime.Serialization.DataContractSerializer dcs = new System.Runtime.Serialization.DataContractSerializer(typeof(string));
                    string languageDetected = (string)dcs.ReadObject(stream);
                    return languageDetected;
                }
            }
            catch
            {
                return "";
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                    response = null;
                }
            }
        }

        /// <summary>
        /// Builds "&lt;status&gt; &lt;body&gt;", where the body is the error response read as
        /// ASCII. When the exception has no response, the text is the status name followed by a
        /// space. The using disposes the response after reading.
        /// </summary>
        private static string MSTProcessWebException(WebException e)
        {
            string strResponse = string.Empty;

            using (HttpWebResponse response = (HttpWebResponse)e.Response)
            {
                if (response != null)
                {
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
                        strResponse = reader.ReadToEnd();
                }
            }
            strResponse = e.Status + " " + strResponse;
            return strResponse;
        }

    }

    /// <summary>
    /// Data contract for the token reply, with members named after its fields; expires_in is kept
    /// as a string, and only access_token is read in this code.
    /// </summary>
    [DataContract]
    public class AdmAccessToken
    {
        [DataMember]
        public string access_token { get; set; }
        [DataMember]
        public string token_type { get; set; }
        [DataMember]
        public string expires_in { get; set; }
        [DataMember]
        public string scope { get; set; }
    }
}

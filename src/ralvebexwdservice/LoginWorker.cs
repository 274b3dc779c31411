/*
 * Waits for one browser request on an HttpListener and passes the code in its query string to a
 * LoginCallbackServer through its Token property. Token reads "<RUNNING/>" while waiting and
 * "<ERROR/>" if the query does not start with the code marker.
 */
using cyvavo;
using System;
using System.Linq;
using System.Net.Security;
using System.Text;

namespace ralvebexwdservice
{
    class LoginWorker
    {
        private System.Net.HttpListener server = null;
        private LoginCallbackServer callback = null;

        public string CODE = "?code=";

        public LoginWorker(System.Net.HttpListener server, LoginCallbackServer callback)
        {
            this.server = server;
            this.callback = callback;
       }

        /// <summary>
        /// Blocks in GetContext until a request arrives and handles only that one. Replace removes
        /// every "?code=" occurrence, so "?code=abc&amp;state=x" yields "abc&amp;state=x", and
        /// parameters after the code stay in the token.
        /// </summary>
        public void ProcessRequest()
        {
            callback.Token = "<RUNNING/>";
            System.Net.HttpListenerContext context = server.GetContext();

            // Obtenemos el token
            string uri = context.Request.Url.Query;

            // Esto no debiera pasar nunca
            if (!uri.StartsWith(CODE))
            {
                callback.Token = "<ERROR/>";
            }
            else
            {
                callback.Token = uri.Replace(CODE, "");
            }

            System.Text.StringBuilder respuesta = new System.Text.StringBuilder();
            respuesta.Append("<html>");
            respuesta.Append("<head>");
            respuesta.Append("<meta charset=\"UTF-8\">");
            respuesta.Append("</head>");
            // The page asks the browser to close itself one second after loading.
            respuesta.Append("<body onload=\"window.opener=top;setTimeout('self.close();',1000);\">");
            respuesta.Append("<div align=\"center\"><h1 style=\"color: white;\">You account has been successfully verified.</h2></div>");
            respuesta.Append("</body></html>");
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(respuesta.ToString()); // String to byte[]

            // The length is set before writing, and closing the output stream completes the
            // response.
            context.Response.ContentLength64 = buffer.Length; // Set the content length
            context.Response.OutputStream.Write(buffer, 0, buffer.Length); // Write the response
            context.Response.OutputStream.Close();
        }
    }
}

/*
 * Wraps one call to the session service in either of two forms: a successful body, kept raw and
 * parsed into ApiResponseWrapper<T>, or a WebException whose response body is read and, when it is
 * JSON, parsed the same way. Callers tell the two cases apart by which properties are set, because
 * each constructor never fills both RawApiResponse and WrappedException.
 */
using Newtonsoft.Json;

using System.IO;
using System.Net;

namespace Privenex.JaldeMex.CoreLib.Models
{
    public class AfipSessionApiResponse<T>
        where T : class
    {
        public WebException WrappedException { get; set; }
        public string ExceptionBodyText { get; private set; }
        public string RawApiResponse { get; private set; }
        public ApiResponseWrapper<T> ParsedResponse { get; private set; }

        public AfipSessionApiResponse(WebException Ex)
        {
            this.WrappedException = Ex;
            this.GetBody(Ex);
        }

        public AfipSessionApiResponse(string ApiResponseString)
        {
            this.RawApiResponse = ApiResponseString;
            this.ParsedResponse = JsonConvert.DeserializeObject<ApiResponseWrapper<T>>(ApiResponseString);
        }

        /// <summary>
        /// Disposing the reader also disposes the error response stream, so the body is read only
        /// once. When the exception has no response, as on a timeout or a name lookup failure,
        /// ExceptionBodyText and ParsedResponse stay null.
        /// </summary>
        private void GetBody(WebException Ex)
        {
            Stream BodyStream = Ex.Response?.GetResponseStream();
            if (BodyStream != null)
            {
                using (StreamReader Reader = new StreamReader(BodyStream))
                {
                    this.ExceptionBodyText = Reader.ReadToEnd();
                    try
                    {
                        this.ParsedResponse = JsonConvert.DeserializeObject<ApiResponseWrapper<T>>(this.ExceptionBodyText);
                    }
                    catch (JsonException)
                    {
                        // An error body that is not JSON (a proxy's HTML page) stays in ExceptionBodyText only.
                    }
                }
            }
        }
    }
}

/*
 * Carries the service's reply envelope: an HTTP status, a message and an optional payload of type
 * T, which defaults to null when none is given.
 */
using System.Net;

namespace Privenex.JaldeMex.CoreLib.Models
{
    public class ApiResponseWrapper<T>
        where T : class
    {
        public HttpStatusCode StatusCode { get; set; }
        public string ApiMessage { get; set; }
        public T ResponseObject { get; set; }

        public ApiResponseWrapper(string ApiMessage, HttpStatusCode StatusCode, T ResponseObject = null)
        {
            this.ApiMessage = ApiMessage;
            this.StatusCode = StatusCode;
            this.ResponseObject = ResponseObject;
        }
    }
}

/*
 * Client for the session manager service. Creating an instance first asks the configuration
 * service for the session manager's base URL, so construction makes a blocking HTTP call and fails
 * if that lookup fails. Each public method then sends one GET to an AfipSession endpoint, passing
 * its arguments as query parameters. It returns an AfipSessionApiResponse, built from the body on
 * success or from the WebException on an HTTP or network failure, so those failures never escape
 * as exceptions. Other exceptions still propagate.
 */
using Privenex.Afip.LoginV2;
using Privenex.Utilidades.General;
using Privenex.Utilidades.General.Entidades.WebService;
using Privenex.JaldeMex.CoreLib.Models;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Privenex.Scrap.SessionManager.Client
{
    public class AfipSessionApi
    {
        public string ApiUrl { get; private set; }

        public AfipSessionApi()
        {
            this.GetApiUrl();
        }

        /// <summary>
        /// Posts this application's identification, with its name, project and solution overridden,
        /// to the configuration endpoint. It keeps the value of the entry named sessionmanagerurl,
        /// matching that name without regard to case or surrounding spaces, so " SessionManagerUrl
        /// " still matches.
        /// </summary>
        private void GetApiUrl()
        {
            // The returned base is joined directly to the endpoint path, so it must end with a
            // slash.
            string Uri = ConfiguracionUtils.ObtenerUrlLogin(false);
            using (WebClient Client = new WebClient())
            {
                Client.Headers["content-type"] = "application/json";
                IdentificacionAplicacionWS Entrada = IdentificacionUtils.ObtenerIdentificacion();
                Entrada.Aplicacion.Nombre = "Afip Shared";
                Entrada.Aplicacion.Proyecto = "Privenex.Scrap.AfipShared";
                Entrada.Aplicacion.Solucion = "Privenex.JaldeMex";
                string EntradaJson = JsonConvert.SerializeObject(Entrada);
                string ResultadoJson = Client.UploadString(Uri + "api/Configuracion/PostObtenerConfiguraciones", EntradaJson);
                List<ConfiguracionAplicacionWS> Resultado = JsonConvert.DeserializeObject<List<ConfiguracionAplicacionWS>>(ResultadoJson);
                string ApiUrl = Resultado.FirstOrDefault(x => x.Nombre.Trim().ToLower() == "sessionmanagerurl")?.Valor;
                // A missing entry and a blank value are treated alike, so an instance is never
                // created without a usable ApiUrl.
                if (string.IsNullOrWhiteSpace(ApiUrl))
                    throw new ArgumentNullException("ApiUrl");

                this.ApiUrl = ApiUrl;
            }
        }

        public AfipSessionApiResponse<ResponseAfip> Login(string Cuit, string Password, string Token = null, string Id = null, string Captcha = null)
        {
            try
            {
                using (WebClient Client = new WebClient())
                {
                    // This sets the allowed protocols for the whole process, not just this client.
                    // Every method repeats it, so whichever method runs first has it set.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    // Password, Token and Captcha are escaped, and null becomes an empty value, so
                    // each of those parameters is always sent. Cuit and Id are inserted as they
                    // are, and a null Id gives "Id=".
                    string Response = Client.DownloadString($"{this.ApiUrl}/AfipSession/Login?Cuit={Cuit}&Password={System.Uri.EscapeDataString(Password ?? string.Empty)}&Token={System.Uri.EscapeDataString(Token ?? string.Empty)}&Id={Id}&Captcha={System.Uri.EscapeDataString(Captcha ?? string.Empty)}");
                    return new AfipSessionApiResponse<ResponseAfip>(Response);
                }
            }
            catch (WebException Ex)
            {
                // Only a WebException is turned into a result; the wrapper's constructor reads the
                // response body, if there is one.
                return new AfipSessionApiResponse<ResponseAfip>(Ex);
            }
        }

        public AfipSessionApiResponse<ResponseAppAfip> GetApp(string Cuit, string Service, string Password = null, string Token = null, bool KillOnFail = true)
        {
            try
            {
                using (WebClient Client = new WebClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    // KillOnFail is written through bool formatting, so the query carries True or
                    // False.
                    string Response = Client.DownloadString($"{this.ApiUrl}/AfipSession/GetApp?Cuit={Cuit}&Service={System.Uri.EscapeDataString(Service ?? string.Empty)}&Password={System.Uri.EscapeDataString(Password ?? string.Empty)}&Token={System.Uri.EscapeDataString(Token ?? string.Empty)}&KillOnFail={KillOnFail}");
                    return new AfipSessionApiResponse<ResponseAppAfip>(Response);
                }
            }
            catch (WebException Ex)
            {
                return new AfipSessionApiResponse<ResponseAppAfip>(Ex);
            }
        }

        /// <summary>
        /// Returns a single session for the Cuit, deserialized as AfipSessionUnitClient;
        /// ListSessions returns the same type as a sequence.
        /// </summary>
        public AfipSessionApiResponse<AfipSessionUnitClient> GetSessionInfo(string Cuit)
        {
            try
            {
                using (WebClient Client = new WebClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    string Response = Client.DownloadString($"{this.ApiUrl}/AfipSession/GetSessionInfo?Cuit={Cuit}");
                    return new AfipSessionApiResponse<AfipSessionUnitClient>(Response);
                }
            }
            catch (WebException Ex)
            {
                return new AfipSessionApiResponse<AfipSessionUnitClient>(Ex);
            }
        }

        /// <summary>
        /// A null Id is sent as an empty Id parameter.
        /// </summary>
        public AfipSessionApiResponse<IEnumerable<AfipSessionUnitClient>> ListSessions(string Id = null)
        {
            try
            {
                using (WebClient Client = new WebClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    string Response = Client.DownloadString($"{this.ApiUrl}/AfipSession/ListSessions?Id={Id}");
                    return new AfipSessionApiResponse<IEnumerable<AfipSessionUnitClient>>(Response);
                }
            }
            catch (WebException Ex)
            {
                return new AfipSessionApiResponse<IEnumerable<AfipSessionUnitClient>>(Ex);
            }
        }

        /// <summary>
        /// Removes a session by Cuit here, and by session Id in RemoveSessionById. Both methods
        /// read ResponseObject as a string.
        /// </summary>
        public AfipSessionApiResponse<string> RemoveSessionByCuit(string Cuit)
        {
            try
            {
                using (WebClient Client = new WebClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    string Response = Client.DownloadString($"{this.ApiUrl}/AfipSession/RemoveSessionByCuit?Cuit={Cuit}");
                    return new AfipSessionApiResponse<string>(Response);
                }
            }
            catch (WebException Ex)
            {
                return new AfipSessionApiResponse<string>(Ex);
            }
        }

        public AfipSessionApiResponse<string> RemoveSessionById(string Id)
        {
            try
            {
                using (WebClient Client = new WebClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    string Response = Client.DownloadString($"{this.ApiUrl}/AfipSession/RemoveSessionById?Id={Id}");
                    return new AfipSessionApiResponse<string>(Response);
                }
            }
            catch (WebException Ex)
            {
                return new AfipSessionApiResponse<string>(Ex);
            }
        }
    }
}

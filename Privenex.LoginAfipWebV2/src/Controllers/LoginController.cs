/*
 * Exposes three MVC actions that drive an automated login against AFIP web services for a user and
 * a delegate CUIT, and records the outcome of each attempt. Every action follows the same order.
 * It upserts a UserMariaLogin row, ensures an AfipSessionApi session exists (logging in if
 * needed), fetches the service app's token and sign, and posts them through an AfipScrapper. Only
 * after that handshake does each action do its own scraping: a redirect location, operator combo
 * values, or a delegate check. The injected AfipMariaContext is shared by the user upsert and
 * LoginEvent, which persists one event row per outcome.
 */
using Privenex.LoginAfipMaria.Model;
using Privenex.LoginAfipWebV2.Helpers;
using Privenex.LoginAfipWebV2.Models;
using Privenex.LoginAfipWebV2.Scrap;
using Privenex.Scrap.AfipShared.CoreLib;
using Privenex.Scrap.AfipShared.CoreLib.Models;
using Privenex.Scrap.SessionManager.Client;
using Privenex.JaldeMex.CoreLib;
using Privenex.JaldeMex.CoreLib.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace Privenex.LoginAfipWebV2.Controllers
{
    /// <summary>
    /// Controller whose actions all end with either a wrapped ApiResponseWrapper result or a 500
    /// carrying the exception message, logging a LoginEvent on most failure paths.
    /// </summary>
    public class LoginController : Controller
    {
        private readonly ILogger<LoginController> Logger;
        /// <summary>
        /// Database context used both to upsert users and to append LoginEvent rows; every action
        /// writes through it before contacting the remote session service.
        /// </summary>
        private readonly AfipMariaContext Context;

        public LoginController(ILogger<LoginController> logger, AfipMariaContext Context)
        {
            Logger = logger;
            this.Context = Context;
        }

        /// <summary>
        /// Returns the service URL AFIP yields after selecting the delegate CuitDespa under the
        /// requested role. The token and sign from GetApp are posted first, because
        /// GetServiciosAfip and PostIngresar read the page state that post establishes on the
        /// scrapper.
        /// </summary>
        public async Task<IActionResult> KitMariaRegistro(string CuitLogin, string CuitDespa, string Pass, string UserId, RolAutoLogin Rol = RolAutoLogin.APOD, string TokenLogin = null, ServicioAutoLogin Servicio = ServicioAutoLogin.kitmariaregistro)
        {
            UserMariaLogin CurrentUser = null;
            AfipScrapper afipScrapper = null;
            try
            {
                Logger.LogInformation($"KitMariaRegistro, CuitLogin: {CuitLogin}, CuitDespa: {CuitDespa}, UserId: {UserId}, Servicio: {Servicio}, Rol: {Rol}");
                // Pass and TokenLogin are not required here; a missing Pass only matters if no
                // session exists, which TryGetSessionInfo then reports.
                if (string.IsNullOrWhiteSpace(CuitLogin) || string.IsNullOrWhiteSpace(CuitDespa) || string.IsNullOrWhiteSpace(UserId))
                {
                    string m = $"CuitLogin, CuitDespa and UserId can't be null/emtpy";
                    Logger.LogError(m);
                    return BadRequest(new ApiResponseWrapper<object>(m, HttpStatusCode.BadRequest));
                }

                // The user row is saved before any remote call so that every LoginEvent written
                // afterwards can reference it.
                CurrentUser = await AddOrUpdateUserMariaLogin(UserId, CuitLogin, CuitDespa, Pass);

                var SessionApi = new AfipSessionApi();

                // A non-null ErrorResult means the session could not be found or created; it is
                // already logged as SessionNotFound and is returned unchanged.
                var SessionInfoResult = TryGetSessionInfo(CuitLogin, Pass, TokenLogin, SessionApi, CurrentUser, out ObjectResult ErrorResult);
                if (ErrorResult != null) return ErrorResult;

                // The enum name is sent as the service identifier, so renaming a ServicioAutoLogin
                // member changes what is requested.
                var AppResult = SessionApi.GetApp(CuitLogin, Servicio.ToString(), Pass);

                // A missing wrapper and a non-OK status are treated alike; the whole AppResult is
                // serialized into the message so the response shows what came back.
                if (AppResult == null || AppResult.ParsedResponse?.StatusCode != HttpStatusCode.OK)
                {
                    string m = $"Error while getting app {Servicio} from AFIP, result: {JsonConvert.SerializeObject(AppResult)}";
                    Logger.LogError(m);
                    LoginEvent(MethodBase.GetCurrentMethod().GetDeclaringName(), CurrentUser, LoginEventType.FailedToGetApp, m);
                    return BadRequest(new ApiResponseWrapper<object>(m, HttpStatusCode.BadRequest));
                }

                // The second argument is true only for the kitmariaregw10 and kitmariaoficw10
                // services.
                afipScrapper = new AfipScrapper(Logger, Servicio == ServicioAutoLogin.kitmariaregw10 || Servicio == ServicioAutoLogin.kitmariaoficw10);
                var app = AppResult.ParsedResponse?.ResponseObject;
                // A non-null errorAfip is turned into an exception so the outer catch records it
                // with the scrapper's LoginResult.
                afipScrapper.PostTokenSignToServiceUrl(app.AppSelected.servicio.url, (app.ServiceCredential.token, app.ServiceCredential.sign), out string errorAfip);
                if (errorAfip != null) throw new ScrapLoginException(errorAfip);

                // Passes the delegate CUIT, the role name and the literal "DESP"; only listRolApp
                // and locationUrl are used afterwards.
                afipScrapper.GetServiciosAfip(CuitDespa, Rol.ToString(), "DESP", out bool seIngresoOperador,
                    out IEnumerable<string> listComboOperadores,
                    out IEnumerable<string> listRolApp,
                    out IEnumerable<string> listRolIngresado,
                    out string locationUrl);

                // The role check ignores case, so Rol APOD matches a combo entry "apod". A null
                // listRolApp skips the check entirely.
                if (listRolApp != null && !listRolApp.Any(v => v.ToLower() == Rol.ToString().ToLower()))
                {
                    string m = $"El rol {Rol} no estaba en la lista del combo. Roles del combo: {string.Join(", ", listRolApp)}";
                    Logger.LogError(m);
                    LoginEvent(MethodBase.GetCurrentMethod().GetDeclaringName(), CurrentUser, LoginEventType.InvalidComboRol, m);
                    return BadRequest(new ApiResponseWrapper<object>(m, HttpStatusCode.BadRequest));
                }

                // When the scrape did not already yield a location, a final POST with the role
                // name is made to obtain it.
                if (string.IsNullOrWhiteSpace(locationUrl))
                {
                    locationUrl = afipScrapper.PostIngresar(Rol.ToString());
                }

                // The event type comes from the scrapper's own LoginResult, falling back to
                // Unknown.
                if (string.IsNullOrWhiteSpace(locationUrl))
                {
                    string m = "Failed to retrieve location after final POST.";
                    Logger.LogError(m);
                    LoginEvent(MethodBase.GetCurrentMethod().GetDeclaringName(), CurrentUser, afipScrapper?.LoginResult ?? LoginEventType.Unknown, null);
                    return BadRequest(new ApiResponseWrapper<object>(m, HttpStatusCode.BadRequest));
                }

                // The status and Location header are set on Response before the Ok result is
                // built.
                Response.StatusCode = StatusCodes.Status302Found;
                Response.Headers.Add("Location", locationUrl);
                LoginEvent(MethodBase.GetCurrentMethod().GetDeclaringName(), CurrentUser, LoginEventType.Success, null);
                return Ok(new ApiResponseWrapper<object>("OK", HttpStatusCode.OK, locationUrl));
            }
            catch (Exception ex)
            {
                // Catches scraper exceptions, including the ScrapLoginException thrown above, and
                // logs them as a LoginEvent carrying the exception's message and stack.
                Logger.LogError(ex, "KitMariaRegistro error.");
                LoginEvent(MethodBase.GetCurrentMethod().GetDeclaringName(), CurrentUser, afipScrapper?.LoginResult ?? LoginEventType.Unknown, null, ex);
                return StatusCode(StatusCodes.Status500InternalServerError, new ApiResponseWrapper<object>(ex.Message, HttpStatusCode.InternalServerError));
            }
        }

        /// <summary>
        /// Returns the operator combo as a dictionary, after the same session, app and token-post
        /// handshake as KitMariaRegistro. Null CuitLogin and Pass fall back to the default
        /// credentials in Consts.
        /// </summary>
        public async Task<IActionResult> GetOperadoresComboKit(string CuitLogin = null, string Pass = null, string TokenLogin = null,
            string UserId = "External", ServicioAutoLogin Servicio = ServicioAutoLogin.kitmariaregistro)
        {
            UserMariaLogin CurrentUser = null;
            AfipScrapper afipScrapper = null;
            try
            {
                // Only null triggers the default; an empty or blank CuitLogin is passed on as
                // given.
                if (CuitLogin == null)
                {
                    CuitLogin = Consts.CuitPelvebex;
                }
                if (Pass == null)
                {
                    Pass = Consts.PassPelvebex;
                }

                Logger.LogInformation($"KitMariaRegistro, CuitLogin: {CuitLogin}, UserId: {UserId}, Servicio: {Servicio}");
                // CuitDespa is passed as null, so an existing user row for this UserId has its
                // Operador overwritten with null.
                CurrentUser = await AddOrUpdateUserMariaLogin(UserId, CuitLogin, null, Pass);
                var SessionApi = new AfipSessionApi();
                var SessionInfoResult = TryGetSessionInfo(CuitLogin, Pass, TokenLogin, SessionApi, CurrentUser, out ObjectResult ErrorResult);
                if (ErrorResult != null) return ErrorResult;

                // Unlike KitMariaRegistro, this call passes KillOnFail: true.
                var AppResult = SessionApi.GetApp(CuitLogin, Servicio.ToString(), Pass, KillOnFail: true);

                if (AppResult == null || AppResult.ParsedResponse?.StatusCode != HttpStatusCode.OK)
                {
                    string m = $"Error while getting app {Servicio} from AFIP, result: {JsonConvert.SerializeObject(AppResult)}";
                    Logger.LogError(m);
                    LoginEvent(MethodBase.GetCurrentMethod().GetDeclaringName(), CurrentUser, LoginEventType.FailedToGetApp, m);
                    return BadRequest(new ApiResponseWrapper<object>(m, HttpStatusCode.BadRequest));
                }

                afipScrapper = new AfipScrapper(Logger, Servicio == ServicioAutoLogin.kitmariaregw10 || Servicio == ServicioAutoLogin.kitmariaoficw10);
                var app = AppResult.ParsedResponse?.ResponseObject;
                afipScrapper.PostTokenSignToServiceUrl(app.AppSelected.servicio.url, (app.ServiceCredential.token, app.ServiceCredential.sign), out string errorAfip);
                if (errorAfip != null) throw new ScrapLoginException(errorAfip);

                // A failure while reading the combo is returned as HTTP 200 with an "Error"
                // wrapper holding the exception text, and writes no LoginEvent.
                var comboItems = new Dictionary<string, string>();
                try
                {
                    comboItems = afipScrapper.GetComboValues();
                }
                catch (Exception ex) 
                {
                    Logger.LogWarning(ex, "");
                    return Ok(new ApiResponseWrapper<object>("Error", HttpStatusCode.InternalServerError, $"Something went wrong: {ex}"));
                }
                return Ok(new ApiResponseWrapper<object>("OK", HttpStatusCode.OK, comboItems));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "GetOperadoresComboKit error.");
                LoginEvent(MethodBase.GetCurrentMethod().GetDeclaringName(), CurrentUser, afipScrapper?.LoginResult ?? LoginEventType.Unknown, null, ex);
                return StatusCode(StatusCodes.Status500InternalServerError, new ApiResponseWrapper<object>(ex.Message, HttpStatusCode.InternalServerError));
            }
        }

        /// <summary>
        /// Answers true or false for whether CuitDespa appears among the operators AFIP offers
        /// after the token post, using the default Consts credentials when CuitLogin or Pass is
        /// null.
        /// </summary>
        public async Task<IActionResult> KitDelegado(string CuitDespa, string CuitLogin = null, string Pass = null, string TokenLogin = null, string UserId = "External",
            ServicioAutoLogin Servicio = ServicioAutoLogin.kitmariaregistro)
        {
            UserMariaLogin CurrentUser = null;
            AfipScrapper afipScrapper = null;
            try
            {
                if (CuitLogin == null)
                {
                    CuitLogin = Consts.CuitPelvebex;
                }
                if (Pass == null)
                {
                    Pass = Consts.PassPelvebex;
                }

                Logger.LogInformation($"KitDelegado, CuitLogin: {CuitLogin}, CuitDespa: {CuitDespa}, UserId: {UserId}, Servicio: {Servicio}");
                if (string.IsNullOrWhiteSpace(CuitDespa))
                {
                    string m = $"CuitDespa can't be null/emtpy";
                    Logger.LogError(m);
                    return BadRequest(new ApiResponseWrapper<object>(m, HttpStatusCode.BadRequest));
                }

                CurrentUser = await AddOrUpdateUserMariaLogin(UserId, CuitLogin, CuitDespa, Pass);

                var SessionApi = new AfipSessionApi();

                var SessionInfoResult = TryGetSessionInfo(CuitLogin, Pass, TokenLogin, SessionApi, CurrentUser, out ObjectResult ErrorResult);
                if (ErrorResult != null) return ErrorResult;

                var AppResult = SessionApi.GetApp(CuitLogin, Servicio.ToString(), Pass, KillOnFail: true);

                if (AppResult == null || AppResult.ParsedResponse?.StatusCode != HttpStatusCode.OK)
                {
                    string m = $"Error while getting app {Servicio} from AFIP, result: {JsonConvert.SerializeObject(AppResult)}";
                    Logger.LogError(m);
                    LoginEvent(MethodBase.GetCurrentMethod().GetDeclaringName(), CurrentUser, LoginEventType.FailedToGetApp, m);
                    return BadRequest(new ApiResponseWrapper<object>(m, HttpStatusCode.BadRequest));
                }

                var app = AppResult.ParsedResponse?.ResponseObject;

                afipScrapper = new AfipScrapper(Logger, Servicio == ServicioAutoLogin.kitmariaregw10 || Servicio == ServicioAutoLogin.kitmariaoficw10);
                afipScrapper.PostTokenSignToServiceUrl(app.AppSelected.servicio.url, (app.ServiceCredential.token, app.ServiceCredential.sign), out string errorAfip);
                if (errorAfip != null) throw new ScrapLoginException(errorAfip);

                // Initialised to an empty list so the variable has a value before the out call
                // assigns it.
                IEnumerable<string> listOpsDespa = new List<string>();
                try
                {
                    // Role and type are null here; only the operator list, the second out value,
                    // is kept.
                    afipScrapper.GetServiciosAfip(CuitDespa, null, null, out _,
                    out listOpsDespa,
                    out _,
                    out _,
                    out _);
                }
                catch (Exception ex)
                { 
                    // The warning is logged and the exception rethrown, so the outer catch still
                    // returns 500 and writes a LoginEvent.
                    Logger.LogWarning(ex, "");
                    throw;
                }

                // Membership uses exact string equality, so "20-123" and "20123" are different
                // entries.
                if (listOpsDespa.Any(x => x == CuitDespa))
                    return Ok(new ApiResponseWrapper<object>("OK", HttpStatusCode.OK, true));
                else
                    return Ok(new ApiResponseWrapper<object>("OK", HttpStatusCode.OK, false));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "KitDelegado error.");
                LoginEvent(MethodBase.GetCurrentMethod().GetDeclaringName(), CurrentUser, afipScrapper?.LoginResult ?? LoginEventType.Unknown, null, ex);
                return StatusCode(StatusCodes.Status500InternalServerError, new ApiResponseWrapper<object>(ex.Message, HttpStatusCode.InternalServerError));
            }
        }

        /// <summary>
        /// Returns the session info for CuitLogin, creating a session first when none exists.
        /// ErrorResult is non-null only when no session exists and either credentials are missing
        /// or the login fails; callers must check it before using the return value.
        /// </summary>
        private AfipSessionApiResponse<AfipSessionUnitClient> TryGetSessionInfo(string CuitLogin, string Pass, string TokenLogin,
            AfipSessionApi SessionApi, UserMariaLogin CurrentUser, out ObjectResult ErrorResult)
        {
            ErrorResult = null;

            var SessionInfoResult = SessionApi.GetSessionInfo(CuitLogin);

            // Any of a null result, a non-OK status or a null ResponseObject counts as no session.
            if (SessionInfoResult == null || SessionInfoResult.ParsedResponse?.StatusCode != HttpStatusCode.OK || SessionInfoResult?.ParsedResponse?.ResponseObject == null)
            {
                // Without both CuitLogin and Pass no login can be attempted, so the missing
                // session becomes a BadRequest.
                if (string.IsNullOrWhiteSpace(CuitLogin) || string.IsNullOrWhiteSpace(Pass))
                {
                    string m = $"Couldn't get session info for CUIT {CuitLogin}, can't proceed. You can provide the CuitLogin and Pass parameters to this endpoint if you have the credentials.";
                    Logger.LogError(m);
                    LoginEvent(MethodBase.GetCurrentMethod().GetDeclaringName(), CurrentUser, LoginEventType.SessionNotFound, null);
                    ErrorResult = BadRequest(new ApiResponseWrapper<object>(m, HttpStatusCode.BadRequest));
                }
                else
                {
                    // TokenLogin is forwarded as given and may be null.
                    var Login = SessionApi.Login(CuitLogin, Pass, TokenLogin);
                    if (Login == null || Login.ParsedResponse?.StatusCode != HttpStatusCode.OK)
                    {
                        string m = $"Couldn't get session info for CUIT {CuitLogin}, and failed to login using the provided credentials.";
                        Logger.LogError(m);
                        LoginEvent(MethodBase.GetCurrentMethod().GetDeclaringName(), CurrentUser, LoginEventType.SessionNotFound, null);
                        ErrorResult = BadRequest(new ApiResponseWrapper<object>(m, HttpStatusCode.BadRequest));
                    }
                    else
                    {
                        // After a successful login the session info is fetched again, and that
                        // second result is what gets returned.
                        SessionInfoResult = SessionApi.GetSessionInfo(CuitLogin);
                    }
                }
            }

            return SessionInfoResult;
        }

        /// <summary>
        /// Appends one LoginEvent and saves immediately, so each call is a separate database round
        /// trip. A null EventType is stored as Unknown.
        /// </summary>
        private void LoginEvent(string Action, UserMariaLogin User, LoginEventType? EventType = LoginEventType.Unknown, string EventMessage = null, Exception ex = null)
        {
            // Resolves the user through the context by RegValue so the event points at a row the
            // context already knows. If the query finds none, it falls back to the passed
            // instance; a null User or RegValue leaves the event without a user.
            var DbUser = User != null && User.RegValue != null ? Context.Users.FirstOrDefault(x => x.RegValue == User.RegValue) ?? User : null;

            // A null message is dropped from the text, e.g. Action "KitDelegado" with message "x"
            // gives "Action: KitDelegado. Message: x", and with null gives "Action: KitDelegado.
            // ".
            string Message = EventMessage == null ? "" : "Message: " + EventMessage;
            
            Context.LoginEvents.Add(new LoginEvent
            {
                User = DbUser,
                EventMessage = "Action: " + Action + ". " + Message,
                EventType = EventType.HasValue ? EventType.Value : LoginEventType.Unknown,
                ExceptionDetails = ex != null ? "Message: " + ex.Message + ". Stack: " + ex.StackTrace : null
            });

            Context.SaveChanges();
        }

        /// <summary>
        /// Creates or updates the user keyed by Id and returns the tracked entity, saving before
        /// returning. Every argument, including nulls, is written to the row.
        /// </summary>
        private async Task<UserMariaLogin> AddOrUpdateUserMariaLogin(string Id, string CuitLogin, string CuitDespa, string Pass)
        {
            // Find looks up by primary key, checking entities already tracked by the context
            // before querying.
            var CurrentUser = Context.Users.Find(Id);

            if (CurrentUser == null)
            {
                CurrentUser = new UserMariaLogin
                {
                    RegValue = Id,
                    CUIT = CuitLogin,
                    Operador = CuitDespa,
                    Pass = Pass,
                    CreatedAt = DateTime.Now
                };
                // CreatedAt is set only on insert; updates keep the stored value.
                Context.Users.Add(CurrentUser);
                await Context.SaveChangesAsync();
            }
            else
            {
                // Manually do upsert
                Context.Entry(CurrentUser).CurrentValues.SetValues(new UserMariaLogin { RegValue = Id, CUIT = CuitLogin, Operador = CuitDespa, Pass = Pass });

                // SetValues copies every scalar from the new object, including its default
                // CreatedAt, so the property is marked unmodified to keep the stored creation
                // time.
                Context.Entry(CurrentUser).Property(x => x.CreatedAt).IsModified = false;
                await Context.SaveChangesAsync();
            }

            // The same tracked instance is returned in both branches, so later LoginEvent calls
            // can match it by RegValue.
            return CurrentUser;
        }
    }
}

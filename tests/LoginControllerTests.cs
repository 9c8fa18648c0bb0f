using Privenex.LoginAfipMaria.Model;
using Privenex.LoginAfipWebV2.Models;
using Privenex.Scrap.SessionManager.Client;
using Privenex.JaldeMex.CoreLib.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Privenex.LoginAfipWebV2.Tests
{
    /// <summary>
    /// The stand-in on its address and the service through its own Program, pointed at it, with a fresh database.
    /// </summary>
    public class Servers : IAsyncLifetime
    {
        public WebApplication StandIn { get; private set; }
        public WebApplicationFactory<Program> Service { get; private set; }

        public async Task InitializeAsync()
        {
            Environment.SetEnvironmentVariable("PRIVENEX_URL_LOGIN", "https://127.0.0.1:5443/");
            // This is the default account read by Consts on every access.
            // GetOperadoresComboKit_DefaultAccount_ReturnsCombo relies on it.
            Environment.SetEnvironmentVariable("PELVEBEX_CUIT", "20444444445");
            Environment.SetEnvironmentVariable("PELVEBEX_PASS", "clave-dos");
            // Each fixture gets a new file name, so every run starts with no users or events. In
            // .NET configuration the double underscore maps to ConnectionStrings:AfipMaria.
            Environment.SetEnvironmentVariable("ConnectionStrings__AfipMaria", $"Data Source={Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")}");
            this.StandIn = AfipStandIn.Program.Build(new string[0]);
            await this.StandIn.StartAsync();
            this.Service = new WebApplicationFactory<Program>();
        }

        public async Task DisposeAsync()
        {
            this.Service.Dispose();
            await this.StandIn.StopAsync();
        }
    }

    public class LoginControllerTests : IClassFixture<Servers>
    {
        private const string Login = "20111111112", Pass = "clave-uno";
        private readonly Servers Servers;

        public LoginControllerTests(Servers Servers)
        {
            this.Servers = Servers;
        }

        /// <summary>
        /// A new client is made per call. The body is parsed as JSON whatever the status, so a
        /// non-JSON answer throws here. The service's property names come out camelCase, as in
        /// "apiMessage" and "responseObject".
        /// </summary>
        private async Task<(HttpStatusCode Status, JsonElement Body, HttpResponseMessage Response)> Get(string Url)
        {
            HttpResponseMessage Response = await this.Servers.Service.CreateClient().GetAsync(Url);
            return (Response.StatusCode, JsonDocument.Parse(await Response.Content.ReadAsStringAsync()).RootElement, Response);
        }

        /// <summary>
        /// Each query gets a new scope and so a new context. Find therefore reads the database and
        /// not entities cached by an earlier query, which the before and after checks on the
        /// "known" user depend on.
        /// </summary>
        private T Db<T>(Func<AfipMariaContext, T> Query)
        {
            using (var Scope = this.Servers.Service.Services.CreateScope())
            {
                return Query(Scope.ServiceProvider.GetRequiredService<AfipMariaContext>());
            }
        }

        private List<LoginEventType> Events(string UserId) =>
            this.Db(x => x.LoginEvents.Where(e => e.User.RegValue == UserId).Select(e => e.EventType).ToList());

        [Fact]
        public async Task KitMariaRegistro_WithoutCuitDespa_Answers400()
        {
            var Result = await this.Get("/Login/KitMariaRegistro?CuitLogin=20111111112&UserId=u1");

            Assert.Equal(HttpStatusCode.BadRequest, Result.Status);
            // The message is matched verbatim, spelling included.
            Assert.Equal("CuitLogin, CuitDespa and UserId can't be null/emtpy", Result.Body.GetProperty("apiMessage").GetString());
        }

        [Fact]
        public async Task KitMariaRegistro_ReturnsMainFrame_StoresUserAndSuccessEvent()
        {
            var Result = await this.Get($"/Login/KitMariaRegistro?CuitLogin={Login}&CuitDespa=30222222223&Pass={Pass}&UserId=ok&Rol=TITU");

            Assert.Equal(HttpStatusCode.OK, Result.Status);
            string Url = Result.Body.GetProperty("responseObject").GetString();
            Assert.Equal("https://127.0.0.1:5443/DIA/KITMARIAREG/Gen.Webapp/formularios/mgenMarcoPpal.aspx", Url);
            // The service answers 200 and also sets Location to the same main-frame address.
            Assert.Equal(Url, Result.Response.Headers.Location.ToString());
            UserMariaLogin User = this.Db(x => x.Users.Find("ok"));
            Assert.Equal((Login, "30222222223"), (User.CUIT, User.Operador));
            LoginEvent Event = this.Db(x => x.LoginEvents.Single(e => e.User.RegValue == "ok"));
            Assert.Equal(LoginEventType.Success, Event.EventType);
            Assert.StartsWith("Action: KitMariaRegistro.", Event.EventMessage);
        }

        [Fact]
        public async Task KitMariaRegistro_W10Service_ReachesDiaV2MainFrame()
        {
            var Result = await this.Get($"/Login/KitMariaRegistro?CuitLogin={Login}&CuitDespa=30222222223&Pass={Pass}&UserId=w10&Servicio=kitmariaregw10");

            Assert.Equal(HttpStatusCode.OK, Result.Status);
            Assert.EndsWith("/DIAV2/KITMARIAREGW10/Gen.Webapp/formularios/mgenMarcoPpal.aspx", Result.Body.GetProperty("responseObject").GetString());
        }

        [Fact]
        public async Task KitMariaRegistro_WrongPassword_SessionNotFound_ThenRightOneUpdatesKnownUser()
        {
            // The session is cleared through the client so that one left by an earlier test for
            // this CUIT can't be found once the wrong password is refused.
            new AfipSessionApi().RemoveSessionByCuit("20444444445");

            var Wrong = await this.Get("/Login/KitMariaRegistro?CuitLogin=20444444445&CuitDespa=30555555556&Pass=mala&UserId=known");
            Assert.Equal(HttpStatusCode.BadRequest, Wrong.Status);
            Assert.Equal(new[] { LoginEventType.SessionNotFound }, this.Events("known"));
            // The user row is already stored after the failed attempt. Its CreatedAt is kept to
            // show that the later success updates the row rather than recreating it.
            DateTime CreatedAt = this.Db(x => x.Users.Find("known")).CreatedAt;

            var Right = await this.Get("/Login/KitMariaRegistro?CuitLogin=20444444445&CuitDespa=30555555556&Pass=clave-dos&UserId=known");
            Assert.Equal(HttpStatusCode.OK, Right.Status);
            UserMariaLogin User = this.Db(x => x.Users.Find("known"));
            // The password is replaced while CreatedAt stays the same.
            Assert.Equal(("clave-dos", CreatedAt), (User.Pass, User.CreatedAt));
        }

        [Theory]
        [InlineData("CuitLogin=20444444445&CuitDespa=30555555556&Pass=clave-dos&Servicio=kitmariaregw10", LoginEventType.FailedToGetApp)]
        [InlineData("CuitLogin=20111111112&CuitDespa=30333333334&Pass=clave-uno&Rol=APOD", LoginEventType.InvalidComboRol)]
        [InlineData("CuitLogin=20111111112&CuitDespa=30999999999&Pass=clave-uno", LoginEventType.InvalidComboCuit)]
        public async Task KitMariaRegistro_Refused_Answers400WithEvent(string Query, LoginEventType Expected)
        {
            // The expected type goes into the UserId so that each case reads only its own events.
            string UserId = "refused-" + Expected;
            var Result = await this.Get($"/Login/KitMariaRegistro?{Query}&UserId={UserId}");

            Assert.Equal(HttpStatusCode.BadRequest, Result.Status);
            Assert.Equal(new[] { Expected }, this.Events(UserId));
        }

        [Fact]
        public async Task GetOperadoresComboKit_DefaultAccount_ReturnsCombo()
        {
            // With no query, the service falls back to the default account set in the fixture.
            var Result = await this.Get("/Login/GetOperadoresComboKit");

            Assert.Equal(HttpStatusCode.OK, Result.Status);
            var Combo = Result.Body.GetProperty("responseObject").Deserialize<Dictionary<string, string>>();
            Assert.Equal(new Dictionary<string, string> { ["30555555556"] = "30555555556 - Logistica Oeste SA" }, Combo);
        }

        [Fact]
        public async Task KitDelegado_TellsWhetherCuitDespaIsAnOperator()
        {
            var Operator = await this.Get($"/Login/KitDelegado?CuitDespa=30333333334&CuitLogin={Login}&Pass={Pass}");
            var Other = await this.Get($"/Login/KitDelegado?CuitDespa=30555555556&CuitLogin={Login}&Pass={Pass}");
            // An empty CuitDespa is refused before any operator check.
            var Empty = await this.Get($"/Login/KitDelegado?CuitDespa=&CuitLogin={Login}&Pass={Pass}");

            Assert.True(Operator.Body.GetProperty("responseObject").GetBoolean());
            Assert.False(Other.Body.GetProperty("responseObject").GetBoolean());
            Assert.Equal(HttpStatusCode.BadRequest, Empty.Status);
        }

        [Fact]
        public void AfipSessionApi_ListsAndRemovesSessions()
        {
            // This calls the session manager client directly, not through the service.
            var Api = new AfipSessionApi();
            Assert.Equal(HttpStatusCode.OK, Api.Login("20444444445", "clave-dos").ParsedResponse.StatusCode);
            // The Id from GetSessionInfo is then used to filter ListSessions down to this one
            // session.
            string Id = Api.GetSessionInfo("20444444445").ParsedResponse.ResponseObject.Id;

            Assert.Equal("20444444445", Api.ListSessions(Id).ParsedResponse.ResponseObject.Single().Cuit);
            Assert.Equal(HttpStatusCode.OK, Api.RemoveSessionByCuit("20444444445").ParsedResponse.StatusCode);
            // A second removal finds nothing. The test expects both the parsed NotFound body and
            // the exception it came with.
            var Again = Api.RemoveSessionByCuit("20444444445");
            Assert.Equal(HttpStatusCode.NotFound, Again.ParsedResponse.StatusCode);
            Assert.NotNull(Again.WrappedException);

            // An HTML error body can't be parsed as the manager's JSON, so ParsedResponse stays
            // null while ExceptionBodyText keeps the raw text.
            var Html = new AfipSessionApiResponse<string>(new WebException("Bad Gateway", null, WebExceptionStatus.ProtocolError, new HtmlErrorPage()));
            Assert.Null(Html.ParsedResponse);
            Assert.Contains("502 Bad Gateway", Html.ExceptionBodyText);
        }

        /// <summary>
        /// An HTTP error whose body is a proxy's HTML page, not the session manager's JSON.
        /// </summary>
        private class HtmlErrorPage : WebResponse
        {
            /// <summary>
            /// Each call returns a new stream positioned at the start.
            /// </summary>
            public override Stream GetResponseStream() => new MemoryStream(Encoding.UTF8.GetBytes("<html><body>502 Bad Gateway</body></html>"));
        }
    }
}

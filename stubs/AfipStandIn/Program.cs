// Stand-in for three outside servers that can't be had here: the Privenex configuration service, the AFIP
// session manager and AFIP's Kit María customs pages. It works from afipstandin.json (configurations, services,
// users with their passwords, services and operators) and keeps sessions, tokens and page sessions in memory.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace AfipStandIn
{
    public record Configuracion(string Nombre, string Valor);
    public record Servicio(string Familia, string Controlador);
    public record Operador(string Cuit, string Nombre, string[] TiposAgente, string[] Roles);
    public record Usuario(string Cuit, string Password, string[] Servicios, Operador[] Operadores);
    public record Datos(Dictionary<string, Configuracion[]> Configuraciones, Dictionary<string, Servicio> Servicios, Usuario[] Usuarios);
    public record Aplicacion(string Nombre);
    public record Identificacion(Aplicacion Aplicacion);
    public record Sesion(string Id, string Cuit, DateTime CreationDate);
    public record Entrada(string Sign, Usuario Usuario, Servicio Servicio);
    public record SesionWeb(Usuario Usuario, Servicio Servicio, string ViewState);

    public class Program
    {
        private const string Formularios = "/{Familia}/{Controlador}/Gen.Webapp/formularios/";

        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            var Builder = WebApplication.CreateBuilder(args);
            Builder.WebHost.UseUrls(Builder.Configuration["urls"] ?? "https://127.0.0.1:5443");
            var App = Builder.Build();
            var Data = JsonSerializer.Deserialize<Datos>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "afipstandin.json")));
            var Sesiones = new ConcurrentDictionary<string, Sesion>();
            var Entradas = new ConcurrentDictionary<string, Entrada>();
            var SesionesWeb = new ConcurrentDictionary<string, SesionWeb>();

            App.MapPost("/api/Configuracion/PostObtenerConfiguraciones", (Identificacion Entrada) =>
                Data.Configuraciones.GetValueOrDefault(Entrada.Aplicacion?.Nombre ?? "") ?? new Configuracion[0]);

            App.MapGet("/AfipSession/Login", (string Cuit, string Password) =>
            {
                if (!Data.Usuarios.Any(x => x.Cuit == Cuit && x.Password == Password))
                    return Wrap(HttpStatusCode.Unauthorized, "CUIT o clave incorrectos.");
                return Wrap(HttpStatusCode.OK, "OK", Sesiones[Cuit] = new Sesion(Nuevo(), Cuit, DateTime.Now));
            });
            App.MapGet("/AfipSession/GetSessionInfo", (string Cuit) => Sesiones.TryGetValue(Cuit ?? "", out Sesion Sesion)
                ? Wrap(HttpStatusCode.OK, "OK", Sesion) : Wrap(HttpStatusCode.NotFound, $"No hay sesión para el CUIT {Cuit}."));
            App.MapGet("/AfipSession/GetApp", (HttpRequest Request, string Cuit, string Service, bool KillOnFail) =>
            {
                if (!Sesiones.ContainsKey(Cuit ?? ""))
                    return Wrap(HttpStatusCode.Unauthorized, $"No hay sesión para el CUIT {Cuit}.");
                Usuario Usuario = Data.Usuarios.First(x => x.Cuit == Cuit);
                if (!Usuario.Servicios.Contains(Service) || !Data.Servicios.TryGetValue(Service, out Servicio Servicio))
                {
                    if (KillOnFail)
                        Sesiones.TryRemove(Cuit, out _);
                    return Wrap(HttpStatusCode.Forbidden, $"El servicio {Service} no está habilitado para el CUIT {Cuit}.");
                }
                string Token = Nuevo(), Sign = Nuevo();
                Entradas[Token] = new Entrada(Sign, Usuario, Servicio);
                string Url = $"{Request.Scheme}://{Request.Host}/{Servicio.Familia}/{Servicio.Controlador}/Gen.Webapp/formularios/mgenEntrada.aspx";
                return Wrap(HttpStatusCode.OK, "OK", new { AppSelected = new { servicio = new { url = Url } }, ServiceCredential = new { token = Token, sign = Sign } });
            });
            App.MapGet("/AfipSession/ListSessions", (string Id) =>
                Wrap(HttpStatusCode.OK, "OK", Sesiones.Values.Where(x => string.IsNullOrEmpty(Id) || x.Id == Id).ToList()));
            App.MapGet("/AfipSession/RemoveSessionByCuit", (string Cuit) => Quitar(Sesiones, Cuit ?? ""));
            App.MapGet("/AfipSession/RemoveSessionById", (string Id) => Quitar(Sesiones, Sesiones.Values.FirstOrDefault(x => x.Id == Id)?.Cuit ?? ""));

            App.MapPost(Formularios + "mgenEntrada.aspx", async (HttpContext Context, string Familia, string Controlador) =>
            {
                IFormCollection Form = await Context.Request.ReadFormAsync();
                if (!Entradas.TryRemove(Form["token"].ToString(), out Entrada Entrada) || Entrada.Sign != Form["sign"] || !EsDe(Entrada.Servicio, Familia, Controlador))
                    return Pagina("Token o firma inválidos.", "");
                string Id = Nuevo();
                SesionesWeb[Id] = new SesionWeb(Entrada.Usuario, Entrada.Servicio, Nuevo());
                Context.Response.Cookies.Append("ASP.NET_SessionId", Id);
                return Results.Redirect("mgenEntradaUsuarioExterno.aspx");
            });
            App.MapMethods(Formularios + "mgenEntradaUsuarioExterno.aspx", new[] { "GET", "POST" }, async (HttpContext Context, string Familia, string Controlador) =>
            {
                SesionWeb Web = Actual(SesionesWeb, Context, Familia, Controlador);
                if (Web == null)
                    return Pagina("La sesión no es válida. Ingrese nuevamente con su clave fiscal.", "");
                IFormCollection Form = Context.Request.HasFormContentType ? await Context.Request.ReadFormAsync() : FormCollection.Empty;
                if (Context.Request.HasFormContentType && Form["__VIEWSTATE"] != Web.ViewState)
                    return Pagina("El estado de la página no es válido.", "");

                Operador[] Operadores = Web.Usuario.Operadores;
                Operador Elegido = Operadores.FirstOrDefault(x => x.Cuit == Form["cboOperador"]);
                string Tipo = Form["cboTipoAgente"], Rol = Form["cboRol"];
                bool Aceptar = Form.ContainsKey("cmdAceptar");
                bool Directo = Operadores.Length == 1 && Elegido?.TiposAgente.Length == 1 && Elegido.Roles.Length == 1;
                if (Elegido != null && (Directo || Aceptar && Elegido.TiposAgente.Contains(Tipo) && Elegido.Roles.Contains(Rol)))
                    return Results.Redirect("mgenMarcoPpal.aspx");

                return Pagina(Aceptar ? "Elija un operador, un tipo de agente y un rol habilitados." : "",
                    $"<form method=\"post\" action=\"mgenEntradaUsuarioExterno.aspx\"><input type=\"hidden\" name=\"__VIEWSTATE\" value=\"{Web.ViewState}\" />"
                    + Combo("cboOperador", Operadores.Select(x => (x.Cuit, $"{x.Cuit} - {x.Nombre}")), Elegido?.Cuit)
                    + Combo("cboTipoAgente", (Elegido?.TiposAgente ?? new string[0]).Select(x => (x, x)), Tipo)
                    + Combo("cboRol", (Elegido?.Roles ?? new string[0]).Select(x => (x, x)), Rol)
                    + "<input type=\"submit\" name=\"cmdAceptar\" value=\"Ingresar\" /></form>");
            });
            App.MapGet(Formularios + "mgenMarcoPpal.aspx", (HttpContext Context, string Familia, string Controlador) =>
                Actual(SesionesWeb, Context, Familia, Controlador) is SesionWeb Web
                    ? Pagina("", $"<h1>Kit María - {Web.Usuario.Cuit}</h1>") : Pagina("La sesión no es válida.", ""));
            return App;
        }

        private static string Nuevo() => Guid.NewGuid().ToString("N");

        private static IResult Wrap(HttpStatusCode StatusCode, string ApiMessage, object ResponseObject = null) =>
            Results.Json(new { StatusCode, ApiMessage, ResponseObject }, statusCode: (int)StatusCode);

        private static IResult Quitar(ConcurrentDictionary<string, Sesion> Sesiones, string Cuit) => Sesiones.TryRemove(Cuit, out Sesion Sesion)
            ? Wrap(HttpStatusCode.OK, "OK", Sesion.Id) : Wrap(HttpStatusCode.NotFound, "No hay tal sesión.");

        private static bool EsDe(Servicio Servicio, string Familia, string Controlador) =>
            string.Equals(Servicio.Familia, Familia, StringComparison.OrdinalIgnoreCase) && string.Equals(Servicio.Controlador, Controlador, StringComparison.OrdinalIgnoreCase);

        private static SesionWeb Actual(ConcurrentDictionary<string, SesionWeb> SesionesWeb, HttpContext Context, string Familia, string Controlador) =>
            SesionesWeb.TryGetValue(Context.Request.Cookies["ASP.NET_SessionId"] ?? "", out SesionWeb Web) && EsDe(Web.Servicio, Familia, Controlador) ? Web : null;

        private static string Combo(string Nombre, IEnumerable<(string Valor, string Texto)> Items, string Elegido) =>
            $"<select name=\"{Nombre}\" id=\"{Nombre}\">"
            + string.Concat(Items.Select(x => $"<option value=\"{WebUtility.HtmlEncode(x.Valor)}\"{(x.Valor == Elegido ? " selected=\"selected\"" : "")}>{WebUtility.HtmlEncode(x.Texto)}</option>"))
            + "</select>";

        private static IResult Pagina(string Error, string Cuerpo) =>
            Results.Content($"<html><body><span id=\"lblError\">{WebUtility.HtmlEncode(Error)}</span>{Cuerpo}</body></html>", "text/html; charset=utf-8");
    }
}

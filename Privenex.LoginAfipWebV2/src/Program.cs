/*
 * Starts the web host: registers controllers and the context on SQLite with the AfipMaria
 * connection string, creates the database schema, then maps controller/action routes and runs.
 */
using Privenex.LoginAfipWebV2.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace Privenex.LoginAfipWebV2
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var Builder = WebApplication.CreateBuilder(args);
            Builder.Services.AddControllers();
            Builder.Services.AddDbContext<AfipMariaContext>(Options => Options.UseSqlite(Builder.Configuration.GetConnectionString("AfipMaria")));

            var App = Builder.Build();
            using (var Scope = App.Services.CreateScope())
            {
                // A scope is needed because the context is registered as scoped. This runs before
                // Run so the tables exist for the first request, and EnsureCreated never alters a
                // schema that already exists.
                Scope.ServiceProvider.GetRequiredService<AfipMariaContext>().Database.EnsureCreated();
            }
            App.MapControllerRoute("default", "{controller}/{action}");
            App.Run();
        }
    }
}

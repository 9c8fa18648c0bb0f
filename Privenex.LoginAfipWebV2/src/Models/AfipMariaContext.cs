/*
 * EF Core context that exposes the Users and LoginEvents tables, built from options the host
 * registers.
 */
using Privenex.LoginAfipMaria.Model;
using Microsoft.EntityFrameworkCore;

namespace Privenex.LoginAfipWebV2.Models
{
    public class AfipMariaContext : DbContext
    {
        public AfipMariaContext(DbContextOptions<AfipMariaContext> Options) : base(Options)
        {
        }

        public DbSet<UserMariaLogin> Users { get; set; }
        public DbSet<LoginEvent> LoginEvents { get; set; }
    }
}

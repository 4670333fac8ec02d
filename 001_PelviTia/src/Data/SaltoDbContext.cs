/*
 * Entity Framework context exposing five tables: doors, lockers, hotel rooms, users and audit
 * entries. Only the constructor that takes an existing connection registers an initializer, and it
 * migrates the database to the latest version.
 */
using System.Data.Entity;

namespace PelviTia.Data
{
    public class SaltoDbContext : DbContext
    {
        public DbSet<SaltoDbDoor> Doors { get; set; }
        public DbSet<SaltoDbLocker> Lockers { get; set; }
        public DbSet<SaltoDbRoom> HotelRooms { get; set; }
        public DbSet<SaltoDbUser> Users { get; set; }
        public DbSet<SaltoAuditEntry> AuditEntries { get; set; }

        public SaltoDbContext()
        { }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
        }

        public SaltoDbContext(System.Data.Common.DbConnection existingConnection, bool contextOwnsConnection)
            : base(existingConnection, contextOwnsConnection)
        {

            // Passing true makes the migrator work through the connection this context was given
            // instead of one from configuration.
            Database.SetInitializer(new MigrateDatabaseToLatestVersion<SaltoDbContext, Migrations.Configuration>(true));
        }
    }
}

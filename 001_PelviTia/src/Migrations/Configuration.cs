/*
 * Migration settings for SaltoDbContext: schema changes apply automatically even when they drop
 * data, and Seed adds no rows.
 */
namespace PelviTia.Migrations {
    using System.Data.Entity;
    using System.Data.Entity.Migrations;

    internal sealed class Configuration : DbMigrationsConfiguration<PelviTia.Data.SaltoDbContext> {
        public Configuration() {
            AutomaticMigrationsEnabled = true;
            AutomaticMigrationDataLossAllowed = true;
        }

        protected override void Seed(PelviTia.Data.SaltoDbContext context) {
        }
    }
}

using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;

namespace ZalnoVik.Models
{
    /// <summary>
    /// The program's SQLite database, a file beside the program.
    /// </summary>
    public class DatabaseContext : DbContext
    {
        public static readonly string DB_FILE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalnoVik.db");

        static DatabaseContext()
        {
            // The schema file makes the tables; EF creates and migrates nothing.
            Database.SetInitializer<DatabaseContext>(null);
        }

        public DatabaseContext()
            : base(new SQLiteConnection("Data Source=" + DB_FILE), true)
        {
        }

        public DbSet<CourseM> CourseM { get; set; }
        public DbSet<CourseD> CourseD { get; set; }
        public DbSet<WORKOUT_M> WORKOUT_M { get; set; }
        public DbSet<WORKOUT_MEMBER> WORKOUT_MEMBER { get; set; }
        public DbSet<WORKOUT_D> WORKOUT_D { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Each table is named as its class.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }

        /// <summary>
        /// Creates the database from the schema when its file is missing; an existing file is
        /// left as it is.
        /// </summary>
        public static void CreateIfMissing()
        {
            if (File.Exists(DB_FILE))
            {
                return;
            }

            string schema;
            using (var reader = new StreamReader(typeof(DatabaseContext).Assembly.GetManifestResourceStream("schema.sql")))
            {
                schema = reader.ReadToEnd();
            }

            using (var connection = new SQLiteConnection("Data Source=" + DB_FILE))
            {
                connection.Open();
                using (var command = new SQLiteCommand(schema, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }
    }

    /// <summary>
    /// Registers the SQLite provider with EF6, which finds no provider on .NET otherwise.
    /// </summary>
    public class DatabaseConfiguration : DbConfiguration
    {
        public DatabaseConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
        }
    }
}

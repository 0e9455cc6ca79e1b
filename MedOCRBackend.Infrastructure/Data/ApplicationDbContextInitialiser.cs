/*
 * Brings the database to the shape and starting data the application needs, and is run through
 * InitialiseAsync. It creates the database if it is missing, then adds tables, columns and indexes
 * with raw SQL. The PostgreSQL path uses IF NOT EXISTS clauses, and the SQLite path runs
 * statements one by one and ignores their failures. It then seeds retailers and auto-input
 * configs, but only into empty tables. One injected context is shared by every step, and each step
 * expects the ones before it to have run. Only a failure in database creation reaches the caller;
 * schema and seed failures are logged as warnings.
 */
using MedOCRBackend.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MedOCRBackend.Infrastructure.Data;

public class ApplicationDbContextInitialiser
{
    private readonly ILogger<ApplicationDbContextInitialiser> _logger;
    /// <summary>
    /// The one context used for every step below, so the schema SQL and the seeding run against the
    /// same connection settings and provider.
    /// </summary>
    private readonly ApplicationDbContext _context;

    public ApplicationDbContextInitialiser(ILogger<ApplicationDbContextInitialiser> logger, ApplicationDbContext context)
    {
        _logger = logger;
        _context = context;
    }

    /// <summary>
    /// Call once at startup, before anything reads these tables. The order is fixed: create the
    /// database, then bring the schema up to date, then seed. Seeding relies on the Retailers and
    /// AutoInputConfigs tables, which older databases get only from the schema step.
    /// </summary>
    public async Task InitialiseAsync()
    {
        try
        {
            // EnsureCreatedAsync builds the full model only when the database does not exist yet.
            // On an existing database it changes nothing, so new columns and tables reach such
            // databases only through EnsureSchemaUpdatesAsync.
            await _context.Database.EnsureCreatedAsync();
            // This step and both seed steps catch and log their own exceptions. The catch below
            // therefore mostly sees failures from EnsureCreatedAsync.
            await EnsureSchemaUpdatesAsync();
            await SeedRetailersAsync();
            await SeedAutoInputConfigsAsync();
            _logger.LogInformation("Database initialisation completed successfully.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while initialising the database.");
            // The exception is rethrown after logging, so the caller sees a startup failure when
            // the database cannot be created.
            throw;
        }
    }

    private async Task EnsureSchemaUpdatesAsync()
    {
        // Any exception from either schema path ends here as a warning, and the statements left in
        // that path are skipped. Startup then goes on to seeding.
        try
        {
            // Only the Npgsql provider gets the PostgreSQL SQL. Every other provider is sent down
            // the SQLite path, whose statements use SQLite types and syntax.
            bool isPostgres = _context.Database.IsNpgsql();

            if (isPostgres)
            {
                await ApplyPostgresSchemaAsync();
            }
            else
            {
                await ApplySqliteSchemaAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Database schema dynamic migration warning: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Uses two batches, each with its own try, so a failure in the Users batch does not stop the
    /// ScanLogs batch. ADD COLUMN IF NOT EXISTS and CREATE ... IF NOT EXISTS let the same SQL run
    /// on every startup without error on an up-to-date database. On PostgreSQL, a column added with
    /// a DEFAULT gives that value to existing rows. For example, old ScanLogs rows get Quantity 1.0
    /// and old Products rows get UnitsPerPack 10.
    /// </summary>
    private async Task ApplyPostgresSchemaAsync()
    {
        // Add Users table if not exists
        try
        {
            // Users is created first, because the ScanLogs batch below backfills
            // ScannedByUsername from it.
            await _context.Database.ExecuteSqlRawAsync(@"
                CREATE TABLE IF NOT EXISTS ""Users"" (
                    ""Id"" uuid PRIMARY KEY,
                    ""Username"" text NOT NULL,
                    ""Email"" text NOT NULL,
                    ""PasswordHash"" text NOT NULL,
                    ""FullName"" text NOT NULL,
                    ""Role"" text NOT NULL,
                    ""CreatedAt"" timestamp with time zone NOT NULL,
                    ""CreatedBy"" uuid,
                    ""ModifiedAt"" timestamp with time zone,
                    ""ModifiedBy"" uuid,
                    ""DeletedAt"" timestamp with time zone,
                    ""DeletedBy"" uuid
                );
                ALTER TABLE ""Users"" ADD COLUMN IF NOT EXISTS ""CreatedBy"" uuid;
                ALTER TABLE ""Users"" ADD COLUMN IF NOT EXISTS ""ModifiedAt"" timestamp with time zone;
                ALTER TABLE ""Users"" ADD COLUMN IF NOT EXISTS ""ModifiedBy"" uuid;
                ALTER TABLE ""Users"" ADD COLUMN IF NOT EXISTS ""DeletedAt"" timestamp with time zone;
                ALTER TABLE ""Users"" ADD COLUMN IF NOT EXISTS ""DeletedBy"" uuid;
                ALTER TABLE ""Users"" ADD COLUMN IF NOT EXISTS ""IsExpired"" boolean NOT NULL DEFAULT FALSE;
            ");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error ensuring Users table: {Message}", ex.Message);
        }

        // Add missing columns to ScanLogs table if they do not exist
        try
        {
            // The whole Postgres batch runs as one command, so an error in any statement ends the
            // batch there. The statements after it are then skipped until the next startup, and
            // the failure only shows up as a warning.
            await _context.Database.ExecuteSqlRawAsync(@"
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ProductName"" text;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""Brand"" text;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ProductBatchNo"" text;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ProductMfgDate"" text;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ProductExpDate"" text;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""Mrp"" numeric(10,2);
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""StockQty"" integer;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""RackLocation"" text;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""CreatedAt"" timestamp with time zone;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""CreatedBy"" uuid;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ModifiedAt"" timestamp with time zone;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ModifiedBy"" uuid;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""DeletedAt"" timestamp with time zone;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""DeletedBy"" uuid;

                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ProductComposition"" text;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ProductDosageForm"" text;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ProductUnitsPerPack"" integer;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ProductCategorySchedule"" text;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ProductUnitPrice"" numeric(10,2);
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ProductDiscount"" numeric(10,2) DEFAULT 0.0;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""Discount"" numeric(10,2) DEFAULT 0.0;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ProductBarcode"" text;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ProductStorageInstructions"" text;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""InvoiceNo"" text;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""Quantity"" real DEFAULT 1.0;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""TotalAmount"" numeric(10,2);
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""RetailerId"" uuid;
                ALTER TABLE ""ScanLogs"" ADD COLUMN IF NOT EXISTS ""ScannedByUsername"" text;

                UPDATE ""ScanLogs"" s
                SET ""ScannedByUsername"" = u.""Username""
                FROM ""Users"" u
                WHERE s.""CreatedBy"" = u.""Id"" AND (s.""ScannedByUsername"" IS NULL OR s.""ScannedByUsername"" = '');

                CREATE TABLE IF NOT EXISTS ""Retailers"" (
                    ""Id"" uuid PRIMARY KEY,
                    ""Name"" text NOT NULL,
                    ""PhoneNumber"" text,
                    ""Address"" text,
                    ""Email"" text,
                    ""Gstin"" text,
                    ""IsActive"" boolean NOT NULL DEFAULT TRUE,
                    ""CreatedAt"" timestamp with time zone NOT NULL,
                    ""CreatedBy"" uuid,
                    ""ModifiedAt"" timestamp with time zone,
                    ""ModifiedBy"" uuid,
                    ""DeletedAt"" timestamp with time zone,
                    ""DeletedBy"" uuid
                );
                CREATE INDEX IF NOT EXISTS ""IX_Retailers_Name"" ON ""Retailers"" (""Name"");

                ALTER TABLE ""Products"" ADD COLUMN IF NOT EXISTS ""CreatedAt"" timestamp with time zone;
                ALTER TABLE ""Products"" ADD COLUMN IF NOT EXISTS ""CreatedBy"" uuid;
                ALTER TABLE ""Products"" ADD COLUMN IF NOT EXISTS ""ModifiedAt"" timestamp with time zone;
                ALTER TABLE ""Products"" ADD COLUMN IF NOT EXISTS ""ModifiedBy"" uuid;
                ALTER TABLE ""Products"" ADD COLUMN IF NOT EXISTS ""DeletedAt"" timestamp with time zone;
                ALTER TABLE ""Products"" ADD COLUMN IF NOT EXISTS ""DeletedBy"" uuid;

                ALTER TABLE ""Products"" ADD COLUMN IF NOT EXISTS ""Composition"" text;
                ALTER TABLE ""Products"" ADD COLUMN IF NOT EXISTS ""DosageForm"" text;
                ALTER TABLE ""Products"" ADD COLUMN IF NOT EXISTS ""UnitsPerPack"" integer DEFAULT 10;
                ALTER TABLE ""Products"" ADD COLUMN IF NOT EXISTS ""CategorySchedule"" text;
                ALTER TABLE ""Products"" ADD COLUMN IF NOT EXISTS ""UnitPrice"" numeric(10,2);
                ALTER TABLE ""Products"" ADD COLUMN IF NOT EXISTS ""Discount"" numeric(10,2) DEFAULT 0.0;
                ALTER TABLE ""Products"" ADD COLUMN IF NOT EXISTS ""Barcode"" text;
                ALTER TABLE ""Products"" ADD COLUMN IF NOT EXISTS ""StorageInstructions"" text;
                ALTER TABLE IF EXISTS ""InvoiceItems"" ADD COLUMN IF NOT EXISTS ""Discount"" numeric(18,2) DEFAULT 0.0;
                ALTER TABLE IF EXISTS ""InvoiceItems"" ADD COLUMN IF NOT EXISTS ""DiscountAmount"" numeric(18,2) DEFAULT 0.0;

                CREATE TABLE IF NOT EXISTS ""AutoInputConfigs"" (
                    ""Id"" uuid PRIMARY KEY,
                    ""Name"" text NOT NULL,
                    ""DeliveryMode"" text NOT NULL DEFAULT 'backendApi',
                    ""CountdownSeconds"" integer NOT NULL DEFAULT 3,
                    ""KeyDelayMs"" integer NOT NULL DEFAULT 120,
                    ""StepDelayMs"" integer NOT NULL DEFAULT 180,
                    ""ItemDelayMs"" integer NOT NULL DEFAULT 450,
                    ""DefaultQty"" integer NOT NULL DEFAULT 1,
                    ""StepsJson"" text NOT NULL,
                    ""IsDefault"" boolean NOT NULL DEFAULT FALSE,
                    ""CreatedAt"" timestamp with time zone NOT NULL,
                    ""CreatedBy"" uuid,
                    ""ModifiedAt"" timestamp with time zone,
                    ""ModifiedBy"" uuid,
                    ""DeletedAt"" timestamp with time zone,
                    ""DeletedBy"" uuid
                );
                CREATE INDEX IF NOT EXISTS ""IX_AutoInputConfigs_Name"" ON ""AutoInputConfigs"" (""Name"");
                CREATE INDEX IF NOT EXISTS ""IX_AutoInputConfigs_IsDefault"" ON ""AutoInputConfigs"" (""IsDefault"");
            ");
        }
        catch (Exception ex)
        {
            // Only the InvoiceItems statements carry IF EXISTS. A missing InvoiceItems table is
            // passed over, while a missing ScanLogs or Products table ends the batch at its first
            // ALTER.
            _logger.LogWarning(ex, "Error ensuring ScanLogs/Products/Retailers/AutoInputConfigs columns: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// SQLite's ADD COLUMN has no IF NOT EXISTS. Each column is therefore added with its own call,
    /// and a failure, such as a column that already exists, is swallowed. GUIDs and timestamps are
    /// declared as TEXT and booleans as INTEGER 0/1. This path has no ScannedByUsername backfill
    /// like the PostgreSQL one.
    /// </summary>
    private async Task ApplySqliteSchemaAsync()
    {
        // ScanLogs and Products columns are added before the Users table is ensured. None of these
        // statements reads Users, so that order does not matter here.
        string[] columnAlters = new[]
        {
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ProductName\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"Brand\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ProductBatchNo\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ProductMfgDate\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ProductExpDate\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"Mrp\" NUMERIC(10,2);",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"StockQty\" INTEGER;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"RackLocation\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"CreatedAt\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"CreatedBy\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ModifiedAt\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ModifiedBy\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"DeletedAt\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"DeletedBy\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ProductComposition\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ProductDosageForm\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ProductUnitsPerPack\" INTEGER;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ProductCategorySchedule\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ProductUnitPrice\" NUMERIC(10,2);",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ProductDiscount\" NUMERIC(10,2);",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"Discount\" NUMERIC(10,2);",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ProductBarcode\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ProductStorageInstructions\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"InvoiceNo\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"Quantity\" REAL DEFAULT 1.0;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"TotalAmount\" NUMERIC(10,2);",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"RetailerId\" TEXT;",
            "ALTER TABLE \"ScanLogs\" ADD COLUMN \"ScannedByUsername\" TEXT;",
            "ALTER TABLE \"Products\" ADD COLUMN \"CreatedAt\" TEXT;",
            "ALTER TABLE \"Products\" ADD COLUMN \"CreatedBy\" TEXT;",
            "ALTER TABLE \"Products\" ADD COLUMN \"ModifiedAt\" TEXT;",
            "ALTER TABLE \"Products\" ADD COLUMN \"ModifiedBy\" TEXT;",
            "ALTER TABLE \"Products\" ADD COLUMN \"DeletedAt\" TEXT;",
            "ALTER TABLE \"Products\" ADD COLUMN \"DeletedBy\" TEXT;",
            "ALTER TABLE \"Products\" ADD COLUMN \"Composition\" TEXT;",
            "ALTER TABLE \"Products\" ADD COLUMN \"DosageForm\" TEXT;",
            "ALTER TABLE \"Products\" ADD COLUMN \"UnitsPerPack\" INTEGER DEFAULT 10;",
            "ALTER TABLE \"Products\" ADD COLUMN \"CategorySchedule\" TEXT;",
            "ALTER TABLE \"Products\" ADD COLUMN \"UnitPrice\" NUMERIC(10,2);",
            "ALTER TABLE \"Products\" ADD COLUMN \"Discount\" NUMERIC(10,2) DEFAULT 0.0;",
            "ALTER TABLE \"Products\" ADD COLUMN \"Barcode\" TEXT;",
            "ALTER TABLE \"Products\" ADD COLUMN \"StorageInstructions\" TEXT;",
            "ALTER TABLE \"InvoiceItems\" ADD COLUMN \"Discount\" NUMERIC(18,2) DEFAULT 0.0;",
            "ALTER TABLE \"InvoiceItems\" ADD COLUMN \"DiscountAmount\" NUMERIC(18,2) DEFAULT 0.0;"
        };

        // The bare catch ignores every error, not only duplicate columns. A statement against a
        // table that does not exist is skipped in the same way, and the loop goes on to the next
        // statement.
        foreach (var stmt in columnAlters)
        {
            try
            {
                await _context.Database.ExecuteSqlRawAsync(stmt);
            }
            catch
            {
                // Ignore duplicate column errors
            }
        }

        // This CREATE is not wrapped in a try. If it fails, the exception goes to
        // EnsureSchemaUpdatesAsync, and the Users column adds and the Retailers and
        // AutoInputConfigs tables are not created on that startup.
        await _context.Database.ExecuteSqlRawAsync(@"
            CREATE TABLE IF NOT EXISTS ""Users"" (
                ""Id"" TEXT PRIMARY KEY,
                ""Username"" TEXT NOT NULL,
                ""Email"" TEXT NOT NULL,
                ""PasswordHash"" TEXT NOT NULL,
                ""FullName"" TEXT NOT NULL,
                ""Role"" TEXT NOT NULL,
                ""CreatedAt"" TEXT NOT NULL,
                ""CreatedBy"" TEXT,
                ""ModifiedAt"" TEXT,
                ""ModifiedBy"" TEXT,
                ""DeletedAt"" TEXT,
                ""DeletedBy"" TEXT
            );
        ");

        // The CREATE above has no IsExpired column, so even a freshly created Users table gets
        // IsExpired only from this list. These ALTERs must run after the CREATE. SQLite rejects a
        // NOT NULL column added without a non-null default, which is why IsExpired carries DEFAULT
        // 0.
        string[] userAlters = new[]
        {
            "ALTER TABLE \"Users\" ADD COLUMN \"CreatedBy\" TEXT;",
            "ALTER TABLE \"Users\" ADD COLUMN \"ModifiedAt\" TEXT;",
            "ALTER TABLE \"Users\" ADD COLUMN \"ModifiedBy\" TEXT;",
            "ALTER TABLE \"Users\" ADD COLUMN \"DeletedAt\" TEXT;",
            "ALTER TABLE \"Users\" ADD COLUMN \"DeletedBy\" TEXT;",
            "ALTER TABLE \"Users\" ADD COLUMN \"IsExpired\" INTEGER NOT NULL DEFAULT 0;"
        };

        foreach (var stmt in userAlters)
        {
            try
            {
                await _context.Database.ExecuteSqlRawAsync(stmt);
            }
            catch
            {
                // Ignore duplicate column errors
            }
        }

        // The table and its index share one try. If the CREATE fails, the index statement is
        // skipped, and the failure is not logged.
        try
        {
            await _context.Database.ExecuteSqlRawAsync(@"
                CREATE TABLE IF NOT EXISTS ""Retailers"" (
                    ""Id"" TEXT PRIMARY KEY,
                    ""Name"" TEXT NOT NULL,
                    ""PhoneNumber"" TEXT,
                    ""Address"" TEXT,
                    ""Email"" TEXT,
                    ""Gstin"" TEXT,
                    ""IsActive"" INTEGER NOT NULL DEFAULT 1,
                    ""CreatedAt"" TEXT NOT NULL,
                    ""CreatedBy"" TEXT,
                    ""ModifiedAt"" TEXT,
                    ""ModifiedBy"" TEXT,
                    ""DeletedAt"" TEXT,
                    ""DeletedBy"" TEXT
                );
            ");
            // IF NOT EXISTS keeps this repeatable, so later startups leave the existing index
            // alone.
            await _context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS \"IX_Retailers_Name\" ON \"Retailers\" (\"Name\");");
        }
        catch
        {
            // Ignore
        }

        // The column defaults here (3, 120, 180, 450, 1) match the values
        // SeedAutoInputConfigsAsync sets explicitly. Rows inserted without those values get the
        // same settings.
        try
        {
            await _context.Database.ExecuteSqlRawAsync(@"
                CREATE TABLE IF NOT EXISTS ""AutoInputConfigs"" (
                    ""Id"" TEXT PRIMARY KEY,
                    ""Name"" TEXT NOT NULL,
                    ""DeliveryMode"" TEXT NOT NULL DEFAULT 'backendApi',
                    ""CountdownSeconds"" INTEGER NOT NULL DEFAULT 3,
                    ""KeyDelayMs"" INTEGER NOT NULL DEFAULT 120,
                    ""StepDelayMs"" INTEGER NOT NULL DEFAULT 180,
                    ""ItemDelayMs"" INTEGER NOT NULL DEFAULT 450,
                    ""DefaultQty"" INTEGER NOT NULL DEFAULT 1,
                    ""StepsJson"" TEXT NOT NULL,
                    ""IsDefault"" INTEGER NOT NULL DEFAULT 0,
                    ""CreatedAt"" TEXT NOT NULL,
                    ""CreatedBy"" TEXT,
                    ""ModifiedAt"" TEXT,
                    ""ModifiedBy"" TEXT,
                    ""DeletedAt"" TEXT,
                    ""DeletedBy"" TEXT
                );
            ");
            // Both indexes are created only after the table statement succeeds. A failure in the
            // first index skips the second.
            await _context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS \"IX_AutoInputConfigs_Name\" ON \"AutoInputConfigs\" (\"Name\");");
            await _context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS \"IX_AutoInputConfigs_IsDefault\" ON \"AutoInputConfigs\" (\"IsDefault\");");
        }
        catch
        {
            // Ignore
        }
    }

    /// <summary>
    /// Inserts three active retailers only when the Retailers table has no rows at all. A database
    /// that already has any retailer is left unchanged, even if its rows differ from these.
    /// </summary>
    private async Task SeedRetailersAsync()
    {
        try
        {
            // AnyAsync is the only guard. Seeding the same entries twice is avoided by the
            // empty-table check, not by a unique key.
            if (!await _context.Retailers.AnyAsync())
            {
                // Each retailer gets a fresh Guid, so the seeded Ids differ between databases.
                // Each DateTime.UtcNow is read separately, so the three CreatedAt values can
                // differ slightly.
                _context.Retailers.AddRange(
                    new Retailer
                    {
                        Id = Guid.NewGuid(),
                        Name = "Apollo Pharmacy",
                        PhoneNumber = "+91 98765 43210",
                        Address = "Shop 12, Main Market, Sector 18",
                        Email = "apollo.sec18@example.com",
                        Gstin = "07AAAAA0000A1Z5",
                        IsActive = true,
                        CreatedAt = DateTime.UtcNow
                    },
                    new Retailer
                    {
                        Id = Guid.NewGuid(),
                        Name = "MedPlus Chemist",
                        PhoneNumber = "+91 98123 45678",
                        Address = "45, Ground Floor, Central Mall Road",
                        Email = "medplus.central@example.com",
                        Gstin = "07BBBBB1111B2Z6",
                        IsActive = true,
                        CreatedAt = DateTime.UtcNow
                    },
                    new Retailer
                    {
                        Id = Guid.NewGuid(),
                        Name = "Wellness Forever",
                        PhoneNumber = "+91 99887 76655",
                        Address = "Near City Hospital, Circular Road",
                        Email = "wellness.city@example.com",
                        Gstin = "07CCCCC2222C3Z7",
                        IsActive = true,
                        CreatedAt = DateTime.UtcNow
                    }
                );
                // All three rows are written in one SaveChangesAsync call, so if that save fails,
                // no retailer from this call is saved.
                await _context.SaveChangesAsync();
                _logger.LogInformation("Seeded initial default retailers successfully.");
            }
        }
        catch (Exception ex)
        {
            // Failures only log a warning, so startup continues and the config seeding still runs.
            _logger.LogWarning(ex, "Could not seed default retailers: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// As with retailers, configs are seeded only into an empty table. Exactly one seeded config
    /// has IsDefault set, and nothing enforces uniqueness on that flag.
    /// </summary>
    private async Task SeedAutoInputConfigsAsync()
    {
        try
        {
            // Configs are seeded only when the AutoInputConfigs table has no rows at all.
            if (!await _context.AutoInputConfigs.AnyAsync())
            {
                // StepsJson holds an ordered array of steps. A pasteField step names the field it
                // pastes, and a pressKey step gives a key and keyPressCount. Every step has its
                // own id and delayMs. This flow pastes itemCode, presses enter 4 times, pastes
                // batch, presses enter, pastes qty, then presses enter. Its per-step delayMs
                // values add up to 200+250+200+200+200+250 = 1300.
                var standardSteps = @"[
  {""id"":""step_1_code"",""type"":""pasteField"",""field"":""itemCode"",""delayMs"":200},
  {""id"":""step_2_enter_4"",""type"":""pressKey"",""key"":""enter"",""keyPressCount"":4,""delayMs"":250},
  {""id"":""step_3_batch"",""type"":""pasteField"",""field"":""batch"",""delayMs"":200},
  {""id"":""step_4_enter_1"",""type"":""pressKey"",""key"":""enter"",""keyPressCount"":1,""delayMs"":200},
  {""id"":""step_5_qty"",""type"":""pasteField"",""field"":""qty"",""delayMs"":200},
  {""id"":""step_6_enter_1"",""type"":""pressKey"",""key"":""enter"",""keyPressCount"":1,""delayMs"":250}
]";

                // Same shape as the first flow, but it starts with itemName and presses enter once
                // after it, not four times. Its delayMs values add up to 200×5 + 250 = 1250. Ids
                // carry a p_ prefix, so they stay distinct from the first flow's step ids.
                var simpleSteps = @"[
  {""id"":""p_step_1_name"",""type"":""pasteField"",""field"":""itemName"",""delayMs"":200},
  {""id"":""p_step_2_enter_1"",""type"":""pressKey"",""key"":""enter"",""keyPressCount"":1,""delayMs"":200},
  {""id"":""p_step_3_batch"",""type"":""pasteField"",""field"":""batch"",""delayMs"":200},
  {""id"":""p_step_4_enter_1"",""type"":""pressKey"",""key"":""enter"",""keyPressCount"":1,""delayMs"":200},
  {""id"":""p_step_5_qty"",""type"":""pasteField"",""field"":""qty"",""delayMs"":200},
  {""id"":""p_step_6_enter_1"",""type"":""pressKey"",""key"":""enter"",""keyPressCount"":1,""delayMs"":250}
]";

                // Both configs use the same delivery mode and timing values and differ only in
                // name, steps and IsDefault. Only the first has IsDefault set to true.
                _context.AutoInputConfigs.AddRange(
                    new ErpAutoInputConfig
                    {
                        Id = Guid.NewGuid(),
                        Name = "Default ERP Auto-Fill (Win32)",
                        DeliveryMode = "backendApi",
                        CountdownSeconds = 3,
                        KeyDelayMs = 120,
                        StepDelayMs = 180,
                        ItemDelayMs = 450,
                        DefaultQty = 1,
                        StepsJson = standardSteps,
                        IsDefault = true,
                        CreatedAt = DateTime.UtcNow
                    },
                    new ErpAutoInputConfig
                    {
                        Id = Guid.NewGuid(),
                        Name = "Name ➔ Batch ➔ Qty Flow (Win32)",
                        DeliveryMode = "backendApi",
                        CountdownSeconds = 3,
                        KeyDelayMs = 120,
                        StepDelayMs = 180,
                        ItemDelayMs = 450,
                        DefaultQty = 1,
                        StepsJson = simpleSteps,
                        IsDefault = false,
                        CreatedAt = DateTime.UtcNow
                    }
                );
                // Both configs are saved together in one SaveChangesAsync call.
                await _context.SaveChangesAsync();
                _logger.LogInformation("Seeded initial ERP Auto-Input configurations successfully.");
            }
        }
        catch (Exception ex)
        {
            // As with retailers, a seeding failure is only logged. InitialiseAsync then logs
            // completion and returns normally.
            _logger.LogWarning(ex, "Could not seed default ERP auto-input configurations: {Message}", ex.Message);
        }
    }
}

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MedOCRBackend.Application.DTOs;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace MedOCRBackend.Tests;

/// <summary>
/// Runs against the PostgreSQL that .ci/run starts; MEDOCR_TEST_POSTGRES names a role that may
/// create databases, and each test works in a database of its own.
/// </summary>
public class PostgreSqlTests
{
    /// <summary>
    /// Without the variable, the connection falls back to a local role and to the "postgres"
    /// database, which is only used to issue CREATE DATABASE.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("MEDOCR_TEST_POSTGRES")
        ?? "Host=localhost;Username=medocr;Password=medocr;Database=postgres";

    // Npgsql reads this switch once, at its first use: here that is the test's own connection,
    // made before AddInfrastructureServices sets it for the program.
    static PostgreSqlTests() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    private static async Task<string> FreshDatabaseAsync(string? schema = null)
    {
        // Format "N" gives 32 hex digits with no hyphens, so the name is a valid unquoted
        // identifier of 12 + 32 = 44 characters, under PostgreSQL's 63-character limit.
        var name = $"medocr_test_{Guid.NewGuid():N}";
        await using (var admin = new NpgsqlConnection(Server))
        {
            await admin.OpenAsync();
            // An identifier cannot be a command parameter, so the name is interpolated. It is
            // built from a Guid just above.
            await new NpgsqlCommand($"CREATE DATABASE {name}", admin).ExecuteNonQueryAsync();
        }
        // Keeps host, role and password from Server and swaps only the database.
        var database = new NpgsqlConnectionStringBuilder(Server) { Database = name }.ConnectionString;
        // Null leaves the database empty. Otherwise the given tables exist before the app's first
        // start, so startup meets an older layout.
        if (schema != null)
        {
            await using var connection = new NpgsqlConnection(database);
            await connection.OpenAsync();
            await new NpgsqlCommand(schema, connection).ExecuteNonQueryAsync();
        }
        return database;
    }

    [Fact]
    public async Task EveryJobRunsOnAnEmptyPostgreSqlDatabase()
    {
        using var app = new TestApp(await FreshDatabaseAsync());
        var admin = await app.AdminClientAsync();
        // Login succeeds with the email in a different case than the admin account's.
        var login = await app.CreateClient().PostAsJsonAsync("/api/auth/login", new { email = "ADMIN@shop.com", password = "secret1" });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);

        var retailers = await app.CreateClient().GetFromJsonAsync<List<RetailerDto>>("/api/retailer/list");
        Assert.Equal(3, retailers!.Count);
        // A first start on an empty database seeds 3 retailers and 2 auto-input configs.
        Assert.Equal(2, await app.WithDbAsync(db => db.AutoInputConfigs.CountAsync()));
        var retailer = await (await admin.PostAsJsonAsync("/api/retailer/create", new { name = "PG Pharma", phoneNumber = "9876543210" })).Content.ReadFromJsonAsync<RetailerDto>();

        await admin.PostAsJsonAsync("/api/products", new { name = "Dolo 650", batchNo = "DL123", mrp = 30, dosageForm = "Tablet" });
        var products = await admin.GetFromJsonAsync<PagedResult<ProductDto>>("/api/products?search=dolo");
        Assert.Equal("Dolo 650", Assert.Single(products!.Items).Name);

        // The "B.No:" prefix and the hyphen are dropped before matching, so this finds DL123.
        var match = await (await admin.PostAsJsonAsync("/api/scans/match", new { batchNo = "B.No: DL-123" })).Content.ReadFromJsonAsync<MatchResultDto>();
        Assert.Equal("Dolo 650", Assert.Single(match!.MatchedProducts).Name);

        var (desktop, phone, alerts) = await ScanTests.ConnectAsync(app, await ScanTests.Login(app, admin, "pgdesk"));
        var scan = await phone.InvokeAsync<ScanAlertDto>("ConfirmScanFromMobile", new ConfirmScanPayloadDto { BatchNo = "DL123", Quantity = 2, RetailerId = retailer!.Id });
        Assert.Equal(scan.ScanId, (await alerts.Next()).ScanId);
        await desktop.DisposeAsync();
        await phone.DisposeAsync();

        var history = await admin.GetFromJsonAsync<PagedResult<ScanAlertDto>>("/api/scans/history?search=pg pharma");
        var logged = Assert.Single(history!.Items);
        // 60 is quantity 2 times the product MRP of 30.
        Assert.Equal(("Dolo 650", "pgdesk", 60m), (logged.MatchedProduct!.Name, logged.ScannedByUsername, logged.TotalAmount));
    }

    [Fact]
    public async Task OneStartBringsAnOlderDatabaseUpToDate()
    {
        // Products, ScanLogs and InvoiceItems lack later columns; InvoiceItems has only its key.
        // One start of the app must add the rest.
        var database = await FreshDatabaseAsync(@"
            CREATE TABLE ""Products"" (
                ""Id"" uuid PRIMARY KEY, ""Name"" text NOT NULL, ""BatchNo"" text NOT NULL, ""Brand"" text,
                ""MfgDate"" text, ""ExpDate"" text, ""Mrp"" numeric, ""StockQty"" integer NOT NULL, ""RackLocation"" text);
            CREATE TABLE ""ScanLogs"" (
                ""Id"" uuid PRIMARY KEY, ""BatchNo"" text NOT NULL, ""MfgDate"" text, ""ExpDate"" text,
                ""ScannedMrp"" numeric, ""MatchedProductId"" uuid, ""MatchType"" integer NOT NULL);
            CREATE TABLE ""InvoiceItems"" (""Id"" uuid PRIMARY KEY);");
        using var app = new TestApp(database);
        var client = app.CreateClient();

        var retailers = await client.GetAsync("/api/retailer/list");
        Assert.Equal(HttpStatusCode.OK, retailers.StatusCode);
        Assert.Equal(3, (await retailers.Content.ReadFromJsonAsync<JsonElement>()).GetArrayLength());

        var admin = await app.AdminClientAsync();
        Assert.Equal(HttpStatusCode.Created, (await admin.PostAsJsonAsync("/api/products", new { name = "Dolo 650", batchNo = "DL123", mrp = 30, composition = "Paracetamol" })).StatusCode);
        var products = await admin.GetFromJsonAsync<PagedResult<ProductDto>>("/api/products");
        Assert.Equal("Paracetamol", Assert.Single(products!.Items).Composition);

        await using var connection = new NpgsqlConnection(database);
        await connection.OpenAsync();
        var discounts = new NpgsqlCommand(@"SELECT count(*) FROM information_schema.columns
            WHERE table_name = 'InvoiceItems' AND column_name IN ('Discount', 'DiscountAmount')", connection);
        // count(*) is bigint, so the scalar is a boxed long and must be compared with 2L, not 2.
        Assert.Equal(2L, await discounts.ExecuteScalarAsync());
    }
}

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MedOCRBackend.Application.Common.Interfaces;
using MedOCRBackend.Application.DTOs;
using MedOCRBackend.Application.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MedOCRBackend.Tests;

public class AccountTests
{
    private static async Task<bool> NeedsSetup(HttpClient client) =>
        (await client.GetFromJsonAsync<JsonElement>("/api/auth/needs-setup")).GetProperty("needsSetup").GetBoolean();

    [Fact]
    public async Task FirstRunSetupCreatesTheAdminRelaysItAndRunsOnce()
    {
        using var app = new TestApp();
        var client = app.CreateClient();
        Assert.True(await NeedsSetup(client));

        var noPassword = await client.PostAsJsonAsync("/api/auth/setup", new { username = "admin", email = "a@shop.com", fullName = "A" });
        Assert.Equal(HttpStatusCode.BadRequest, noPassword.StatusCode);
        Assert.True(await NeedsSetup(client));

        var admin = await app.AdminClientAsync();
        Assert.False(await NeedsSetup(client));
        // The registration server stand-in answered the relay: every plan has expired.
        var stored = await app.WithDbAsync(db => db.Users.SingleAsync());
        Assert.Equal(("admin", "admin@shop.com", "Admin", true), (stored.Username, stored.Email, stored.Role, stored.IsExpired));
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/products")).StatusCode);

        var second = await client.PostAsJsonAsync("/api/auth/setup", new { username = "other", email = "o@shop.com", password = "x", fullName = "O" });
        Assert.Equal(HttpStatusCode.BadRequest, second.StatusCode);
        Assert.Contains("already", (await second.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    [Fact]
    public async Task LoginTakesTheEmailInAnyCaseAndRejectsBadCredentials()
    {
        using var app = new TestApp();
        await app.AdminClientAsync();
        var client = app.CreateClient();

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/products")).StatusCode);

        var login = await client.PostAsJsonAsync("/api/auth/login", new { email = " ADMIN@shop.COM ", password = "secret1" });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        var signedIn = app.ClientWith(await TestApp.TokenOf(login));
        Assert.Equal(HttpStatusCode.OK, (await signedIn.GetAsync("/api/products")).StatusCode);

        var wrongPassword = await client.PostAsJsonAsync("/api/auth/login", new { email = "admin@shop.com", password = "nope" });
        var unknownEmail = await client.PostAsJsonAsync("/api/auth/login", new { email = "who@shop.com", password = "secret1" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrongPassword.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, unknownEmail.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.ClientWith("not.a.token").GetAsync("/api/products")).StatusCode);
    }

    [Fact]
    public async Task StaffAccountsAreCreatedOnceLogInAndAreListedWithScanCounts()
    {
        using var app = new TestApp();
        var admin = await app.AdminClientAsync();

        Assert.Equal(HttpStatusCode.Unauthorized,
            (await app.CreateClient().PostAsJsonAsync("/api/auth/staff", new { username = "x", email = "x@shop.com", password = "p" })).StatusCode);

        var created = await admin.PostAsJsonAsync("/api/auth/staff",
            new { username = "Ravi", email = "Ravi@Shop.com", password = "pw2", fullName = "Ravi K", role = "Pharmacist" });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        Assert.Equal("ravi", (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("username").GetString());

        var sameUsername = await admin.PostAsJsonAsync("/api/auth/staff", new { username = "RAVI", email = "new@shop.com", password = "p" });
        var sameEmail = await admin.PostAsJsonAsync("/api/auth/staff", new { username = "new", email = "ravi@shop.com", password = "p" });
        var noPassword = await admin.PostAsJsonAsync("/api/auth/staff", new { username = "new", email = "new@shop.com" });
        Assert.All(new[] { sameUsername, sameEmail, noPassword }, r => Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode));

        var login = await app.CreateClient().PostAsJsonAsync("/api/auth/login", new { email = "ravi@shop.com", password = "pw2" });
        Assert.Equal("Pharmacist", (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("role").GetString());

        var raviId = await app.WithDbAsync(db => db.Users.Where(u => u.Username == "ravi").Select(u => u.Id).SingleAsync());
        using (var scope = app.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IScanService>().ConfirmAndLogScanAsync(new ConfirmScanPayloadDto { BatchNo = "X1", ScannedByUserId = raviId });
        }

        var staff = await admin.GetFromJsonAsync<JsonElement>("/api/auth/staff");
        var counts = staff.EnumerateArray().Select(s => (s.GetProperty("username").GetString(), s.GetProperty("totalScans").GetInt32(), s.GetProperty("scansToday").GetInt32()));
        Assert.Equal(new[] { ("admin", 0, 0), ("ravi", 1, 1) }, counts.Order());
    }

    [Fact]
    public async Task SyncReportsTheServersExpiryStoresADriftedFlagAndNeedsAKnownUser()
    {
        using var app = new TestApp();
        var admin = await app.AdminClientAsync();
        await app.WithDbAsync(async db =>
        {
            (await db.Users.SingleAsync()).IsExpired = false;
            return await db.SaveChangesAsync();
        });

        var sync = await (await admin.PostAsync("/api/sync", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("1.0.0", sync.GetProperty("latestVersion").GetString());
        Assert.True(sync.GetProperty("isExpired").GetBoolean());
        Assert.Equal("admin", sync.GetProperty("username").GetString());
        var stored = await app.WithDbAsync(db => db.Users.AsNoTracking().SingleAsync());
        Assert.Equal(stored.Id.ToString(), sync.GetProperty("userId").GetString());
        Assert.True(stored.IsExpired);

        var strangerToken = app.Services.GetRequiredService<IJwtTokenGenerator>().GenerateToken(Guid.NewGuid(), "ghost", "Admin");
        Assert.Equal(HttpStatusCode.NotFound, (await app.ClientWith(strangerToken).PostAsync("/api/sync", null)).StatusCode);
    }
}

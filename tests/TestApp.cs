using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MedOCRBackend.Application.Common.Interfaces;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MedOCRBackend.Tests;

/// <summary>
/// The real Program on a fresh SQLite file (or on the PostgreSQL connection it is given), with
/// the registration server stand-in that .ci/run starts.
/// </summary>
public class TestApp : WebApplicationFactory<Program>
{
    private readonly string? _postgreSql;

    public TestApp(string? postgreSql = null)
    {
        _postgreSql = postgreSql;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // A new file name for each factory keeps test classes from sharing data.
        var dbPath = Path.Combine(Path.GetTempPath(), $"medocr-test-{Guid.NewGuid():N}.db");
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={dbPath}");
        if (_postgreSql != null) builder.UseSetting("ConnectionStrings:PostgreSQL", _postgreSql);
    }

    public async Task<T> WithDbAsync<T>(Func<IApplicationDbContext, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        // The action is awaited inside the scope, so the scoped context stays undisposed until it
        // completes.
        return await action(scope.ServiceProvider.GetRequiredService<IApplicationDbContext>());
    }

    /// <summary>Runs first-run setup and returns a client that sends the admin's token.</summary>
    public async Task<HttpClient> AdminClientAsync()
    {
        var setup = await CreateClient().PostAsJsonAsync("/api/auth/setup",
            new { username = "Admin", email = "Admin@Shop.com", password = "secret1", fullName = "Shop Admin" });
        // Any non-2xx setup response throws here and fails the test.
        setup.EnsureSuccessStatusCode();
        return ClientWith(await TokenOf(setup));
    }

    public HttpClient ClientWith(string token)
    {
        var client = CreateClient();
        // Set per client, so clients for different users never share a token.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public static async Task<string> TokenOf(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
}

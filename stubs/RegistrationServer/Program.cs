// Stand-in for the outside OCR registration server, which cannot be had here. It answers the one
// route the back end calls, POST /api/Sync/user, and as a licence server's stand-in it always
// refuses: every plan it is asked about has expired.
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/Sync/user", (JsonElement user) =>
{
    string? Read(string name) =>
        user.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    var userId = Read("UserId");
    var username = Read("Username");
    if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(username))
    {
        return Results.BadRequest(new { message = "UserId and Username are required." });
    }

    Console.WriteLine($"[RegistrationServer stand-in] sync for {username} ({userId}), role {Read("Role")}");
    return Results.Ok(new
    {
        isExpired = true,
        planExpiryDate = DateTime.UtcNow.Date.AddDays(-1),
        message = $"The plan for user '{username}' has expired."
    });
});

app.Run();

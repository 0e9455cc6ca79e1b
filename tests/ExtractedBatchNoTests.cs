using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace MedOCRBackend.Tests;

public class ExtractedBatchNoTests
{
    /// <summary>Calls the route and returns its text with what the input stand-in printed.</summary>
    private static async Task<(string? Text, string Input)> Call(Func<Task<HttpResponseMessage>> request)
    {
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            var body = await (await request()).Content.ReadFromJsonAsync<JsonElement>();
            var input = output.ToString().Split('\n').Where(l => l.StartsWith("[input stand-in] ")).Select(l => l["[input stand-in] ".Length..].TrimEnd());
            return (body.GetProperty("text").GetString(), string.Join(" | ", input));
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    /// <summary>Adds the products and returns the admin's client.</summary>
    private static async Task<HttpClient> AddProducts(TestApp app)
    {
        var admin = await app.AdminClientAsync();
        await admin.PostAsJsonAsync("/api/products", new { name = "Dolo 650", batchNo = "DL123", mrp = 30, barcode = "8901030" });
        var older = await (await admin.PostAsJsonAsync("/api/products", new { name = "Crocin", batchNo = "CR55", mrp = 20 })).Content.ReadFromJsonAsync<JsonElement>();
        await admin.PostAsJsonAsync("/api/products", new { name = "Crocin Advance", batchNo = "CR55", mrp = 25 });
        await admin.PutAsJsonAsync($"/api/products/{older.GetProperty("id")}", new { name = "Crocin Pain", batchNo = "CR55", mrp = 20 });
        return admin;
    }

    [Fact]
    public async Task GetResolvesTheBatchAndTypesTheItemName()
    {
        using var app = new TestApp();
        var client = await AddProducts(app);
        Task<(string?, string)> Get(string query) => Call(() => client.GetAsync($"/extractedbatchNo?{query}"));

        Assert.Equal(("Dolo 650", "typed: Dolo 650 | pressed: Enter"), await Get("text=dl123&pressEnter=true"));
        Assert.Equal(("Dolo 650", "pressed: Ctrl+V | pasted: Dolo 650 | pressed: Tab"), await Get("text=DL1&mode=paste&pressTab=true"));
        Assert.Equal(("Dolo 650", "typed: Dolo 650"), await Get("batchNo=8901030"));
        Assert.Equal(("Crocin Pain", "typed: Crocin Pain"), await Get("text=cr55"));
        Assert.Equal(("UNKNOWN7", "typed: UNKNOWN7"), await Get("text=UNKNOWN7"));
        var json = Uri.EscapeDataString("{\"text\":\"dl123\",\"mode\":\"paste\",\"pressEnter\":true}");
        Assert.Equal(("Dolo 650", "pressed: Ctrl+V | pasted: Dolo 650 | pressed: Enter"), await Get($"text={json}"));
        Assert.Equal(("Dolo 650", "typed: Dolo 650"), await Get($"text={Uri.EscapeDataString("\"DL123\"")}"));
        Assert.Equal(("", ""), await Get("text=%20"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync("/extractedbatchNo?text=dl123&pressEnter=true")).StatusCode);
    }

    [Fact]
    public async Task PostResolvesTheBatchFromTheBodyOrQueryAndTypesNothing()
    {
        using var app = new TestApp();
        await AddProducts(app);
        var client = app.CreateClient();

        foreach (var body in new object[] { new { Text = "DL123" }, new { RawText = "dl123" }, new { BatchNo = "8901030" } })
            Assert.Equal(("Dolo 650", ""), await Call(() => client.PostAsJsonAsync("/api/extractedbatchNo", body)));
        Assert.Equal(("Crocin Pain", ""), await Call(() => client.PostAsync("/api/extractedbatchNo?text=CR55", null)));
    }

    [Fact]
    public async Task TextIsUnwrappedFromJsonOrQuotesWithItsModeAndKeys()
    {
        using var app = new TestApp();
        var client = await AddProducts(app);
        Task<(string?, string)> Get(string text, string extra = "") => Call(() => client.GetAsync($"/extractedbatchNo?text={Uri.EscapeDataString(text)}{extra}"));

        Assert.Equal(("Dolo 650", "typed: Dolo 650"), await Get("{\"batchNo\":\"DL123\",\"pressEnter\":\"yes\"}"));
        Assert.Equal(("Dolo 650", "pressed: Ctrl+V | pasted: Dolo 650 | pressed: Tab"), await Get("{\"rawText\":\"DL123\",\"mode\":\"\",\"pressTab\":true}", "&mode=paste"));
        Assert.Equal(("Dolo 650", "typed: Dolo 650"), await Get("{\"text\":\"DL123\", broken}"));
        Assert.Equal(("{\"other\":1}", "typed: {\"other\":1}"), await Get("{\"other\":1}"));
        Assert.Equal(("Dolo 650", "typed: Dolo 650"), await Get("dl123", "&mode=auto"));
        Assert.Equal(("Unknown batch \u00e9", "pressed: Ctrl+V | pasted: Unknown batch \u00e9"), await Get("Unknown batch \u00e9", "&mode=smart"));
    }
}

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MedOCRBackend.Application.DTOs;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using MedOCRBackend.Application.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MedOCRBackend.Tests;

public class ScanTests
{
    /// <summary>
    /// Gives e.g. "04/2026". It is computed from the current UTC date so that expiry flags stay
    /// correct whenever the test runs.
    /// </summary>
    private static string MonthFromNow(int months) => DateTime.UtcNow.AddMonths(months).ToString("MM/yyyy");

    private static async Task<Guid> AddProduct(HttpClient admin, object product) =>
        (await (await admin.PostAsJsonAsync("/api/products", product)).Content.ReadFromJsonAsync<ProductDto>())!.Id;

    private static async Task<MatchResultDto> Match(HttpClient admin, object payload) =>
        (await (await admin.PostAsJsonAsync("/api/scans/match", payload)).Content.ReadFromJsonAsync<MatchResultDto>())!;

    internal static async Task<string> Login(TestApp app, HttpClient admin, string username)
    {
        // The admin creates the staff account, and its own login supplies the token used on the
        // hub.
        await admin.PostAsJsonAsync("/api/auth/staff", new { username, email = $"{username}@shop.com", password = "pw" });
        return await TestApp.TokenOf(await app.CreateClient().PostAsJsonAsync("/api/auth/login", new { email = $"{username}@shop.com", password = "pw" }));
    }

    /// <summary>A SignalR client over the test server, with the token in access_token as browsers send it.</summary>
    internal static HubConnection Hub(TestApp app, string query) =>
        new HubConnectionBuilder()
            .WithUrl($"http://localhost/hubs/scan?{query}", options =>
            {
                // Requests go to the in-memory test server, not to a socket.
                options.HttpMessageHandlerFactory = _ => app.Server.CreateHandler();
                // Only HTTP requests are routed through the handler, so the transport must run
                // over plain requests, as long polling does.
                options.Transports = HttpTransportType.LongPolling;
            })
            .Build();

    internal static async Task<(HubConnection Desktop, HubConnection Phone, AlertInbox Alerts)> ConnectAsync(TestApp app, string token)
    {
        // The desktop declares itself with clientType. The phone below uses the same token without
        // it, which ties the two to one user.
        var desktop = Hub(app, $"clientType=desktop&access_token={token}");
        var alerts = new AlertInbox();
        var connected = new TaskCompletionSource<string>();
        // Handlers are registered before StartAsync so the "Connected" message sent on connect
        // cannot be missed.
        desktop.On<string>("Connected", message => connected.TrySetResult(message));
        desktop.On<ScanAlertDto>("ReceiveScanAlert", alerts.Add);
        await desktop.StartAsync();
        // The 10-second wait makes a missing greeting fail the test instead of hanging it.
        Assert.StartsWith("SignalR Hub connected", await connected.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // The phone starts only after the desktop is confirmed, so a scan always has a desktop to
        // alert.
        var phone = Hub(app, $"access_token={token}");
        await phone.StartAsync();
        return (desktop, phone, alerts);
    }

    public class AlertInbox
    {
        /// <summary>
        /// An unbounded channel keeps alerts that arrive before Next is awaited, and TryWrite on it
        /// does not fail while the writer is open.
        /// </summary>
        private readonly System.Threading.Channels.Channel<ScanAlertDto> _alerts = System.Threading.Channels.Channel.CreateUnbounded<ScanAlertDto>();
        public void Add(ScanAlertDto alert) => _alerts.Writer.TryWrite(alert);
        public async Task<ScanAlertDto> Next() => await _alerts.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task MatchFindsBatchesThroughEveryTierAndNarrowsByMfgDate()
    {
        using var app = new TestApp();
        var admin = await app.AdminClientAsync();
        await AddProduct(admin, new { name = "Exact", batchNo = "AB1234X", mrp = 10 });
        await AddProduct(admin, new { name = "Ocr", batchNo = "08I2Q", mrp = 10 });
        await AddProduct(admin, new { name = "OneEdit", batchNo = "LX5567", mrp = 10 });
        await AddProduct(admin, new { name = "Long", batchNo = "KT99887766", mrp = 10 });
        await AddProduct(admin, new { name = "April", batchNo = "MULTI1", mfgDate = "04/2024", mrp = 10 });
        await AddProduct(admin, new { name = "May", batchNo = "MULTI1", mfgDate = "05/2024", mrp = 10 });

        // All five report EXACT_BATCH. They cover case, a label prefix with punctuation and
        // spaces, lookalike characters (O/0, B/8, 1/I, O/Q), one changed digit, and a fragment of
        // a longer batch.
        foreach (var (batch, name) in new[] { ("ab1234x", "Exact"), ("B.No: AB-12.34 X", "Exact"), ("OB12O", "Ocr"), ("LX5568", "OneEdit"), ("99887", "Long") })
        {
            var result = await Match(admin, new { batchNo = batch });
            Assert.True(result.IsMatched, batch);
            Assert.Equal("EXACT_BATCH", result.MatchType);
            Assert.Equal(new[] { name }, result.MatchedProducts.Select(p => p.Name));
        }

        // Two products sharing a batch are both returned.
        Assert.Equal(2, (await Match(admin, new { batchNo = "MULTI1" })).MatchedProducts.Count);
        // "APR24" is read as 04/2024 and narrows the pair to one.
        Assert.Equal(new[] { "April" }, (await Match(admin, new { batchNo = "multi1", mfgDate = "APR24" })).MatchedProducts.Select(p => p.Name));

        var none = await Match(admin, new { batchNo = "ZZZZZZ", scannedMrp = 5 });
        // With no match, the scanned batch and MRP are echoed back.
        Assert.Equal((false, "NO_MATCH", "ZZZZZZ", 5m), (none.IsMatched, none.MatchType, none.BatchNo, none.ScannedMrp));
        // Matching requires a token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().PostAsJsonAsync("/api/scans/match", new { batchNo = "x" })).StatusCode);
    }

    [Fact]
    public async Task APhoneScanIsLoggedAndAlertedToTheSameUsersDesktop()
    {
        using var app = new TestApp();
        var admin = await app.AdminClientAsync();
        var token = await Login(app, admin, "desk");
        var productId = await AddProduct(admin, new { name = "Dolo 650", batchNo = "DL123", mrp = 30, expDate = "01/2020" });
        await AddProduct(admin, new { name = "Twin A", batchNo = "TW1", mrp = 5 });
        await AddProduct(admin, new { name = "Twin B", batchNo = "TW1", mrp = 5 });
        var retailer = (await app.CreateClient().GetFromJsonAsync<List<RetailerDto>>("/api/retailer/list"))![0];
        var (desktop, phone, alerts) = await ConnectAsync(app, token);

        var returned = await phone.InvokeAsync<ScanAlertDto>("ConfirmScanFromMobile",
            new ConfirmScanPayloadDto { BatchNo = "dl123", ScannedMrp = 32, Quantity = 2, RetailerId = retailer.Id });
        var alert = await alerts.Next();
        Assert.Equal(returned.ScanId, alert.ScanId);
        Assert.Equal((productId, "EXACT_BATCH", true, true, false), (alert.MatchedProduct!.Id, alert.MatchType, alert.HasMrpMismatch, alert.IsExpired, alert.IsNearExpiry));
        Assert.Equal(("desk", retailer.Name, 2.0, 60m), (alert.ScannedByUsername, alert.RetailerName, alert.Quantity, alert.TotalAmount));
        var log = await app.WithDbAsync(db => db.ScanLogs.AsNoTracking().Include(l => l.ScannedByUser).SingleAsync());
        Assert.Equal(("desk", retailer.Id, productId, 2.0, 60m), (log.ScannedByUser!.Username, log.RetailerId, log.MatchedProductId, log.Quantity, log.TotalAmount));

        // Two products on TW1 leave MatchedProduct null and list both. The label expiry one month
        // ahead marks it near expiry.
        await phone.InvokeAsync<ScanAlertDto>("ConfirmScanFromMobile", new ConfirmScanPayloadDto { BatchNo = "TW1", ExpDate = MonthFromNow(1) });
        var twins = await alerts.Next();
        Assert.Null(twins.MatchedProduct);
        Assert.Equal(new[] { "Twin A", "Twin B" }, twins.MatchedProducts.Select(p => p.Name).Order());
        Assert.Equal((false, true), (twins.IsExpired, twins.IsNearExpiry));
        await desktop.DisposeAsync();
        await phone.DisposeAsync();

        // This user has no desktop connected, so the call throws and no log is written: the count
        // stays at 2.
        var lonelyPhone = Hub(app, $"access_token={await Login(app, admin, "nodesk")}");
        await lonelyPhone.StartAsync();
        await Assert.ThrowsAsync<HubException>(() => lonelyPhone.InvokeAsync<ScanAlertDto>("ConfirmScanFromMobile", new ConfirmScanPayloadDto { BatchNo = "DL123" }));
        Assert.Equal(2, await app.WithDbAsync(db => db.ScanLogs.CountAsync()));
        await lonelyPhone.DisposeAsync();

        // Without a token the desktop is refused during negotiation, which surfaces as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Hub(app, "clientType=desktop").StartAsync());
    }

    [Fact]
    public async Task AResolvedPhoneScanTakesItsMatchTypeAndItsQuantityCanChange()
    {
        using var app = new TestApp();
        var admin = await app.AdminClientAsync();
        var token = await Login(app, admin, "resolver");
        var productId = await AddProduct(admin, new { name = "Dolo 650", batchNo = "DL123", mfgDate = "04/2024", expDate = "03/2027", mrp = 30 });
        var (desktop, phone, alerts) = await ConnectAsync(app, token);

        async Task<ScanAlertDto> Resolve(ScanPayloadDto payload) =>
            await phone.InvokeAsync<ScanAlertDto>("ConfirmResolvedScanFromMobile", payload, productId.ToString());
        // DL-123 normalises to the product's batch, so the match is exact. The total is 3 × 30 =
        // 90.
        var exact = await Resolve(new ScanPayloadDto { BatchNo = "DL-123", Quantity = 3 });
        // The batch is wrong, but APR24 and MAR 2027 equal the product's 04/2024 and 03/2027, so
        // the match is by date.
        var byDate = await Resolve(new ScanPayloadDto { BatchNo = "XX1", MfgDate = "APR24", ExpDate = "MAR 2027" });
        // Batch and manufacturing date both differ, and only the MRP of 30 agrees.
        var byMrp = await Resolve(new ScanPayloadDto { BatchNo = "XX1", MfgDate = "01/2025", ScannedMrp = 30 });
        Assert.Equal(new[] { "EXACT_BATCH", "DATE_MATCH", "MRP_MATCH" }, new[] { exact.MatchType, byDate.MatchType, byMrp.MatchType });
        Assert.Equal((productId, "resolver", 90m), (exact.MatchedProduct!.Id, exact.ScannedByUsername, exact.TotalAmount));
        // Only the first alert is read; the later two stay queued in the inbox.
        Assert.Equal(exact.ScanId, (await alerts.Next()).ScanId);

        // Quantity 5 reprices to 5 × 30 = 150.
        Assert.True(await phone.InvokeAsync<bool>("UpdateScanQuantity", exact.ScanId.ToString(), 5.0));
        var log = await app.WithDbAsync(db => db.ScanLogs.AsNoTracking().SingleAsync(l => l.Id == exact.ScanId));
        Assert.Equal((5.0, 150m), (log.Quantity, log.TotalAmount));
        // A negative quantity is stored as 1, priced 30.
        Assert.True(await phone.InvokeAsync<bool>("UpdateScanQuantity", exact.ScanId.ToString(), -2.0));
        log = await app.WithDbAsync(db => db.ScanLogs.AsNoTracking().SingleAsync(l => l.Id == exact.ScanId));
        Assert.Equal((1.0, 30m), (log.Quantity, log.TotalAmount));
        // An unknown scan id returns false rather than throwing.
        Assert.False(await phone.InvokeAsync<bool>("UpdateScanQuantity", Guid.NewGuid().ToString(), 2.0));
        await desktop.DisposeAsync();
        await phone.DisposeAsync();
    }

    /// <summary>
    /// Logs a scan through the service, bypassing hub and HTTP. The service is resolved from its
    /// own scope so it gets a scoped instance.
    /// </summary>
    private static async Task<ScanAlertDto> LogScan(TestApp app, ConfirmScanPayloadDto payload)
    {
        using var scope = app.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IScanService>().ConfirmAndLogScanAsync(payload);
    }

    [Fact]
    public async Task HistoryIsNewestFirstPagedAndFiltered()
    {
        using var app = new TestApp();
        var admin = await app.AdminClientAsync();
        var adminId = await app.WithDbAsync(db => db.Users.Select(u => u.Id).SingleAsync());
        await AddProduct(admin, new { name = "Dolo 650", batchNo = "DL123", mrp = 30, dosageForm = "Tablet" });
        await AddProduct(admin, new { name = "Benadryl", batchNo = "BN9", mrp = 90, dosageForm = "Syrup" });
        var retailer = (await app.CreateClient().GetFromJsonAsync<List<RetailerDto>>("/api/retailer/list"))![1];
        // The first scan alone carries a user and a retailer. The second has neither. The third
        // matches nothing.
        var first = await LogScan(app, new ConfirmScanPayloadDto { BatchNo = "DL123", ScannedByUserId = adminId, RetailerId = retailer.Id });
        var second = await LogScan(app, new ConfirmScanPayloadDto { BatchNo = "BN9" });
        var third = await LogScan(app, new ConfirmScanPayloadDto { BatchNo = "QQ777" });

        async Task<PagedResult<ScanAlertDto>> History(string query) =>
            (await admin.GetFromJsonAsync<PagedResult<ScanAlertDto>>($"/api/scans/history?{query}"))!;
        Guid[] Ids(PagedResult<ScanAlertDto> page) => page.Items.Select(i => i.ScanId).ToArray();

        // Newest first: the page of 2 holds third then second, and page 2 holds first.
        var page = await History("pageSize=2");
        Assert.Equal(3, page.TotalCount);
        Assert.Equal(new[] { third.ScanId, second.ScanId }, Ids(page));
        Assert.Equal(new[] { first.ScanId }, Ids(await History("pageSize=2&page=2")));
        // An unmatched scan shows the placeholder product "Unresolved Scan" in history.
        Assert.Equal(("Unresolved Scan", "NO_MATCH"), (page.Items[0].MatchedProduct!.Name, page.Items[0].MatchType));

        // Search covers batch, product name, retailer name, username and match type, ignoring
        // case.
        Assert.Equal(new[] { first.ScanId }, Ids(await History("search=dl12")));
        Assert.Equal(new[] { second.ScanId }, Ids(await History("search=benadryl")));
        Assert.Equal(new[] { first.ScanId }, Ids(await History($"search={retailer.Name.ToUpper()}")));
        Assert.Equal(new[] { first.ScanId }, Ids(await History("search=ADMIN")));
        Assert.Equal(new[] { third.ScanId }, Ids(await History("search=no_match")));
        Assert.Equal(new[] { second.ScanId, first.ScanId }, Ids(await History("search=exact")));
        Assert.Equal(new[] { second.ScanId }, Ids(await History("dosageForm=syr")));
        Assert.Equal(3, (await History("dosageForm=All")).TotalCount);
        Assert.Equal(new[] { first.ScanId }, Ids(await History($"retailerId={retailer.Id}")));
        // The one-hour margins keep all three scans inside the window, whatever the clock does
        // during the test.
        Assert.Equal(3, (await History($"startDate={DateTime.UtcNow.AddHours(-1):O}&endDate={DateTime.UtcNow.AddHours(1):O}")).TotalCount);
        Assert.Equal(0, (await History($"startDate={DateTime.UtcNow.AddHours(1):O}")).TotalCount);
        Assert.Equal(0, (await History($"endDate={DateTime.UtcNow.AddHours(-1):O}")).TotalCount);
    }

    [Fact]
    public async Task ResolveLinksTheProductTakesStockAndBroadcasts()
    {
        using var app = new TestApp();
        var admin = await app.AdminClientAsync();
        var productId = await AddProduct(admin, new { name = "Dolo 650", batchNo = "DL123", mrp = 30, stockQty = 4 });
        var scan = await LogScan(app, new ConfirmScanPayloadDto { BatchNo = "UNKNOWN9", ScannedMrp = 25, Quantity = 3 });
        var (desktop, phone, alerts) = await ConnectAsync(app, await Login(app, admin, "resolve"));

        // The total is 3 × 30 = 90. The scanned MRP of 25 against 30 sets the mismatch flag.
        var resolved = await (await admin.PostAsync($"/api/scans/{scan.ScanId}/resolve?productId={productId}", null)).Content.ReadFromJsonAsync<ScanAlertDto>();
        Assert.Equal((productId, 3.0, 90m, true), (resolved!.MatchedProduct!.Id, resolved.Quantity, resolved.TotalAmount, resolved.HasMrpMismatch));
        Assert.Equal(resolved.ScanId, (await alerts.Next()).ScanId);
        var log = await app.WithDbAsync(db => db.ScanLogs.AsNoTracking().SingleAsync());
        Assert.Equal((productId, "Dolo 650", 90m), (log.MatchedProductId, log.ProductName, log.TotalAmount));
        // Stock drops from 4 to 3: resolving takes one unit, not the scan's quantity of 3.
        Assert.Equal(3, await app.WithDbAsync(db => db.Products.Select(p => p.StockQty).SingleAsync()));

        // Resolving again takes no second unit; moving the scan gives the first product its unit back.
        var otherId = await AddProduct(admin, new { name = "Crocin", batchNo = "CR55", mrp = 20, stockQty = 4 });
        Task<int> Stock(Guid id) => app.WithDbAsync(db => db.Products.Where(p => p.Id == id).Select(p => p.StockQty).SingleAsync());
        await admin.PostAsync($"/api/scans/{scan.ScanId}/resolve?productId={productId}", null);
        Assert.Equal(3, await Stock(productId));
        await admin.PostAsync($"/api/scans/{scan.ScanId}/resolve?productId={otherId}", null);
        // Moving the scan returns the unit to the first product (3 → 4) and takes one from the
        // second (4 → 3).
        Assert.Equal((4, 3), (await Stock(productId), await Stock(otherId)));

        // An unknown scan or an unknown product both give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"/api/scans/{Guid.NewGuid()}/resolve?productId={productId}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"/api/scans/{scan.ScanId}/resolve?productId={Guid.NewGuid()}", null)).StatusCode);
        await desktop.DisposeAsync();
        await phone.DisposeAsync();
    }

    [Fact]
    public async Task UpdateAndReevaluateNormalisesRematchesAndReprices()
    {
        using var app = new TestApp();
        var admin = await app.AdminClientAsync();
        var productId = await AddProduct(admin, new { name = "Dolo 650", batchNo = "DL123", mrp = 30 });
        await AddProduct(admin, new { name = "Twin A", batchNo = "TW1", mrp = 5 });
        await AddProduct(admin, new { name = "Twin B", batchNo = "TW1", mrp = 5 });
        var scan = await LogScan(app, new ConfirmScanPayloadDto { BatchNo = "GARBLED", Quantity = 2 });
        var (desktop, phone, alerts) = await ConnectAsync(app, await Login(app, admin, "editor"));

        async Task<ScanAlertDto> Update(object payload) =>
            (await (await admin.PostAsJsonAsync($"/api/scans/{scan.ScanId}/update-and-reevaluate", payload)).Content.ReadFromJsonAsync<ScanAlertDto>())!;
        // The batch is trimmed and normalised. "APR26" becomes 04/2026 and "31122026" becomes
        // 12/2026. The logged quantity of 2 is kept, so the total is 2 × 30 = 60.
        var linked = await Update(new { batchNo = " dl-123 ", mfgDate = "APR26", expDate = "31122026", scannedMrp = 30 });
        Assert.Equal(("04/2026", "12/2026", "EXACT_BATCH", productId, 60m), (linked.MfgDate, linked.ExpDate, linked.MatchType, linked.MatchedProduct!.Id, linked.TotalAmount));
        Assert.Equal(linked.ScanId, (await alerts.Next()).ScanId);
        // Three-part dates are read day first: 05/12/25 gives 12/2025.
        var dayFirst = await Update(new { batchNo = "DL123", mfgDate = "05/12/25", expDate = "31/12/26" });
        Assert.Equal(("12/2025", "12/2026"), (dayFirst.MfgDate, dayFirst.ExpDate));

        // With two candidates no product is linked, so the total is 0 while the quantity still
        // becomes 4.
        var ambiguous = await Update(new { batchNo = "TW1", quantity = 4 });
        Assert.Equal((2, 4.0, 0m), (ambiguous.MatchedProducts.Count, ambiguous.Quantity, ambiguous.TotalAmount));
        var log = await app.WithDbAsync(db => db.ScanLogs.AsNoTracking().SingleAsync());
        // The earlier link to Dolo 650 is cleared from the log.
        Assert.Equal((null, null, 4.0), (log.MatchedProductId, log.ProductName, log.Quantity));

        // An empty batch re-evaluates to NO_MATCH.
        Assert.Equal("NO_MATCH", (await Update(new { batchNo = "" })).MatchType);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync($"/api/scans/{Guid.NewGuid()}/update-and-reevaluate", new { batchNo = "x" })).StatusCode);
        await desktop.DisposeAsync();
        await phone.DisposeAsync();
    }

    [Fact]
    public async Task QuantityPatchRepricesFromTheStoredMrp()
    {
        using var app = new TestApp();
        var admin = await app.AdminClientAsync();
        await AddProduct(admin, new { name = "Dolo 650", batchNo = "DL123", mrp = 30 });
        // The scanned MRP of 99 is ignored, and the product's MRP is then raised to 45.
        var scan = await LogScan(app, new ConfirmScanPayloadDto { BatchNo = "DL123", ScannedMrp = 99 });
        await admin.PutAsJsonAsync($"/api/products/{scan.MatchedProduct!.Id}", new { name = "Dolo 650", batchNo = "DL123", mrp = 45 });

        var patched = await admin.PatchAsJsonAsync($"/api/scans/{scan.ScanId}/quantity", new { quantity = 2.5 });
        Assert.Equal(2.5, (await patched.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("quantity").GetDouble());
        // The total is 2.5 × 30 = 75, from the MRP stored when the scan was logged, not 45 or 99.
        Assert.Equal(75m, await app.WithDbAsync(db => db.ScanLogs.Select(l => l.TotalAmount).SingleAsync()));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PatchAsJsonAsync($"/api/scans/{Guid.NewGuid()}/quantity", new { quantity = 1 })).StatusCode);
    }

    [Fact]
    public async Task ExpiryFlagsFollowTheLabelDateBeforeTheProducts()
    {
        using var app = new TestApp();
        var admin = await app.AdminClientAsync();
        // The product expired two months ago.
        await AddProduct(admin, new { name = "Old stock", batchNo = "OLD1", mrp = 10, expDate = MonthFromNow(-2) });

        async Task<(bool, bool)> Flags(string batch, string? expDate)
        {
            var alert = await LogScan(app, new ConfirmScanPayloadDto { BatchNo = batch, ExpDate = expDate });
            return (alert.IsExpired, alert.IsNearExpiry);
        }
        // With no label date, the product's expiry is used.
        Assert.Equal((true, false), await Flags("OLD1", null));
        // A label date a year ahead overrides the product's past expiry.
        Assert.Equal((false, false), await Flags("OLD1", MonthFromNow(12)));
        // A date such as month abbreviation plus two-digit year, uppercased and one month ahead,
        // counts as near expiry.
        Assert.Equal((false, true), await Flags("NONE1", DateTime.UtcNow.AddMonths(1).ToString("MMMyy", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant()));
        Assert.Equal((true, false), await Flags("NONE1", "03-2021"));
        // A day-first date behind an "EXP" prefix is read by month and year.
        Assert.Equal((false, true), await Flags("NONE1", $"EXP 28/{DateTime.UtcNow.AddMonths(1):MM/yy}"));
        // Text that holds no date sets neither flag.
        Assert.Equal((false, false), await Flags("NONE1", "Scanning..."));
    }
}

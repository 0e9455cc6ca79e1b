using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace MedOCRBackend.Tests;

public class ProductRetailerTests
{
    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();

    private static string[] Names(JsonElement items) =>
        items.EnumerateArray().Select(i => i.GetProperty("name").GetString()!).ToArray();

    [Fact]
    public async Task ProductsAreCreatedListedSearchedUpdatedAndPicked()
    {
        using var app = new TestApp();
        var admin = await app.AdminClientAsync();

        var missingMrp = await admin.PostAsJsonAsync("/api/products", new { name = "Dolo 650", batchNo = "DL1" });
        Assert.Equal(HttpStatusCode.BadRequest, missingMrp.StatusCode);
        // MRP is mandatory along with name and batch; this body leaves it out.
        Assert.Equal("Medicine Name, Batch Number, and MRP are mandatory.", (await Json(missingMrp)).GetProperty("message").GetString());

        var dolo = await Json(await admin.PostAsJsonAsync("/api/products",
            new { name = " Dolo 650 ", batchNo = "DL123", mrp = 30.5, stockQty = 3, dosageForm = "Tablet", rackLocation = "R-7", brand = "" }));
        // The name comes back trimmed, and an empty brand is stored as null.
        Assert.Equal(("Dolo 650", JsonValueKind.Null), (dolo.GetProperty("name").GetString(), dolo.GetProperty("brand").ValueKind));
        await admin.PostAsJsonAsync("/api/products", new { name = "Benadryl", batchNo = "BN9", mrp = 90, dosageForm = "Syrup", composition = "Diphenhydramine", barcode = "890123" });
        await admin.PostAsJsonAsync("/api/products", new { name = "Azithral", batchNo = "AZ5", mrp = 120, dosageForm = "Tablet" });

        // Three products sorted by name are Azithral, Benadryl and Dolo 650. Page 2 of size 2
        // holds only the third one.
        var page2 = await admin.GetFromJsonAsync<JsonElement>("/api/products?page=2&pageSize=2");
        Assert.Equal((3, 2, 2), (page2.GetProperty("totalCount").GetInt32(), page2.GetProperty("pageNumber").GetInt32(), page2.GetProperty("pageSize").GetInt32()));
        Assert.Equal(new[] { "Dolo 650" }, Names(page2.GetProperty("items")));

        // Search is case-insensitive and partial. It reaches name, batch, composition, barcode and
        // rack location.
        foreach (var (search, expected) in new[] { ("dolo", "Dolo 650"), ("dl12", "Dolo 650"), ("DIPHEN", "Benadryl"), ("8901", "Benadryl"), ("r-7", "Dolo 650") })
            Assert.Equal(new[] { expected }, Names((await admin.GetFromJsonAsync<JsonElement>($"/api/products?search={search}")).GetProperty("items")));
        // The dosage form filter is a case-insensitive partial match, and "ALL" turns it off.
        Assert.Equal(new[] { "Azithral", "Dolo 650" }, Names((await admin.GetFromJsonAsync<JsonElement>("/api/products?dosageForm=tab")).GetProperty("items")));
        Assert.Equal(3, (await admin.GetFromJsonAsync<JsonElement>("/api/products?dosageForm=ALL")).GetProperty("totalCount").GetInt32());

        var id = dolo.GetProperty("id").GetString();
        var updated = await Json(await admin.PutAsJsonAsync($"/api/products/{id}", new { name = "Dolo 650mg", batchNo = "DL123", mrp = 32, stockQty = 4 }));
        Assert.Equal(("Dolo 650mg", 32m), (updated.GetProperty("name").GetString(), updated.GetProperty("mrp").GetDecimal()));
        // An unknown id gives 404 even though this body lacks batch and MRP.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync($"/api/products/{Guid.NewGuid()}", new { name = "x" })).StatusCode);

        // Picking 3 from a stock of 4 leaves 1.
        Assert.Equal(1, (await Json(await admin.PostAsync($"/api/products/{id}/pick?qty=3", null))).GetProperty("stockQty").GetInt32());
        // Picking 5 from 1 stops at 0 instead of going negative.
        Assert.Equal(0, (await Json(await admin.PostAsync($"/api/products/{id}/pick?qty=5", null))).GetProperty("stockQty").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"/api/products/{Guid.NewGuid()}/pick", null)).StatusCode);
    }

    [Fact]
    public async Task ImportAddsToMatchingProductsCreatesNewOnesAndCountsFailedRows()
    {
        using var app = new TestApp();
        var admin = await app.AdminClientAsync();
        await admin.PostAsJsonAsync("/api/products", new { name = "Dolo 650", batchNo = "DL123", mrp = 30.5, stockQty = 5, brand = "Micro", rackLocation = "R1" });

        // Row 1 matches the stored product by name and batch in any case at the same MRP. Row 2
        // differs only in MRP, so it is new. Rows 3 and 5 have no batch and meet as "crocin". Row
        // 4 has no name.
        var result = await Json(await admin.PostAsJsonAsync("/api/products/import", new
        {
            products = new object[]
            {
                new { name = "DOLO 650", batchNo = "dl123", mrp = 30.5, stockQty = 4, composition = "Paracetamol", brand = " " },
                new { name = "Dolo 650", batchNo = "DL123", mrp = 31, stockQty = 1 },
                new { name = "Crocin", batchNo = "", mrp = 20, stockQty = 2 },
                new { name = "", batchNo = "X1", mrp = 1 },
                new { name = "crocin", mrp = 20, stockQty = -3, barcode = "555" },
            }
        }));
        // Created are rows 2 and 3, updated rows 1 and 5, and only row 4 fails. All 5 count as
        // processed.
        Assert.Equal((5, 2, 2, 1), (result.GetProperty("totalProcessed").GetInt32(), result.GetProperty("createdCount").GetInt32(),
            result.GetProperty("updatedCount").GetInt32(), result.GetProperty("failedCount").GetInt32()));
        // Rows are numbered from 1.
        Assert.Equal(new[] { "Row 4: Product Name cannot be empty." }, result.GetProperty("errors").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(4, result.GetProperty("importedProducts").GetArrayLength());

        var stored = await app.WithDbAsync(db => db.Products.AsNoTracking().OrderBy(p => p.Name).ThenBy(p => p.StockQty).ToListAsync());
        Assert.Equal(3, stored.Count);
        var crocin = stored[0];
        // Row 3 is stored with batch "DEFAULT". Row 5 adds its barcode but its stock of -3 leaves
        // the quantity at 2.
        Assert.Equal(("DEFAULT", 2, "555"), (crocin.BatchNo, crocin.StockQty, crocin.Barcode));
        var dolo = stored.Single(p => p.Mrp == 30.5m);
        // Stock is 5 + 4 = 9. The blank brand keeps "Micro", and the empty composition is filled
        // in.
        Assert.Equal((9, "Micro", "R1", "Paracetamol"), (dolo.StockQty, dolo.Brand, dolo.RackLocation, dolo.Composition));
        Assert.Equal(1, stored.Single(p => p.Mrp == 31m).StockQty);

        var empty = await Json(await admin.PostAsJsonAsync("/api/products/import", new { products = Array.Empty<object>() }));
        // An empty list is reported in the result's errors rather than processed.
        Assert.Equal("No products provided for import.", empty.GetProperty("errors")[0].GetString());
    }

    [Fact]
    public async Task RetailersAreSeededCreatedSearchedUpdatedAndSoftDeleted()
    {
        using var app = new TestApp();
        var client = app.CreateClient();
        // The three seeded retailers are listed in name order.
        Assert.Equal(new[] { "Apollo Pharmacy", "MedPlus Chemist", "Wellness Forever" },
            Names(await client.GetFromJsonAsync<JsonElement>("/api/retailer/list")));

        var created = await client.PostAsJsonAsync("/api/retailer/create",
            new { name = " Sai Medicals ", phoneNumber = "9876543210", address = "  ", email = "sai@shop.com", gstin = "" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var sai = await Json(created);
        Assert.Equal(("Sai Medicals", JsonValueKind.Null, JsonValueKind.Null),
            (sai.GetProperty("name").GetString(), sai.GetProperty("address").ValueKind, sai.GetProperty("gstin").ValueKind));
        var id = sai.GetProperty("id").GetString();

        // Search reaches more than the name and ignores case. These two terms hit only seeded
        // retailers.
        Assert.Equal(new[] { "Apollo Pharmacy" }, Names(await client.GetFromJsonAsync<JsonElement>("/api/retailer/list?search=MAIN market")));
        Assert.Equal(new[] { "Sai Medicals" }, Names(await client.GetFromJsonAsync<JsonElement>("/api/retailer/list?search=sai")));
        Assert.Equal(new[] { "MedPlus Chemist" }, Names(await client.GetFromJsonAsync<JsonElement>("/api/retailer/list?search=98123 45678")));
        Assert.Equal("Sai Medicals", (await client.GetFromJsonAsync<JsonElement>($"/api/retailer/{id}")).GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/retailer/{Guid.NewGuid()}")).StatusCode);

        // The update replaces every field. The phone number sent before is cleared because this
        // body omits it.
        var updated = await Json(await client.PutAsJsonAsync($"/api/retailer/{id}", new { name = "Sai Medicals 2", isActive = false }));
        Assert.Equal(("Sai Medicals 2", false, JsonValueKind.Null),
            (updated.GetProperty("name").GetString(), updated.GetProperty("isActive").GetBoolean(), updated.GetProperty("phoneNumber").ValueKind));
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"/api/retailer/{Guid.NewGuid()}", new { name = "x" })).StatusCode);

        // After deletion the retailer leaves the list, and every by-id call returns 404.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/retailer/{id}")).StatusCode);
        Assert.DoesNotContain("Sai Medicals 2", Names(await client.GetFromJsonAsync<JsonElement>("/api/retailer/list")));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/retailer/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/retailer/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"/api/retailer/{id}", new { name = "back" })).StatusCode);
    }

    [Fact]
    public async Task RetailerInputIsValidatedAndTheCreatorIsTakenFromTheToken()
    {
        using var app = new TestApp();
        var admin = await app.AdminClientAsync();

        // Rejected here are a phone starting with 5, a 5-digit phone, a malformed email and an
        // empty name.
        foreach (var bad in new object[] { new { name = "A", phoneNumber = "5123456789" }, new { name = "A", phoneNumber = "98765" }, new { name = "A", email = "not-an-email" }, new { name = "" } })
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/retailer/create", bad)).StatusCode);

        await admin.PostAsJsonAsync("/api/retailer/create", new { name = "Token Pharma" });
        // This client sends no token, so the retailer is created with no creator.
        await app.CreateClient().PostAsJsonAsync("/api/retailer/create", new { name = "Walk-in Pharma" });
        // SingleAsync holds because the admin is the only user at this point.
        var adminId = await app.WithDbAsync(db => db.Users.Select(u => u.Id).SingleAsync());
        // Ordinal name order puts "Token Pharma" before "Walk-in Pharma", matching the order of
        // the expected creators.
        var creators = await app.WithDbAsync(db => db.Retailers.Where(r => r.Name.EndsWith(" Pharma")).OrderBy(r => r.Name).Select(r => r.CreatedBy).ToListAsync());
        Assert.Equal(new Guid?[] { adminId, null }, creators);
    }
}

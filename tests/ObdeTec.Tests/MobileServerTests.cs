/*
 * Exercises the phone server over real HTTP. The class fixture points it at a free loopback port,
 * inserts a manager and a waiter with hashed PINs, starts it once for every test in the class and
 * stops it on dispose. Each test that needs access logs in through /api/login, sends the returned
 * token as the X-Token header, then checks the catalogue, quote and admin replies against
 * Settings, L.T texts or database rows. The fixture and the database are shared, so tests that
 * need data insert rows of their own.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ObdeTec.Core;
using ObdeTec.Server;
using Xunit;

namespace ObdeTec.Tests;

/// <summary>The phone server on a free local port, with a manager (PIN 4711) and a waiter (PIN 2580).</summary>
public sealed class MobileServerFixture : IDisposable
{
    public readonly HttpClient Http;

    public MobileServerFixture()
    {
        int port = TestData.FreePort();
        // Port and enabled flag are written before Start; the HttpClient below connects to this
        // same port.
        Settings.Set("Mobile.Port", port);
        Settings.Set("Mobile.Enabled", true);
        Db.Exec("insert into User(FirstName,Password,AccessLevel) values('Manager',@p,9)", new { p = Pwd.Hash("4711") });
        Db.Exec("insert into User(FirstName,Password,AccessLevel) values('Waiter',@p,1)", new { p = Pwd.Hash("2580") });
        MobileServer.Start();
        // If Start did not leave the server running, LastError becomes the failure message.
        Assert.True(MobileServer.Running, MobileServer.LastError);
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    /// <summary>
    /// The token header is added only when a token is given, and the body only when one is passed,
    /// serialized as JSON; the status must match exactly, by default 200.
    /// </summary>
    public async Task<JsonElement> Send(HttpMethod method, string url, string? token, object? body = null, HttpStatusCode status = HttpStatusCode.OK)
    {
        var req = new HttpRequestMessage(method, url);
        if (token != null) req.Headers.Add("X-Token", token);
        if (body != null) req.Content = JsonContent.Create(body);
        var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        // The failure message carries the URL, the numeric status and the raw reply, so a refused
        // call shows the server's error text.
        Assert.True(res.StatusCode == status, $"{url}: {(int)res.StatusCode} {text}");
        // An empty reply returns a default JsonElement (kind Undefined), so callers must not read
        // properties from it.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// Send has already asserted 200 here, so the token property is expected to be present.
    /// </summary>
    public async Task<string> Login(string pin) =>
        (await Send(HttpMethod.Post, "/api/login", null, new { password = pin })).GetProperty("token").GetString()!;

    public void Dispose()
    {
        Http.Dispose(); MobileServer.Stop();
    }
}

/// <summary>
/// IClassFixture hands the same fixture instance to every test in this class through the primary
/// constructor.
/// </summary>
public class MobileServerTests(MobileServerFixture s) : IClassFixture<MobileServerFixture>
{
    [Fact]
    public async Task ServesThePageAndTheIcon()
    {
        var page = await s.Http.GetStringAsync("/");
        Assert.Contains("/api/login", page);
        var icon = await s.Http.GetByteArrayAsync("/icon.png");
        // The first four bytes of the PNG signature: 0x89 followed by the letters P, N, G.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, icon[..4]);
    }

    [Fact]
    public async Task WaiterLogsInAndQuotesFromTheCatalogue()
    {
        long tax = Db.Insert("insert into Tax(Name,Rate) values('TVA 20',20)");
        // The product is priced at 12 and linked to the 20% tax inserted just above.
        long id = Db.Insert("insert into Product(Code,Name,Price,IsService) values('Q1','Quoted tea',12,1)");
        Db.Exec("insert into ProductTax(ProductId,TaxId) values(@id,@tax)", new { id, tax });

        // PIN 2580 belongs to the waiter at access level 1, which is why isAdmin must be false.
        var me = await s.Send(HttpMethod.Post, "/api/login", null, new { password = "2580" });
        Assert.Equal("fr", me.GetProperty("lang").GetString());
        Assert.Equal(Settings.Currency, me.GetProperty("currency").GetString());
        Assert.Equal(Settings.Decimals, me.GetProperty("decimals").GetInt32());
        Assert.False(me.GetProperty("isAdmin").GetBoolean());
        var token = me.GetProperty("token").GetString();

        var cat = await s.Send(HttpMethod.Get, "/api/catalog", token);
        Assert.Contains(cat.GetProperty("products").EnumerateArray(), p => p.GetProperty("id").GetInt64() == id && p.GetProperty("name").GetString() == "Quoted tea");
        Assert.Contains(cat.GetProperty("paymentTypes").EnumerateArray(), p => p.GetProperty("code").GetString() == "CASH");

        var q = await s.Send(HttpMethod.Post, "/api/quote", token, new { items = new[] { new { productId = id, quantity = 2 } } });
        // Worked example: 2 × 12 = 24 total, and 24 × 20 / 120 = 4 tax, so the price already
        // includes tax; the item keeps its unit price of 12. Each check allows three decimals of
        // tolerance.
        Assert.Equal(24, q.GetProperty("total").GetDouble(), 3);
        Assert.Equal(4, q.GetProperty("tax").GetDouble(), 3);
        Assert.Equal(12, q.GetProperty("items")[0].GetProperty("price").GetDouble(), 3);
    }

    [Fact]
    public async Task WrongPinIsRefusedWithTheLoginError()
    {
        var r = await s.Send(HttpMethod.Post, "/api/login", null, new { password = "0000" }, HttpStatusCode.BadRequest);
        // A wrong PIN yields 400, and the error text equals the localized Login.Error string.
        Assert.Equal(L.T("Login.Error"), r.GetProperty("error").GetString());
    }

    [Fact]
    public async Task ManagerSavesAProductWithTaxBarcodeAndInitialStock()
    {
        var token = await s.Login("4711");
        long tax = Db.Insert("insert into Tax(Name,Rate) values('TVA 10',10)");
        // Id 0 asks for a new product; the name and barcode are padded with spaces, the code is
        // left empty and the barcode list holds an empty entry.
        var r = await s.Send(HttpMethod.Post, "/api/admin/products", token, new
        {
            id = 0, name = " Saved soap ", code = "", price = 9.5, cost = 6, taxIds = new[] { tax }, barcodes = new[] { " 6110001 ", "" }, initialStock = 12
        });
        long id = r.GetProperty("id").GetInt64();
        // The code was sent empty, so the reply's code only has to match whatever value was stored
        // in the database.
        Assert.Equal(r.GetProperty("code").GetString(), Db.Scalar<string>("select Code from Product where Id=@id", new { id }));

        var p = await s.Send(HttpMethod.Get, $"/api/admin/products/{id}", token);
        // The padded name and barcode come back trimmed, and initialStock 12 shows up as the
        // product's stock.
        Assert.Equal("Saved soap", p.GetProperty("name").GetString());
        Assert.Equal(12, p.GetProperty("stock").GetDouble());
        Assert.Equal(tax, p.GetProperty("taxIds")[0].GetInt64());
        Assert.Equal("6110001", p.GetProperty("barcodes")[0].GetString());

        // A second product with the same barcode is refused with 400; the message names that
        // barcode and the trimmed name of the product that owns it.
        var other = await s.Send(HttpMethod.Post, "/api/admin/products", token, new { name = "Other", barcodes = new[] { "6110001" } }, HttpStatusCode.BadRequest);
        Assert.Equal(L.T("Product.BarcodeExists", "6110001", "Saved soap"), other.GetProperty("error").GetString());
    }

    [Fact]
    public async Task WaiterIsDeniedTheManagement()
    {
        var token = await s.Login("2580");
        // A valid waiter token gets 403 on an admin route, while no token at all gets 401.
        await s.Send(HttpMethod.Get, "/api/admin/meta", token, status: HttpStatusCode.Forbidden);
        await s.Send(HttpMethod.Get, "/api/admin/meta", null, status: HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task CustomerEditedFromTheListKeepsItsCode()
    {
        var token = await s.Login("4711");
        Db.Exec("insert into Customer(Code,Name) values('K-7','Listed client')");
        var row = (await s.Send(HttpMethod.Get, "/api/admin/customers?q=Listed", token))[0];
        // The listed row is round-tripped as a dictionary, so every field the list returned,
        // including the code, is posted back with only the phone changed.
        var edit = JsonSerializer.Deserialize<Dictionary<string, object>>(row.GetRawText())!;
        edit["phone"] = "0600";
        await s.Send(HttpMethod.Post, "/api/admin/customers", token, edit);
        Assert.Equal("K-7", Db.Scalar<string>("select Code from Customer where Name='Listed client' and Phone='0600'"));
    }
}

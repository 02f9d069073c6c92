/*
 * Hosts an embedded ASP.NET Core web server that serves two kinds of caller. The first is a phone
 * page: it logs in with a PIN, receives an in-memory token, and then reads the catalogue, prices
 * carts and records sales through the same Pos engine the desk uses. The second is another copy of
 * the application: after presenting the network key, it opens a dedicated SQLite connection here
 * and runs raw SQL, transactions, printing and backups against the local database. Start maps
 * every route once and Stop tears the server down under a time bound. Tokens, database sessions
 * and key-failure counts live only in static memory, so ending the process drops them all.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using ObdeTec.Core;

namespace ObdeTec.Server;

/// <summary>
/// Network service. Two independent switches:
/// * "Allow phone ordering" — the mobile waiter interface only: /api/* (catalogue, customer
///   card, quote, sale) and the page itself. No database access.
/// * "Local network" — the shared database, for another copy of the application: /db/* which
///   runs each database operation as a command on this machine, so several copies are one
///   data-source, while every calculation stays on the machine that asked for it.
///   Protected by a key shown on this machine; after the key only the database is reachable,
///   never the phone interface. /db/backup copies the live database to the caller.
/// </summary>
public static class MobileServer
{
    /// <summary>
    /// Non-null only after a successful start; Running and the re-entry guard in Start both read
    /// it.
    /// </summary>
    private static WebApplication? _app;
    /// <summary>
    /// Created on the first Map and never replaced, so restarting the server keeps a single timer
    /// expiring idle database sessions.
    /// </summary>
    private static System.Threading.Timer? _sweeper;
    /// <summary>
    /// Nothing here expires a token by time; one leaves this map only through /api/logout, and all
    /// are lost when the process ends.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> _tokens = new(); // token → user id
    /// <summary>
    /// Serialises /api/sale so the stock check in BuildOrder and the completion of that sale happen
    /// with no other phone sale in between; /api/quote does not take it.
    /// </summary>
    private static readonly object _saleLock = new();

    public static bool PhoneEnabled => Settings.GetBool("Mobile.Enabled");
    public static bool NetworkEnabled => Settings.GetBool("Network.Enabled");
    /// <summary>
    /// Serving needs at least one switch on and is refused whenever this copy's own database is
    /// remote (Db.IsRemote).
    /// </summary>
    public static bool Enabled => !Db.IsRemote && (PhoneEnabled || NetworkEnabled);
    /// <summary>
    /// Port 8080 unless the setting says otherwise; it is used both to bind and to build the URLs
    /// that Addresses lists.
    /// </summary>
    public static int Port => Settings.GetInt("Mobile.Port", 8080);
    public static bool Running => _app != null;
    /// <summary>
    /// Message of the last failed Start, cleared by a successful one; Stop leaves it as it is.
    /// </summary>
    public static string? LastError { get; private set; }

    public static void Start()
    {
        // Start while already running does nothing, so a changed port takes effect only after Stop
        // and then Start.
        if (_app != null) return;
        try
        {
            var builder = WebApplication.CreateSlimBuilder();
            // No console logging and no information endpoint — a point of sale must not expose itself.
            builder.Logging.ClearProviders();
            // Binds every IPv4 interface so devices on the local network can reach it, not just
            // this machine.
            builder.WebHost.UseUrls($"http://0.0.0.0:{Port}");
            var app = builder.Build();
            Map(app);
            // Blocks until the server is listening, so a port already in use shows up as an
            // exception in the catch below.
            app.StartAsync().GetAwaiter().GetResult();
            // _app is assigned only after StartAsync succeeds, so a failed start leaves Running
            // false.
            _app = app;
            LastError = null;
            // The discovery responder runs only when the shared-database switch is on; phone
            // ordering alone does not start it.
            if (NetworkEnabled) Discovery.StartResponder();
        }
        catch (Exception ex)
        {
            // Failure is recorded rather than thrown, so callers check Running and LastError to
            // report it.
            LastError = ex.Message;
            _app = null;
        }
    }

    public static void Stop()
    {
        // _app is cleared before anything else so Running reads false at once, and the responder
        // is stopped even when no server was running.
        var app = _app; _app = null;
        Discovery.StopResponder();
        if (app == null) return;
        try
        {
            // Stopping can wait for connections to close. Do it away from whichever thread
            // calls here, and let it run out its time under a bound — closing the app must
            // never hang behind the web server coming down.
            Task.Run(async () =>
            {
                // StopAsync gets two seconds to drain connections; the outer four-second Wait
                // leaves room for DisposeAsync, after which the caller moves on whether or not
                // disposal finished.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try { await app.StopAsync(cts.Token); } catch { }
                try { await app.DisposeAsync(); } catch { }
            }).Wait(TimeSpan.FromSeconds(4));
        }
        catch { }
    }

    public static List<string> Addresses()
    {
        var list = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var props = nic.GetIPProperties();
                foreach (var ua in props.UnicastAddresses)
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork && !ua.Address.ToString().StartsWith("169.254"))
                        list.Add($"http://{ua.Address}:{Port}");
            }
        }
        catch { }
        // Distinct removes repeats when two adapters report the same address; an error while
        // enumerating returns whatever was gathered so far.
        return list.Distinct().ToList();
    }

    // ---- mobile API ----

    private static User? Auth(HttpContext ctx)
    {
        // The token comes from the X-Token header and the user is re-read on every call, so
        // disabling a user stops their tokens from working even though the tokens stay in the map.
        var token = ctx.Request.Headers["X-Token"].ToString();
        if (string.IsNullOrEmpty(token) || !_tokens.TryGetValue(token, out var uid)) return null;
        return Db.One<User>("select * from User where Id=@uid and IsEnabled=1", new { uid });
    }

    /// <summary>
    /// 401 means the token was missing, unknown, or belongs to a disabled user; 400 carries a
    /// translated message in the same { error } shape.
    /// </summary>
    private static IResult Unauthorized() => Results.Json(new { error = "auth" }, statusCode: 401);
    private static IResult Error(string msg) => Results.Json(new { error = msg }, statusCode: 400);

    private static void Map(WebApplication app)
    {
        // Database routes are mapped first; they check the network key themselves, independently
        // of the phone switch.
        MapDatabase(app);
        // The application itself (phone interface), sent by this same program so both sides share
        // one protocol version — no separately deployed web page that can drift.
        app.MapGet("/", () => Results.Content(Resource("mobile.html"), "text/html; charset=utf-8"));
        // This machine's own copy of the application, for another machine to install from.
        static IResult Download()
        {
            // The download is offered only when the running process path exists and ends in .exe;
            // the receiver always gets it named ObdeTec.exe, whatever the file is called here.
            var path = Environment.ProcessPath;
            if (path == null || !System.IO.File.Exists(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return Results.NotFound();
            return Results.File(path, "application/octet-stream", "ObdeTec.exe");
        }
        // Two paths map to the same handler.
        app.MapGet("/telecharger", Download);
        app.MapGet("/download", Download);
        // The icon and the manifest with display standalone let the phone page be installed as a
        // home-screen web app.
        app.MapGet("/icon.png", () => Results.Bytes(ResourceBytes("icon192.png"), "image/png"));
        app.MapGet("/manifest.json", () => Results.Json(new
        {
            name = "OBDETEC", short_name = "OBDETEC", start_url = "/", display = "standalone",
            background_color = "#2D2D2D", theme_color = "#2D2D2D",
            icons = new[] { new { src = "/icon.png", sizes = "192x192", type = "image/png" } }
        }));

        // Login with the PIN; returns a token.
        app.MapPost("/api/login", (LoginRequest? r) =>
        {
            // Login is the only phone route that checks the phone switch; routes using a token
            // already issued do not look at it.
            if (!PhoneEnabled) return Error(L.T("Phone.Stopped"));
            // An unusable license blocks new phone logins and returns its own description as the
            // message.
            if (!License.IsUsable(License.Check())) return Error(License.Describe(License.Check()));
            // A missing body or password is passed on as an empty string, and
            // Session.FindByPassword decides.
            var u = Session.FindByPassword(r?.Password ?? "");
            if (u == null) return Error(L.T("Login.Error"));
            // Each login adds a fresh 32-hex-digit token (Guid format N) mapped to the user id, so
            // one user can hold tokens on several phones at once.
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = u.Id;
            // The reply carries what the page needs to format money, plus the capability flags
            // used to show or hide features; BuildOrder still enforces the discount right on its
            // own.
            return Results.Json(new
            {
                token,
                user = u.FullName,
                level = u.AccessLevel,
                lang = L.Lang,
                company = Db.Scalar<string>("select Name from Company where Id=1"),
                currency = Settings.Currency,
                decimals = Settings.Decimals,
                register = Settings.CashRegisterName,
                canDiscount = u.AccessLevel >= Session.RequiredLevel("Discount"),
                isAdmin = u.AccessLevel >= Session.RequiredLevel("Management")
            });
        });

        // Is the token still good, and who does it belong to.
        app.MapGet("/api/me", (HttpContext ctx) =>
        {
            // Returns the login payload without the token, so the page can refresh user and shop
            // details for a token it already holds.
            var u = Auth(ctx); if (u == null) return Unauthorized();
            return Results.Json(new
            {
                user = u.FullName, level = u.AccessLevel, lang = L.Lang,
                company = Db.Scalar<string>("select Name from Company where Id=1"),
                currency = Settings.Currency, decimals = Settings.Decimals,
                register = Settings.CashRegisterName,
                canDiscount = u.AccessLevel >= Session.RequiredLevel("Discount"),
                isAdmin = u.AccessLevel >= Session.RequiredLevel("Management")
            });
        });

        app.MapPost("/api/logout", (HttpContext ctx) =>
        {
            // Removing an unknown or empty token is harmless, so logout always answers 200.
            _tokens.TryRemove(ctx.Request.Headers["X-Token"].ToString(), out _);
            return Results.Ok();
        });

        // Whole sellable catalogue. Images are huge, so the catalogue sends a flag and the
        // image itself is fetched on demand.
        app.MapGet("/api/catalog", (HttpContext ctx) =>
        {
            if (Auth(ctx) == null) return Unauthorized();
            // Groups come in display order (Rank, then Name) with ParentId, so the page can
            // rebuild the group tree.
            var groups = Db.Query<ProductGroup>("select Id, Name, ParentId, Color, Rank from ProductGroup order by Rank, Name")
                .Select(g => new { g.Id, g.Name, g.ParentId, g.Color });
            // Barcodes are read once and grouped per product, giving a lookup instead of one query
            // per product; products without barcodes get an empty array.
            var barcodes = Db.Query<(long ProductId, string Value)>("select ProductId, Value from Barcode")
                .GroupBy(x => x.ProductId).ToDictionary(g => g.Key, g => g.Select(x => x.Value).ToArray());
            // The left join gives products with no Stock row a quantity of 0, and HasImage is a
            // 0/1 SQL expression, so image bytes never travel with the catalogue.
            var products = Db.Query<CatalogRow>(
                    @"select p.Id, p.Name, p.Code, p.Price, p.Color, p.GroupId, p.IsService, p.Unit, p.IsPriceChangeAllowed, coalesce(s.Quantity,0.0) as Quantity, (p.Image is not null) as HasImage
                    from Product p left join Stock s on s.ProductId=p.Id where p.IsEnabled=1 order by p.Rank, p.Name")
                .Select(p => new { p.Id, p.Name, p.Code, p.Price, p.Color, p.GroupId, p.IsService, p.Unit,
                                   p.IsPriceChangeAllowed, stock = p.Quantity, hasImage = p.HasImage,
                                   barcodes = barcodes.TryGetValue(p.Id, out var b) ? b : Array.Empty<string>() });
            // Only enabled payment types are offered, in Ordinal then Id order, and the LOYALTY
            // code is left out of the phone's choices.
            var payments = Db.Query<PaymentType>(
                    "select * from PaymentType where IsEnabled=1 and Code<>'LOYALTY' order by Ordinal, Id")
                .Select(p => new { p.Id, p.Name, p.Code, p.IsChangeAllowed, p.IsCustomerRequired });
            return Results.Json(new { groups, products, paymentTypes = payments });
        });

        app.MapGet("/api/image/{id:long}", (long id) =>
        {
            var data = Db.Scalar<byte[]?>("select Image from Product where Id=@id", new { id });
            // An unknown product and an empty image both give 404.
            if (data == null || data.Length == 0) return Results.NotFound();
            // Bytes starting FF D8, the JPEG start-of-image marker, are sent as JPEG; anything
            // else is labelled PNG.
            var mime = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8 ? "image/jpeg" : "image/png";
            return Results.Bytes(data, mime);
        });

        app.MapGet("/api/customers", (HttpContext ctx, string q) =>
        {
            if (Auth(ctx) == null) return Unauthorized();
            // The text is wrapped in % for a contains-match on name, phone, code or loyalty card;
            // an empty q matches every customer, capped at 50 by the query.
            var t = "%" + q + "%";
            var cs = Db.Query<Customer>(
                "select Id, Name, Phone, Code, Discount, TaxExempt from Customer where IsEnabled=1 and IsCustomer=1 and (Name like @t or Phone like @t or Code like @t or LoyaltyCard like @t) order by Name limit 50",
                new { t });
            // Only id, name, phone and discount are sent back, although Code and TaxExempt are
            // also read.
            return Results.Json(cs.Select(c => new { c.Id, c.Name, c.Phone, c.Discount }));
        });

        // Quote — server computes discount, tax and total with the same engine as the desk.
        app.MapPost("/api/quote", (HttpContext ctx, SaleRequest r) =>
        {
            var u = Auth(ctx); if (u == null) return Unauthorized();
            // A quote runs BuildOrder without the sale lock and records nothing; /api/sale repeats
            // the whole build, including the stock check.
            var (order, error) = BuildOrder(r, u);
            if (error != null) return Error(error);
            return Results.Json(OrderJson(order!));
        });

        app.MapPost("/api/sale", (HttpContext ctx, SaleRequest r) =>
        {
            var u = Auth(ctx); if (u == null) return Unauthorized();
            // One phone order completes at a time so two can't both see
            // the same stock as free: building and completing happen under one lock.
            lock (_saleLock)
            {
            // The cart is rebuilt from scratch under the lock rather than trusting quoted figures;
            // from the phone only ids, quantities, requested prices, discounts and comments are
            // used.
            var (order, error) = BuildOrder(r, u);
            if (error != null) return Error(error);
            if (order!.Items.Count == 0) return Error(L.T("Order.NoItems"));

            // Payment types are looked up by id; lines with an unknown id or a non-positive amount
            // are skipped without an error.
            var types = Db.Query<PaymentType>("select * from PaymentType where IsEnabled=1").ToDictionary(t => t.Id);
            var payments = new List<PaymentLine>();
            double change = 0;
            var toSettle = order.Total;
            // Lines apply in the order sent, each capped at what is still owed. Example: total
            // 23.50, then 10 by card and 20 cash. Card settles 10, leaving 13.50. Cash exceeds
            // that, so 6.50 becomes change (only if cash allows change) and 13.50 is recorded.
            foreach (var pl in r.Payments ?? new List<PayLine>())
            {
                if (!types.TryGetValue(pl.PaymentTypeId, out var t) || pl.Amount <= 0) continue;
                if (t.IsCustomerRequired && order.Customer == null) return Error(L.T("Payment.CustomerRequired", t.Name));
                var amount = pl.Amount;
                if (amount > toSettle)
                {
                    // Overpaying with a type that gives no change is refused unless the excess is
                    // 0.001 or less; that excess is still counted as change.
                    if (!t.IsChangeAllowed && amount - toSettle > 0.001) return Error(L.T("Payment.NoChangeAllowed"));
                    change += amount - toSettle;
                    amount = toSettle;
                }
                // Once the total is covered, a further line is cut to 0 and not recorded, while
                // its whole value counts as change, or is refused for a type without change.
                if (amount > 0) payments.Add(new PaymentLine { Type = t, Amount = Fmt.Round(amount) });
                toSettle = Fmt.Round(toSettle - amount);
            }
            // At least one recorded payment is needed, even when a customer is attached.
            if (payments.Count == 0) return Error(L.T("Payment.NoType"));
            // An unpaid remainder above 0.001 is accepted only when the order has a customer; the
            // reply then reports paid as false.
            if (toSettle > 0.001 && order.Customer == null) return Error(L.T("Payment.Insufficient"));

            // The number is drawn only after every check has passed, so a refused sale never
            // reaches NextOrderNumber.
            order.Number = Pos.NextOrderNumber();
            var doc = Pos.CompleteSale(order, payments, 0, u.Id);
            var number = Db.Scalar<string>("select Number from Document where Id=@Id", doc)!;
            change = Fmt.Round(change);
            var openDrawer = payments.Any(l => l.Type.OpenCashDrawer);
            // Printing happens only if a receipt printer is configured; without one the sale still
            // succeeds silently, whereas the reprint route reports the missing printer.
            var print = r.Print && !string.IsNullOrEmpty(Settings.Get("Print.ReceiptPrinter", ""));
            // Drawer and receipt work is queued on the WPF dispatcher and not awaited, so the
            // phone is answered without waiting for the hardware and errors are swallowed; with no
            // current Application, nothing runs.
            if (print || openDrawer)
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (openDrawer) RawPrinter.OpenDrawer();
                        if (print) Printer.PrintReceipt(doc.Id, false, change);
                    }
                    catch { }
                }));
            // Change is rounded once after summing all lines; paid is true when no more than 0.001
            // is still owed.
            return Results.Json(new { id = doc.Id, number, total = order.Total, change, paid = toSettle <= 0.001 });
            }
        });

        // Today's sales, with whether each one was made by this user.
        app.MapGet("/api/sales", (HttpContext ctx) =>
        {
            var u = Auth(ctx); if (u == null) return Unauthorized();
            // Reads at most the 200 newest documents dated today or later, each with its customer
            // name and a comma-joined list of payment type names from a correlated subquery.
            var rows = Db.Query<Document>(
                @"select d.*, c.Name as CustomerName,
                    (select group_concat(pt.Name, ', ') from Payment p join PaymentType pt on pt.Id=p.PaymentTypeId where p.DocumentId=d.Id) as PaymentTypes
                    from Document d left join Customer c on c.Id=d.CustomerId
                    where d.DocumentTypeId in (3,4) and d.Date>=@f order by d.Id desc limit 200",
                new { f = Fmt.D(DateTime.Today) });
            // Total and count come from the loaded rows only: sales totals minus refund totals.
            // For example, sales of 50 and 30 with a refund of 20 give 60. Mine marks the rows
            // whose UserId is the caller's.
            return Results.Json(new
            {
                total = rows.Where(d => d.DocumentTypeId == DocTypes.Sales).Sum(d => d.Total) - rows.Where(d => d.DocumentTypeId == DocTypes.Refund).Sum(d => d.Total),
                count = rows.Count(d => d.DocumentTypeId == DocTypes.Sales),
                sales = rows.Select(d => new
                {
                    d.Id, d.Number, time = d.Date.ToString("HH:mm"),
                    d.Total, refund = d.DocumentTypeId == DocTypes.Refund,
                    customer = d.CustomerName, payments = d.PaymentTypes,
                    mine = d.UserId == u.Id
                })
            });
        });

        // One sale in detail.
        app.MapGet("/api/sales/{id:long}", (HttpContext ctx, long id) =>
        {
            if (Auth(ctx) == null) return Unauthorized();
            // Any logged-in user may open any document by id; an unknown id gives 404.
            var d = DocumentService.Load(id);
            if (d == null) return Results.NotFound();
            return Results.Json(new
            {
                d.Number, date = Fmt.DayTime(d.Date), d.Total, d.Tax,
                customer = d.CustomerName, user = d.UserName,
                items = DocumentService.LoadItems(id).Select(i => new { name = i.ProductName, i.Quantity, i.Price, i.Total }),
                payments = DocumentService.LoadPayments(id).Select(p => new { name = p.PaymentTypeName, p.Amount })
            });
        });

        // Administration routes receive this same Auth function, so they share the token check.
        MobileAdmin.Map(app, Auth);

        // Reprint a ticket on the receipt printer.
        app.MapPost("/api/sales/{id:long}/print", (HttpContext ctx, long id) =>
        {
            if (Auth(ctx) == null) return Unauthorized();
            // Refuses with a message when no receipt printer is set. Otherwise it queues the print
            // with true as the second argument (the value /db/print takes from its Copy field) and
            // answers at once.
            if (string.IsNullOrEmpty(Settings.Get("Print.ReceiptPrinter", ""))) return Error(L.T("Print.NotConfigured"));
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => { try { Printer.PrintReceipt(id, true, 0); } catch { } }));
            return Results.Ok();
        });
    }

    // ---- database served to another machine over the local network ----

    public static string NetworkKey
    {
        get
        {
            // The key is created on first read and saved, so it stays the same across restarts
            // until the setting is cleared.
            var k = Settings.Get("Network.Key", "");
            if (string.IsNullOrEmpty(k))
            {
                // GetInt32's upper bound is exclusive, giving 100000 to 999998, always six digits.
                k = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 999999).ToString();
                Settings.Set("Network.Key", k);
            }
            return k;
        }
    }

    // Wrong keys per calling address: after five in a row the address is refused for a minute, so
    // the six-digit key can't be found by trying them all.
    private static readonly Dictionary<string, (int Count, DateTime Until)> _keyFailures = new();

    private static bool DbAuth(HttpContext ctx)
    {
        // With the network switch off, every database route answers 401 whatever key is sent.
        if (!NetworkEnabled) return false;
        // Callers whose address is unknown all share the empty-string entry.
        var from = ctx.Connection.RemoteIpAddress?.ToString() ?? "";
        lock (_keyFailures)
        {
            // An entry past its Until time counts as absent, so its count restarts. Each wrong key
            // pushes Until a minute ahead, so wrong keys less than a minute apart keep adding up;
            // once five are counted, even the right key is refused until that minute ends.
            if (!_keyFailures.TryGetValue(from, out var f) || f.Until < DateTime.Now) f = default;
            if (f.Count >= 5) return false;
            // A correct key clears the address's failure record.
            if (ctx.Request.Headers["X-Key"].ToString() == NetworkKey) { _keyFailures.Remove(from); return true; }
            _keyFailures[from] = (f.Count + 1, DateTime.Now.AddMinutes(1));
            return false;
        }
    }

    // A transaction is a connection: the calls keep their connection until it is closed,
    // so interleaved callers never end up on someone else's transaction.
    private sealed class DbSession
    {
        /// <summary>
        /// Opened by /db/open and disposed only by /db/close or the idle sweeper.
        /// </summary>
        public SqliteConnection Conn = null!;
        /// <summary>
        /// Set by /db/begin and cleared on commit or rollback; /db/exec attaches it to each command
        /// so statements join the open transaction.
        /// </summary>
        public SqliteTransaction? Tx;
        /// <summary>
        /// Refreshed on every call through WithSession; the sweeper drops a session idle for more
        /// than five minutes.
        /// </summary>
        public DateTime LastUsed = DateTime.Now;
        /// <summary>
        /// Held for each call and for disposal, so one session's commands run one at a time and
        /// never overlap its closing.
        /// </summary>
        public readonly object Lock = new();
    }
    /// <summary>
    /// Keyed by the random id handed out by /db/open; the network key is still checked on every
    /// call, so the id alone is not enough.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DbSession> _sessions = new();

    // Company name of the local database, returned by /db/ping.
    internal static string CompanyName() { using var c = Db.OpenLocal(); return c.ExecuteScalar<string>("select Name from Company where Id=1")!; }

    /// <summary>
    /// Runs f under the session lock after the key check. An unknown or swept session id gives a
    /// 400 session error, and any exception from f, such as a SQL error, becomes a 400 carrying its
    /// message.
    /// </summary>
    private static IResult WithSession(HttpContext ctx, string? id, Func<DbSession, object> f)
    {
        if (!DbAuth(ctx)) return Results.Json(new { error = "auth" }, statusCode: 401);
        if (id == null || !_sessions.TryGetValue(id, out var s)) return Results.Json(new { error = "session" }, statusCode: 400);
        lock (s.Lock)
        {
            s.LastUsed = DateTime.Now;
            try { return Results.Json(f(s)); }
            catch (Exception ex) { return Results.Json(new { error = ex.Message }, statusCode: 400); }
        }
    }

    private static void MapDatabase(WebApplication app)
    {
        // Every 60 seconds, after a first wait of 60, removes sessions idle over five minutes,
        // rolls back any open transaction and disposes the connection; TryRemove ensures only one
        // of the sweeper and /db/close disposes a given session.
        _sweeper ??= new System.Threading.Timer(_ =>
        {
            foreach (var kv in _sessions.Where(s => (DateTime.Now - s.Value.LastUsed).TotalMinutes > 5).ToList())
                if (_sessions.TryRemove(kv.Key, out var s)) { lock (s.Lock) { try { s.Tx?.Rollback(); } catch { } s.Conn.Dispose(); } }
        }, null, 60000, 60000);

        app.MapPost("/db/ping", (HttpContext ctx) => DbAuth(ctx) ? Results.Json(new { ok = true, company = CompanyName() }) : Results.Json(new { error = "auth" }, statusCode: 401));

        // Lets a remote copy print on this machine's receipt printer; the reply is sent before
        // printing, so a printer failure is never reported back.
        app.MapPost("/db/print", (HttpContext ctx, PrintRequest r) =>
        {
            if (!DbAuth(ctx)) return Results.Json(new { error = "auth" }, statusCode: 401);
            if (string.IsNullOrEmpty(Settings.Get("Print.ReceiptPrinter", "")))
                return Results.Json(new { error = L.T("Print.NotConfigured") }, statusCode: 400);
            // Answer now; the ticket goes out on the one thread that may touch the printer.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => { try { Printer.PrintReceipt(r.DocId, r.Copy, r.Change); } catch { } }));
            return Results.Json(new { ok = true });
        });
        app.MapPost("/db/open", (HttpContext ctx) =>
        {
            if (!DbAuth(ctx)) return Results.Json(new { error = "auth" }, statusCode: 401);
            var id = Guid.NewGuid().ToString("N");
            // Each open gives a new dedicated local connection, so one caller's begin, exec and
            // commit all run on the same connection.
            _sessions[id] = new DbSession { Conn = Db.OpenLocal() };
            return Results.Json(new { session = id });
        });
        app.MapPost("/db/close", (HttpContext ctx, SessionRequest r) =>
        {
            if (!DbAuth(ctx)) return Results.Json(new { error = "auth" }, statusCode: 401);
            // Closing an unknown session still answers ok; an open transaction is rolled back
            // before the connection is disposed.
            if (r?.Session != null && _sessions.TryRemove(r.Session, out var s))
                lock (s.Lock) { try { s.Tx?.Rollback(); } catch { } s.Conn.Dispose(); }
            return Results.Json(new { ok = true });
        });
        app.MapPost("/db/begin", (HttpContext ctx, SessionRequest r) =>
            WithSession(ctx, r?.Session, s => { s.Tx = s.Conn.BeginTransaction(); return new { ok = true }; }));
        // Commit and rollback with no open transaction do nothing and still answer ok.
        app.MapPost("/db/commit", (HttpContext ctx, SessionRequest r) =>
            WithSession(ctx, r?.Session, s => { s.Tx?.Commit(); s.Tx = null; return new { ok = true }; }));
        app.MapPost("/db/rollback", (HttpContext ctx, SessionRequest r) =>
            WithSession(ctx, r?.Session, s => { s.Tx?.Rollback(); s.Tx = null; return new { ok = true }; }));

        // Args arrive as [name, value] pairs read by index; DbWire.Decode turns each JSON value
        // into a parameter value, and DbWire.Encode converts results on the way back, so both ends
        // must agree on that encoding.
        app.MapPost("/db/exec", (HttpContext ctx, ExecRequest r) =>
            WithSession(ctx, r?.Session, s =>
            {
                using var cmd = s.Conn.CreateCommand();
                cmd.Transaction = s.Tx;
                cmd.CommandText = r.Sql;
                foreach (var kv in r.Args ?? new List<JsonElement[]>())
                    cmd.Parameters.AddWithValue(kv[0].GetString()!, DbWire.Decode(kv[1]));
                // The mode nonquery returns the affected row count and scalar returns the first
                // column of the first row. Any other value, including a missing mode, returns a
                // full result as column names plus rows.
                switch (r.Mode)
                {
                    case "nonquery": return new { n = cmd.ExecuteNonQuery() };
                    case "scalar":   return new { value = DbWire.Encode(cmd.ExecuteScalar()) };
                    default:
                        using (var rd = cmd.ExecuteReader())
                        {
                            // Column names are read before any row, so an empty result still
                            // returns its columns.
                            var names = Enumerable.Range(0, rd.FieldCount).Select(rd.GetName).ToArray();
                            var rows = new List<object?[]>();
                            while (rd.Read())
                            {
                                var row = new object?[rd.FieldCount];
                                // DBNull is passed to DbWire.Encode as null.
                                for (int i = 0; i < rd.FieldCount; i++) row[i] = DbWire.Encode(rd.IsDBNull(i) ? null : rd.GetValue(i));
                                rows.Add(row);
                            }
                            return new { columns = names, rows };
                        }
                }
            }));

        app.MapPost("/db/backup", (HttpContext ctx) =>
        {
            if (!DbAuth(ctx)) return Results.Json(new { error = "auth" }, statusCode: 401);
            // The backup goes to a uniquely named temporary file, is read fully into memory for
            // the reply, and is then deleted in finally whether or not the copy succeeded.
            var tmp = Path.Combine(Path.GetTempPath(), $"todos-{Guid.NewGuid():N}.db");
            try { Db.BackupLocal(tmp); return Results.Bytes(File.ReadAllBytes(tmp), "application/octet-stream"); }
            catch (Exception ex) { return Results.Json(new { error = ex.Message }, statusCode: 400); }
            finally { try { File.Delete(tmp); } catch { } }
        });
    }

    /// <summary>Cart → document, computed entirely on this machine.</summary>
    private static (Order? order, string? error) BuildOrder(SaleRequest r, User u)
    {
        // Builds the order from product ids alone: prices, taxes and stock come from this
        // database, and figures from the client are used only where the user's rights allow.
        var order = new Order { UserId = u.Id, Number = "T" };
        // A null, zero or negative customer id means no customer.
        if (r?.CustomerId is > 0)
            order.Customer = Db.One<Customer>("select * from Customer where Id=@id", new { id = r.CustomerId });
        var canDiscount = u.AccessLevel >= Session.RequiredLevel("Discount");
        var canChange = u.AccessLevel >= Session.RequiredLevel("ChangePrice");
        foreach (var line in r?.Items ?? new List<SaleLine>())
        {
            // Lines with zero or negative quantity are skipped, not rejected.
            if (line.Quantity <= 0) continue;
            var p = LoadProduct(line.ProductId);
            // One unknown or disabled product fails the whole order.
            if (p == null) return (null, L.T("Order.NotFound", line.ProductId));
            var item = new OrderItem { ProductId = p.Id, Product = p, Quantity = line.Quantity, Comment = line.Comment };
            // Pos.ApplyPricing sets the item's normal price first, so the requested price below is
            // compared against it.
            Pos.ApplyPricing(order, item);
            // A different requested price is kept only if the product allows price changes, the
            // user has the ChangePrice level, or the list price is 0; otherwise the computed price
            // stays. Differences up to 0.001 count as equal.
            if (line.Price.HasValue && Math.Abs(line.Price.Value - item.Price) > 0.001
                && (p.IsPriceChangeAllowed || canChange || p.Price == 0))
                item.Price = line.Price.Value;
            if (line.Discount > 0)
            {
                // A line discount without the Discount right fails the order rather than being
                // dropped.
                if (!canDiscount) return (null, L.T("Security.AccessDenied"));
                item.Discount = line.Discount;
                item.DiscountType = line.DiscountType;
            }
            order.Items.Add(item);
        }
        // Sell nothing that is not there, whoever is selling — the same gate the desk applies.
        foreach (var byProduct in order.Items.Where(i => Pos.MustHaveStock(i.Product)).GroupBy(i => i.ProductId))
        {
            var free = Pos.StockOf(byProduct.Key);
            if (byProduct.Sum(i => i.Quantity) > free + 0.0001)
                return (null, L.T("Order.NoStockBlocked", byProduct.First().Product.Name, Fmt.Qty(Math.Max(0, free))));
        }
        if (r != null && r.Discount > 0)
        {
            // The order-level discount follows the same rule: without the Discount right the whole
            // order is refused.
            if (!canDiscount) return (null, L.T("Security.AccessDenied"));
            order.Discount = r.Discount;
            order.DiscountType = r.DiscountType;
        }
        // Totals are recalculated once, after every line and the order discount are set.
        order.Recalculate();
        return (order, null);
    }

    private static Product? LoadProduct(long id)
    {
        // Only enabled products load, and only enabled taxes linked through ProductTax are
        // attached to them.
        var p = Db.One<Product>("select * from Product where Id=@id and IsEnabled=1", new { id });
        if (p != null)
            p.Taxes = Db.Query<Tax>("select t.* from Tax t join ProductTax pt on pt.TaxId=t.Id where pt.ProductId=@id and t.IsEnabled=1", new { id });
        return p;
    }

    /// <summary>
    /// Sends the computed subtotal, discount, tax and total and each priced line, so the phone
    /// shows the prices and totals worked out on this machine.
    /// </summary>
    private static object OrderJson(Order o) => new
    {
        o.Subtotal, discount = o.TotalDiscount, o.Tax, o.Total,
        items = o.Items.Select(i => new { i.ProductId, i.Name, i.Quantity, i.Price,
                                          i.Discount, i.DiscountType, i.Total, i.Comment })
    };

    private static string Resource(string name)
    {
        // Resources are looked up by plain name; a missing one yields a null stream, the reader
        // constructor throws, and that request fails.
        using var s = typeof(MobileServer).Assembly.GetManifestResourceStream(name)!;
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }
    private static byte[] ResourceBytes(string name)
    {
        // Read from the assembly on every request, with no caching.
        using var s = typeof(MobileServer).Assembly.GetManifestResourceStream(name)!;
        using var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    /// <summary>
    /// Body of /db/close, begin, commit and rollback.
    /// </summary>
    public class SessionRequest
    {
        public string? Session { get; set; }
    }

    /// <summary>
    /// Body of /db/print; its three fields pass straight to Printer.PrintReceipt.
    /// </summary>
    public class PrintRequest
    {
        public long DocId { get; set; }
        public bool Copy { get; set; }
        public double Change { get; set; }
    }

    /// <summary>
    /// Body of /db/exec; each Args entry is a two-element JSON array, name first.
    /// </summary>
    public class ExecRequest
    {
        public string? Session { get; set; }
        public string? Sql { get; set; }
        public string? Mode { get; set; }
        public List<JsonElement[]>? Args { get; set; }
    }

    /// <summary>
    /// Dapper fills this by column name from the catalogue query, including the Quantity alias from
    /// Stock and the HasImage expression.
    /// </summary>
    public class CatalogRow
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        public double Price { get; set; }
        public string? Color { get; set; }
        public long? GroupId { get; set; }
        public bool IsService { get; set; }
        public string? Unit { get; set; }
        public bool IsPriceChangeAllowed { get; set; }
        public double Quantity { get; set; }
        public bool HasImage { get; set; }
    }

    public class LoginRequest
    {
        public string? Password { get; set; }
    }

    /// <summary>
    /// A null Price keeps the computed price, and a Discount of 0 means none; DiscountType is
    /// passed to the order item unchanged.
    /// </summary>
    public class SaleLine
    {
        public long ProductId { get; set; }
        public double Quantity { get; set; }
        public double? Price { get; set; }
        public double Discount { get; set; }
        public int DiscountType { get; set; }
        public string? Comment { get; set; }
    }

    public class PayLine
    {
        public long PaymentTypeId { get; set; }
        public double Amount { get; set; }
    }

    /// <summary>
    /// Shared by /api/quote and /api/sale; Payments and Print matter only to the sale.
    /// </summary>
    public class SaleRequest
    {
        public long? CustomerId { get; set; }
        public double Discount { get; set; }
        public int DiscountType { get; set; }
        public List<SaleLine>? Items { get; set; }
        public List<PayLine>? Payments { get; set; }
        public bool Print { get; set; }
    }
}

/*
 * Checks that this process can serve its own database to a network client, and that the discovery
 * responder can be restarted. The first test turns on network mode with a key and starts
 * MobileServer. It then binds Db to it as a remote client, sells an order paid in two parts, reads
 * the document back and opens a backup straight through SQLite. Its finally block unbinds Db,
 * stops the server and restores the three settings it changed. The second test counts first-chance
 * exceptions while two responder starts overlap.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using ObdeTec.Core;
using ObdeTec.Server;
using Xunit;

namespace ObdeTec.Tests;

/// <summary>This process's file is the main register, served by MobileServer; Db is bound to it as a client.</summary>
public class NetworkTests
{
    [Fact]
    public void ClientSellsOnTheMainAndTakesABackup()
    {
        int port = TestData.FreePort();
        var names = new[] { "Network.Enabled", "Network.Key", "Mobile.Port" };
        // The previous values are read with a null default so that the finally block can write
        // them back.
        var old = names.Select(n => Settings.Get(n, null!)).ToList();
        var backup = Path.Combine(TestData.Folder, "network-backup.db");
        try
        {
            Settings.Set("Network.Enabled", true);
            Settings.Set("Network.Key", "424242");
            Settings.Set("Mobile.Port", port);
            if (MobileServer.Enabled) MobileServer.Start();
            Assert.True(MobileServer.Running, MobileServer.LastError);
            var pid = Db.Insert("insert into Product(Name,Price) values('Net tea',12)");
            Db.Exec("insert into ProductTax(ProductId,TaxId) values(@pid,1)", new { pid });

            // A client built with a different key must fail on its first call, with the localized
            // Network.BadKey message.
            var wrong = new RemoteDb($"127.0.0.1:{port}", "111111");
            Assert.Equal(L.T("Network.BadKey"), Assert.Throws<InvalidOperationException>(() => wrong.Call("db/ping", new { })).Message);

            Db.UseRemote($"127.0.0.1:{port}", MobileServer.NetworkKey);
            var order = new Order { Number = Pos.NextOrderNumber() };
            order.Items.Add(new OrderItem { ProductId = pid, Product = Pos.ById(pid), Quantity = 2 });
            Pos.ApplyPricing(order, order.Items[0]);
            var types = Db.Query<PaymentType>("select * from PaymentType where Code in ('CASH','CARD') order by Id");
            // Worked example: 2 × 12 = 24, paid 10 + 14 = 24. Ordered by Id, CASH (Id 1 when
            // seeded) comes first and CARD second.
            var doc = Pos.CompleteSale(order, new List<PaymentLine> { new() { Type = types[0], Amount = 10 }, new() { Type = types[1], Amount = 14 } }, 0);

            var saved = DocumentService.Load(doc.Id)!;
            Assert.Equal((doc.Number, 24.0, true, order.Number), (saved.Number, saved.Total, saved.Paid, saved.OrderNumber));
            Assert.Equal(4.0, DocumentService.LoadItems(doc.Id).Single().TaxAmount);
            Assert.Equal(new[] { 10.0, 14.0 }, DocumentService.LoadPayments(doc.Id).Select(p => p.Amount));
            // No Stock row was inserted for this product, so selling 2 brings its stock to -2.
            Assert.Equal(-2.0, Pos.StockOf(pid));

            Db.Backup(backup);
            // Pooling is off, so the backup file is released when this connection is disposed.
            using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = backup, Pooling = false }.ToString());
            Assert.Equal(doc.Number, c.ExecuteScalar<string>("select Number from Document where Id=@Id", new { doc.Id }));
        }
        finally
        {
            // Passing nulls unbinds Db from the remote server before the settings are restored.
            Db.UseRemote(null!, null!);
            MobileServer.Stop();
            for (int i = 0; i < names.Length; i++) Settings.Set(names[i], old[i]);
        }
    }

    [Fact]
    public void DiscoveryResponderStartedAgainEndsTheEarlierLoop()
    {
        Discovery.StartResponder();
        Discovery.StartResponder();
        int thrown = 0;
        // Counts first-chance exceptions from every thread during the half-second wait after the
        // second start.
        EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs> count = (_, _) => Interlocked.Increment(ref thrown);
        AppDomain.CurrentDomain.FirstChanceException += count;
        Thread.Sleep(500);
        AppDomain.CurrentDomain.FirstChanceException -= count;
        Discovery.StopResponder();
        // The earlier loop, left on its closed socket, would throw again and again.
        Assert.True(thrown < 50, thrown + " exceptions in half a second");
    }
}

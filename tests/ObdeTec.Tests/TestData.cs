using System.Runtime.CompilerServices;
using ObdeTec.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ObdeTec.Tests;

/// <summary>Db and Settings are static: every test of this run shares one fresh data folder.</summary>
public static class TestData
{
    /// <summary>Users right after the first start, before any test adds its own.</summary>
    public static long UsersAtStart;
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "obdetec-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("TODOS_DATA", Folder);
        Db.Init();
        UsersAtStart = Db.Scalar<long>("select count(*) from User");
    }

    /// <summary>A port on 127.0.0.1 that nothing listens on now.</summary>
    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }
}

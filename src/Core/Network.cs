/*
 * Keeps this machine's settings as string pairs in a JSON file, loaded on first use and rewritten
 * in full on every Set. On a main register, Set also republishes the shared look keys into the
 * AppProperty table, and a client copies that set back into its own file with TakeLook. Net.Mode
 * decides which role applies, and BecomeClient and BecomeMain change it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace ObdeTec.Core;

/// <summary>
/// Local settings file (this machine only — <see cref="Db.DataFolder"/>/this-pc.json):
/// printers, customer display, app port, network mode.
/// </summary>
public static class Network
{
    /// <summary>
    /// Stays null until Load runs; TryGet, Set and PublishLook load it on first use.
    /// </summary>
    static ConcurrentDictionary<string, string>? _local;

    static string FilePath => Path.Combine(Db.DataFolder, "this-pc.json");

    public static void Load()
    {
        try
        {
            // A missing file gives empty settings, and so does unreadable or invalid JSON, which
            // the next Save then overwrites.
            _local = File.Exists(FilePath)
                ? new(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new())
                : new();
        }
        catch { _local = new ConcurrentDictionary<string, string>(); }
    }

    static void Save()
    {
        // Errors are ignored, so a failed write leaves the new value in memory only.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(_local!.ToDictionary(k => k.Key, k => k.Value), new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }

    public static bool TryGet(string name, out string value)
    {
        if (_local == null) Load();
        return _local!.TryGetValue(name, out value!);
    }

    public static void Set(string name, string value)
    {
        if (_local == null) Load();
        _local![name] = value;
        Save();
        // On a main register, a change to the look is published for the clients.
        if (IsLookKey(name) && !IsClient) PublishLook();
    }

    /// <summary>Shared look — everything except this register's hardware and identity.</summary>
    static bool IsLookKey(string name)
        => (name.StartsWith("Btn.") || name.StartsWith("Print.") || name.StartsWith("Scale.") || name.StartsWith("CustomerDisplay.")
            || name is "Theme" or "Language" or "Order.TileWidth" or "FullScreen")
           && name is not ("Print.ReceiptPrinter" or "Print.KitchenPrinter" or "Print.UseMainPrinter"
            or "CustomerDisplay.Enabled" or "CustomerDisplay.Screen");

    /// <summary>Main register: store the look in the database where clients can read it.</summary>
    public static void PublishLook()
    {
        if (_local == null) Load();
        try
        {
            // Every publish writes the whole current look set, not only the key that changed.
            var json = JsonSerializer.Serialize(_local!.Where(k => IsLookKey(k.Key))
                .ToDictionary(k => k.Key, k => k.Value));
            Db.Exec("insert or replace into AppProperty(Name,Value) values('Shared.Look',@json)",
                new { json });
        }
        catch { }
    }

    /// <summary>Client: take the main register's look onto this machine.</summary>
    public static void TakeLook()
    {
        if (!IsClient) return;
        try
        {
            var json = Db.Scalar<string>("select Value from AppProperty where Name='Shared.Look'");
            if (!string.IsNullOrEmpty(json))
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new())
                    _local![kv.Key] = kv.Value;
            Save();
        }
        catch { }
    }

    /// <summary>This register's own settings — never carried by the database sync.</summary>
    public static bool IsLocalKey(string name)
        => name.StartsWith("Print.") || name.StartsWith("CustomerDisplay.") || name.StartsWith("Scale.")
        || name.StartsWith("Net.") || name.StartsWith("Btn.")
        || name is "FullScreen" or "CashRegisterName" or "Language" or "Theme" or "Order.TileWidth" or "Backup.Folder";

    /// <summary>
    /// Any Net.Mode other than exactly "client", including no value at all, means a main register.
    /// </summary>
    public static bool IsClient => TryGet("Net.Mode", out var m) && m == "client";
    public static string Server => TryGet("Net.Server", out var v) ? v : "";
    public static string Key => TryGet("Net.Key", out var v) ? v : "";

    public static void BecomeClient(string server, string key)
    {
        Set("Net.Server", server.Trim());
        Set("Net.Key", key.Trim());
        // Net.Mode is set last, so the register becomes a client only after Server and Key are
        // stored.
        Set("Net.Mode", "client");
    }

    public static void BecomeMain() => Set("Net.Mode", "main");
}

/*
 * Application settings kept as text. Most are read from the AppProperty table into a process-wide
 * cache on first access, and writes go to both the cache and the table. Keys that Network treats
 * as local are read from and written to Network instead, and never touch the table. The typed
 * getters parse the stored text. ButtonOn decides which workspace buttons show, using a stored
 * value or a built-in default.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace ObdeTec.Core
{
    public static class Settings
    {
        private static ConcurrentDictionary<string, string>? _cache;

        private static void Load(bool reload = false)
        {
            // The table is loaded only while the cache is null, or to replace it on a reload, so
            // the cache is never null again once loaded. Null values are stored as "", so a key
            // present with no value reads as empty text.
            if (reload || _cache == null) _cache = new ConcurrentDictionary<string, string>(
                Db.Query<(string Name, string? Value)>("select Name, Value from AppProperty")
                  .Select(x => new System.Collections.Generic.KeyValuePair<string, string>(x.Name, x.Value ?? "")));
        }

        public static string Get(string name, string def = "")
        {
            // Local keys return here without touching the database; a local entry that is missing
            // or whose value is null yields the default.
            if (Network.IsLocalKey(name)) return Network.TryGet(name, out var local) ? local ?? def : def;
            Load();
            return _cache!.TryGetValue(name, out var v) && v != null ? v : def;
        }

        public static bool GetBool(string name, bool def = false)
        {
            // Passing null as the default lets a missing key be told apart from a stored one. A
            // key stored as "" still reads as false, not as def.
            var v = Get(name, null!);
            return v is null ? def : v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public static double GetDouble(string name, double def = 0)
            => double.TryParse(Get(name, null!), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : def;

        /// <summary>
        /// Parsed with the current culture, while GetDouble always uses the invariant culture.
        /// </summary>
        public static int GetInt(string name, int def = 0)
            => int.TryParse(Get(name, null!), out var i) ? i : def;

        public static void Set(string name, object? value)
        {
            Load();
            // Bools are written as "1"/"0" to match GetBool. Doubles use a "." decimal point so
            // GetDouble reads them back unchanged.
            string s = value switch
            {
                bool b => b ? "1" : "0",
                double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
                null => "",
                _ => value.ToString()!
            };
            if (Network.IsLocalKey(name)) { Network.Set(name, s); return; }
            _cache![name] = s;
            // An upsert keyed on Name, so this relies on Name being unique in AppProperty.
            Db.Exec("insert into AppProperty(Name,Value) values(@name,@s) on conflict(Name) do update set Value=excluded.Value", new { name, s });
        }

        /// <summary>
        /// Replaces the cache with a fresh read at once, picking up changes written by other clients.
        /// </summary>
        public static void Reload() => Load(reload: true);

        /// <summary>Workspace buttons: the default applies unless set in Settings > Buttons.
        /// Payment methods default on only for Cash and Cheque.</summary>
        public static bool ButtonOn(string key)
        {
            var raw = Get("Btn." + key, null!);
            if (raw != null) return raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase);
            // Payment buttons use the form "Pay.<id>". "Pay.3" is on by default only if
            // PaymentType 3 has the code CASH or CHEQUE. A suffix that is not a number falls
            // through to the list below and comes out off.
            if (key.StartsWith("Pay."))
            {
                var s = key[4..];
                if (long.TryParse(s, out var pid))
                {
                    var code = Db.Scalar<string>("select Code from PaymentType where Id=@id", new { id = pid });
                    return code == "CASH" || code == "CHEQUE";
                }
            }
            return key is "New" or "Refund" or "Tables" or "Delete" or "Discount" or "Quantity" or "Comment" or "Void" or "Lock" or "OpenSales";
        }

        public static string Currency => Get("Currency", "DH");
        public static int Decimals => GetInt("Decimals", 2);
        public static bool PricesIncludeTax => GetBool("PricesIncludeTax", true);
        public static string CashRegisterName => Get("CashRegisterName", "POS 1");
    }
}

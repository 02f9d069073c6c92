/*
 * Creates and verifies ECDSA-signed activation keys, written in a custom Base32 with dashes, that
 * carry a version byte, a six-byte device code, an expiry day and an issue day counted from Epoch.
 * Check gathers several time witnesses: last-seen stamps in settings and the registry, the newest
 * document date, the build and stamp dates, the key's issue date and an optional web Date header
 * fetched in the background. It uses them to detect a clock moved back, then rates the stored key
 * or the trial. Activate validates a key before saving it to both settings and the registry, which
 * Check and MinimumDate later read through StoredKey.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ObdeTec.Core;

// مفاتيح تفعيل بالسر المقسوم: المفتاح العمومي مضمّن في الكود (لا يمكن
// استخراج المفتاح الخاص منه)، والمفتاح الخاص بيد المؤلف فقط.
// كل مفتاح يحمل بصمة الجهاز + تاريخ الانتهاء + تاريخ الإصدار، ومُوَقَّع.
// Activation keys use a split secret: the public key is embedded in the code
// (cannot derive the private key from it); only the author holds the private
// key. Each key carries the device fingerprint + expiry + issue date, signed.
public static class License
{
    /// <summary>
    /// SubjectPublicKeyInfo in Base64, imported by Read, ExeIsGenuine and VerifyStamp; it can only
    /// verify, so Create needs the matching PKCS#8 private key passed in.
    /// </summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEKE8NnzAWOqENE2H9AUdtG9mpfsQt1F"
      + "AUthn4yk/8ff7i8N2eVKhw0HKJSJ8RMZijHTGXTXmQqRqoYprz05SV/g==";

    public const bool Enforced = true;
    public const int TrialDays = 7;
    public const string VendorPhone = "06 00 00 00 00";
    public const string VendorWhatsApp = "212600000000";

    /// <summary>
    /// Expiry day value meaning no expiry; Create caps real expiry days at 65534 so they never
    /// equal it.
    /// </summary>
    private const ushort Unlimited = 0xFFFF;
    /// <summary>
    /// 32 symbols, one per 5-bit group, without I, O, 0 and 1; Decode drops any character not
    /// listed here.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// Day zero for the two-byte expiry and issue counts, so 65534 days past it is the latest date
    /// a key can hold.
    /// </summary>
    private static readonly DateTime Epoch = new DateTime(2024, 1, 1);

    private static string? _machine;
    /// <summary>
    /// Web time and the local time it was fetched at; Check adds the local time elapsed since then
    /// to _netNow to estimate the current real time.
    /// </summary>
    private static DateTime? _netNow;
    private static DateTime _netFetchedAt;

    public static string MachineCode => _machine ??= ComputeMachineCode();

    /// <summary>
    /// Hashes the Windows MachineGuid from the 64-bit registry view, or the computer name when that
    /// can't be read, and keeps the first 6 bytes as 12 hex digits.
    /// </summary>
    private static string ComputeMachineCode()
    {
        string? guid = null;
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = k?.GetValue("MachineGuid") as string;     // ثابت ولا يُعاد تعيينه
        }
        catch { }
        guid ??= Environment.MachineName;
        // Upper-casing makes the same GUID in any letter case give the same code.
        var h = SHA256.HashData(Encoding.UTF8.GetBytes("OBDETEC|" + guid.ToUpperInvariant()));
        return FormatMachine(h.AsSpan(0, 6).ToArray());
    }

    /// <summary>
    /// Six bytes give 12 uppercase hex digits in three groups of four, e.g. 1A2B-3C4D-5E6F.
    /// </summary>
    private static string FormatMachine(byte[] b)
    {
        var hex = Convert.ToHexString(b);
        return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}";
    }

    /// <summary>
    /// Inverse of FormatMachine; Convert.FromHexString throws on odd length or non-hex text, and
    /// Create lets that propagate.
    /// </summary>
    private static byte[] ParseMachine(string code) =>
        Convert.FromHexString(code.Replace("-", "").Trim());

    // ترميز Base32 بأبجدية مخصصة، مجموعات من خمسة أحرف
    public static string Encode(byte[] data)
    {
        // Bytes are shifted into buffer most significant bit first, and each full 5-bit group
        // becomes one symbol; only the low bits are masked out, so the older high bits don't
        // matter. 75 bytes (600 bits) give exactly 120 symbols.
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        // Leftover bits are padded on the right with zeros to form one last symbol.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        var s = sb.ToString();
        // Groups of five joined by dashes; 120 symbols become 24 groups, and a shorter tail stays
        // short.
        return string.Join("-", Enumerable.Range(0, (s.Length + 4) / 5)
            .Select(i => s.Substring(i * 5, Math.Min(5, s.Length - i * 5))));
    }

    public static byte[] Decode(string key)
    {
        // Upper-casing and filtering let users type dashes, spaces or lower case.
        var s = new string((key ?? "").ToUpperInvariant()
            .Where(c => Alphabet.Contains(c)).ToArray());
        var outBytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in s)
        {
            buffer = (buffer << 5) | Alphabet.IndexOf(c);
            bits += 5;
            // One byte is emitted each time 8 bits are buffered; trailing bits under 8, such as
            // Encode's padding, are dropped, so 120 symbols yield exactly 75 bytes.
            if (bits >= 8)
            {
                outBytes.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }
        return outBytes.ToArray();
    }

    // ───── إصدار المفتاح (للمؤلف فقط) : بصمة الجهاز + الانتهاء + تاريخ اليوم ─────
    public static string Create(string privateKeyBase64, string machineCode, DateTime? expiry)
    {
        // Layout: byte 0 version, bytes 1–6 device code, 7–8 expiry day, 9–10 issue day, written
        // by BitConverter in the same byte order Read uses.
        byte[] payload = new byte[11];
        payload[0] = 1;                                            // الإصدار
        ParseMachine(machineCode).CopyTo(payload, 1);
        ushort exp = expiry == null ? Unlimited
            : (ushort)Math.Clamp((expiry.Value.Date - Epoch).TotalDays, 0, 65534);
        BitConverter.GetBytes(exp).CopyTo(payload, 7);
        // The issue day comes from the signer's clock at creation and, being signed, later serves
        // as a lower bound for the current date in Check and Activate.
        BitConverter.GetBytes((ushort)Math.Clamp((DateTime.Today - Epoch).TotalDays, 0, 65534))
            .CopyTo(payload, 9);                                   // تاريخ الإصدار الثابت
        using var priv = ECDsa.Create();
        priv.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
        // SignData returns the fixed-length IEEE P1363 form, and Read expects 64 bytes of it,
        // giving 75 bytes in all.
        var sig = priv.SignData(payload, HashAlgorithmName.SHA256);
        return Encode(payload.Concat(sig).ToArray());
    }

    // يفكّ المفتاح ويتحقق منه: (بصمة الجهاز، الانتهاء)
    public static (string Machine, DateTime? Expiry)? Read(string key, string? publicKeyBase64 = null)
    {
        try
        {
            var raw = Decode(key);
            // Rejects input shorter than payload plus signature, or with another version; bytes
            // after the 75th are ignored.
            if (raw.Length < 11 + 64 || raw[0] != 1) return null;
            var payload = raw[..11];
            var sig = raw[11..75];
            using var pub = ECDsa.Create();
            // Falls back to the embedded PublicKey when no key is passed.
            pub.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64 ?? PublicKey), out _);
            if (!pub.VerifyData(payload, sig, HashAlgorithmName.SHA256)) return null;
            ushort exp = BitConverter.ToUInt16(payload, 7);
            // Malformed text or key material throws, and the catch turns that into null.
            return (FormatMachine(payload[1..7]),
                    exp == Unlimited ? (DateTime?)null : Epoch.AddDays(exp));
        }
        catch { return null; }
    }

    // تاريخ إصدار المفتاح (مُوقَّع، لا يُعدَّل)
    public static DateTime? IssuedOf(string key)
    {
        // Verifies first, so an altered key yields no date, then decodes again to read bytes 9–10.
        if (Read(key) is null) return null;
        var raw = Decode(key);
        return Epoch.AddDays(BitConverter.ToUInt16(raw, 9));
    }

    // تاريخ بناء البرنامج الفعلي (مُدرَج في الملف من الباني)
    public static DateTime? BuildDate => Assembly.GetExecutingAssembly()
        .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .OfType<AssemblyMetadataAttribute>()
        .Where(a => a.Key == "BuildDate")
        .Select(a => ParseDate(a.Value))
        .FirstOrDefault(d => d.HasValue);

    // طابع البناء الموقَّع (todos.stamp): التاريخ|التوقيع
    public static DateTime? StampDate
    {
        get
        {
            try
            {
                // Expects date|signature beside the executable; a missing, malformed or unreadable
                // file, or a bad signature, gives null.
                var f = Path.Combine(AppContext.BaseDirectory, "todos.stamp");
                if (!File.Exists(f)) return null;
                var parts = File.ReadAllText(f).Trim().Split('|');
                if (parts.Length != 2 || !VerifyStamp(parts[0], parts[1])) return null;
                return ParseDate(parts[0]);
            }
            catch { return null; }
        }
    }

    // يتحقق من بصمة الملف التنفيذي الموقَّعة (todos.sign): البصمة|التوقيع
    public static bool ExeIsGenuine()
    {
        try
        {
            var exe = Environment.ProcessPath;                          // مسار الملف التنفيذي
            var f = Path.Combine(AppContext.BaseDirectory, "todos.sign");
            if (exe is null || !File.Exists(f)) return false;
            var parts = File.ReadAllText(f).Trim().Split('|');
            if (parts.Length != 2) return false;
            string hash;
            using (var fs = File.OpenRead(exe)) hash = Convert.ToHexString(SHA256.HashData(fs));
            if (!string.Equals(hash, parts[0], StringComparison.OrdinalIgnoreCase)) return false;
            using var pub = ECDsa.Create();
            pub.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            return pub.VerifyData(Encoding.UTF8.GetBytes("TODOS-EXE|" + parts[0]),
                                  Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    public static bool VerifyStamp(string date, string signatureBase64)
    {
        try
        {
            using var pub = ECDsa.Create();
            pub.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // The signature covers the date string exactly as written in the file.
            return pub.VerifyData(Encoding.UTF8.GetBytes("TODOS-STAMP|" + date),
                                  Convert.FromBase64String(signatureBase64),
                                  HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    // أحدث شاهد زمني (تاريخ البناء + ختم todos.stamp + تاريخ مفتاح التفعيل
    // المُوقَّع): لا يمكن أن يسبقه وقت صحيح.
    public static DateTime MinimumDate()
    {
        // Latest of the build date, stamp date and stored key's issue date; with none available,
        // DefaultIfEmpty yields DateTime.MinValue.
        var all = new List<DateTime?> { BuildDate, StampDate };
        string? key = StoredKey;
        if (!string.IsNullOrWhiteSpace(key)) all.Add(IssuedOf(key));
        return all.Where(d => d.HasValue).Select(d => d!.Value).DefaultIfEmpty(DateTime.MinValue).Max();
    }

    // ───── العدادات: الإعدادات + بصمات في السجل (قرينة مزدوجة) ─────
    private const string Stamp = "yyyy-MM-dd HH:mm:ss";
    private static string RegPath => Environment.GetEnvironmentVariable("TODOS_DATA") is null
        ? @"Software\ObdeTec" : @"Software\ObdeTec\Test";
    private static string? Reg(string name)
    {
        // Registry failures are swallowed: reads give null and writes are skipped, so settings
        // alone may hold a value.
        try { using var k = Registry.CurrentUser.OpenSubKey(RegPath); return k?.GetValue(name) as string; }
        catch { return null; }
    }
    private static void SetReg(string name, string value)
    {
        try { using var k = Registry.CurrentUser.CreateSubKey(RegPath); k.SetValue(name, value); }
        catch { }
    }
    /// <summary>
    /// Invariant culture; null or unparsable text gives null.
    /// </summary>
    private static DateTime? ParseDate(string? s) =>
        DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : (DateTime?)null;
    public static string? StoredKey =>
        Settings.Get("License.Key", null!) ?? Reg("Key");

    // ───── الوقت الموثق: رأس Date لخوادم عالمية، يُجلب في الخلفية ─────
    public static void RefreshInternetTime()
    {
        // Fire-and-forget; sites are tried in order with a five-second timeout each, and the first
        // HEAD reply with a Date header sets the web time.
        _ = Task.Run(async () =>
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            string[] urls = { "https://www.google.com", "https://www.microsoft.com",
                              "https://www.cloudflare.com" };
            foreach (var u in urls)
            {
                try
                {
                    using var resp = await http.SendAsync(
                        new HttpRequestMessage(HttpMethod.Head, u));
                    if (resp.Headers.Date is { } d)
                    {
                        // The Date header is UTC, so it is converted to local time for comparison
                        // with DateTime.Now.
                        _netNow = d.LocalDateTime;
                        _netFetchedAt = DateTime.Now;
                        return;
                    }
                }
                catch { }
            }
        });
    }

    // ───── المعلومات الحالية ─────
    public record Info(State State, DateTime? Expiry, int DaysLeft, bool IsUnlimited);
    public enum State { Valid, Trial, TrialExpired, Expired, WrongMachine, Invalid, ClockTampered }

    public static Info Check()
    {
        var now = DateTime.Now;
        // Witnesses of the latest time already seen: last-seen stamps from settings and the
        // registry, plus the newest document date.
        var lastSeen = new List<DateTime?> {
            ParseDate(Settings.Get("License.LastSeen")), ParseDate(Reg("LastSeen")) }
            .Where(d => d.HasValue).Select(d => d!.Value).ToList();
        try
        {
            // آخر قيد في قاعدة البيانات شاهد زمني إضافي
            string? max = Db.Scalar<string>("select max(DateCreated) from Document");
            if (max != null && ParseDate(max) is DateTime dm) lastSeen.Add(dm);
        }
        catch { }
        // With no witness, the seal is now itself, so a first run never flags tampering here.
        var sealed_ = lastSeen.DefaultIfEmpty(now).Max();
        // Three hours of slack: last seen at 10:00 flags a current time of 06:59 but not 07:00.
        if (now < sealed_.AddHours(-3))                 // تراجع الساعة
            return new Info(State.ClockTampered, null, 0, false);

        // الوقت قبل أحدث شاهد زمني للبناء
        var floor = MinimumDate();
        // One day of slack below the floor: a floor of 2024-05-10 flags any date before
        // 2024-05-09.
        if (now.Date < floor.Date.AddDays(-1))
            return new Info(State.ClockTampered, null, 0, false);
        // Raising the seal to the floor keeps day counting from starting before the newest signed
        // date.
        if (floor > sealed_) sealed_ = floor;

        // توقيت الإنترنت: فرق يتجاوز 26 ساعة يُعدّ تلاعباً بالساعة
        if (_netNow is { } net)
        {
            // Example: web time 12:00 fetched 1 hour ago gives 13:00, so a local time of 15:30 the
            // next day is 26.5 hours off and flagged.
            var trusted = net + (now - _netFetchedAt);
            if (Math.Abs((now - trusted).TotalHours) > 26)
                return new Info(State.ClockTampered, null, 0, false);
        }

        // Stamps only move forward, except that a missing settings stamp is rewritten even when
        // now is behind the seal.
        if (now > sealed_ || Settings.Get("License.LastSeen", null!) is null)
        {
            Settings.Set("License.LastSeen", now.ToString(Stamp));
            SetReg("LastSeen", now.ToString(Stamp));
        }
        // Days count from the later of now and the seal, so moving the clock back within the slack
        // can't add time left.
        var today = (now > sealed_ ? now : sealed_).Date;

        var key = StoredKey;
        // A stored key decides the state; the trial is reached only when none is stored.
        if (!string.IsNullOrWhiteSpace(key))
        {
            var r = Read(key);
            if (r is null) return new Info(State.Invalid, null, 0, false);
            if (r.Value.Machine != MachineCode) return new Info(State.WrongMachine, r.Value.Expiry, 0, false);
            if (r.Value.Expiry is null) return new Info(State.Valid, null, int.MaxValue, true);
            // Whole days to expiry: on the expiry day left is 0 and still Valid, and the next day
            // -1 is Expired.
            int left = (int)(r.Value.Expiry.Value.Date - today).TotalDays;
            return new Info(left >= 0 ? State.Valid : State.Expired, r.Value.Expiry, left, false);
        }
        // تجربة: أقدم بداية مسجلة
        var starts = new List<DateTime?> { ParseDate(Settings.Get("License.TrialStart")),
                                           ParseDate(Reg("TrialStart")) }
            .Where(d => d.HasValue).Select(d => d!.Value).ToList();
        // The earliest start from either store is written back to both, so deleting one copy
        // doesn't restart the trial.
        var start = starts.Count > 0 ? starts.Min() : today;
        Settings.Set("License.TrialStart", start.ToString("yyyy-MM-dd"));
        SetReg("TrialStart", start.ToString("yyyy-MM-dd"));
        var end = start.AddDays(TrialDays);
        // Start 2024-03-01 gives end 2024-03-08; on 03-08 d2 is 0 and still Trial, and on 03-09 it
        // is TrialExpired.
        int d2 = (int)(end - today).TotalDays;
        return new Info(d2 >= 0 ? State.Trial : State.TrialExpired, end, d2, false);
    }

    /// <summary>
    /// Only Valid and Trial allow use; every other state blocks it.
    /// </summary>
    public static bool IsUsable(Info i) => i.State is State.Valid or State.Trial;

    // تفعيل بمفتاح
    public static string? Activate(string key)
    {
        // Checks run in order and the first failure returns its translated message; null means the
        // key was saved.
        var r = Read(key);
        if (r is null) return L.T("License.BadKey");
        if (r.Value.Machine != MachineCode) return L.T("License.OtherMachine");
        if (r.Value.Expiry is { } e && e.Date < DateTime.Today) return L.T("License.KeyExpired");
        // Refuses a key when today is more than a day before its signed issue date.
        if (IssuedOf(key) is { } iss && DateTime.Today < iss.AddDays(-1)) return L.T("License.Clock");
        // Saved trimmed to both settings and the registry, the places StoredKey reads.
        var k = key.Trim();
        Settings.Set("License.Key", k);
        SetReg("Key", k);
        return null;
    }

    /// <summary>
    /// Valid with a date and Expired read Expiry, which Check always sets for those states.
    /// </summary>
    public static string Describe(Info i) => i.State switch
    {
        State.Valid => i.IsUnlimited ? L.T("License.Unlimited")
            : L.T("License.ValidUntil", Fmt.Day(i.Expiry!.Value), i.DaysLeft),
        State.Trial => L.T("License.TrialLeft", i.DaysLeft),
        State.TrialExpired => L.T("License.TrialExpired"),
        State.Expired => L.T("License.Expired", Fmt.Day(i.Expiry!.Value)),
        State.WrongMachine => L.T("License.OtherMachine"),
        State.ClockTampered => L.T("License.Clock"),
        _ => L.T("License.BadKey")
    };
}

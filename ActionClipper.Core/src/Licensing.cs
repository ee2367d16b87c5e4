using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ActionClipper;

/// <summary>Result of a licence evaluation: the state, days left in trial, and the stored key.</summary>
public sealed class LicenseStatus
{
    public LicenseState State { get; set; }
    /// <summary>Days left in the trial (only meaningful in the Trial state).</summary>
    public int TrialDaysLeft { get; set; }
    public string Key { get; set; } = "";
}

/// <summary>
/// Licence enforcement: a 14-day trial, activation via LemonSqueezy's public licence API,
/// light offline re-validation (21-day grace), and Velbezo Display hardware recognition.
/// </summary>
public static class Licensing
{
    public const int TrialDays = 14;
    public const string BuyUrl = "https://store.example/checkout/buy/YOUR_CHECKOUT_ID";

    // Only keys issued by this store and for this product are accepted.
    private static readonly long[] AllowedStoreIds = { 379199 };
    private static readonly long[] AllowedProductIds = { 1121957 };

    private const int OfflineGraceDays = 21;
    private const string VelbezoVendor = "DVL"; // PnP vendor ID for Velbezo displays
    // ACTIONCLIPPER_LICENSE_API points the calls at another server, such as the stand-in in stubs/.
    private static string Api => Environment.GetEnvironmentVariable("ACTIONCLIPPER_LICENSE_API") ?? "https://api.lemonsqueezy.com/v1/licenses";
    private const string RegPath = @"Software\Velbezo\ActionClipper"; // survives reinstalling

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly object Gate = new();

    // The hardware check queries WMI, so cache it for a couple of minutes.
    private static DateTime _hwCheckedUtc = DateTime.MinValue;
    private static bool _onVelbezo;

    private static string FilePath => Path.Combine(Store.RootDir, "license.json");

    /// <summary>
    /// A missing or unreadable file, or one with bad JSON, yields an empty Data, so Evaluate falls
    /// through to the trial.
    /// </summary>
    private static Data Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new Data();
        }
        catch { }
        return new Data();
    }

    private static void Save(Data d)
    {
        try
        {
            Directory.CreateDirectory(Store.RootDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    // The trial start is anchored to more than this file. license.json can be deleted to reset
    // the trial, so a copy also goes in the registry. The earlier of the two wins, and each is
    // restored from the other when missing, so deleting license.json buys no extra time.
    // Not hardened against a determined user.
    private static DateTime EnsureTrialStart(Data d)
    {
        DateTime? reg = null;
        try
        {
            if (Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath)?.GetValue("t") is string s
                && long.TryParse(s, out var ticks))
                reg = new DateTime(ticks, DateTimeKind.Utc);
        }
        catch { }

        DateTime start;
        // When only one of the two records exists, that one is used. When both exist, the earlier
        // one wins, so the trial can only get shorter.
        if (d.TrialStartUtc is null || reg is null)            // no file record, or no registry copy
            start = d.TrialStartUtc ?? reg ?? DateTime.UtcNow; // whichever exists, otherwise first run
        else
            start = d.TrialStartUtc < reg.Value ? d.TrialStartUtc.Value : reg.Value;

        // Each copy is written back only when it differs, so a missing copy is restored from the
        // other one.
        if (d.TrialStartUtc != start) { d.TrialStartUtc = start; Save(d); }
        if (reg != start)
        {
            try { Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath)?.SetValue("t", start.Ticks.ToString()); }
            catch { }
        }
        return start;
    }

    // ---- public API ----

    public static LicenseStatus Evaluate()
    {
        // The hardware check runs before the lock and before the file is read, so a Velbezo
        // display always reports Licensed, whatever key state is stored.
        if (OnVelbezoDisplay())
            return new LicenseStatus { State = LicenseState.Licensed, Key = "Velbezo display" };

        lock (Gate)
        {
            var d = Load();
            // A stored key counts only when all three checks pass: its status is not expired or
            // disabled, it has no expiry or an expiry still in the future, and it was validated
            // online within the last 21 days. A key that was never validated (LastValidUtc null)
            // passes the grace check.
            if (!string.IsNullOrEmpty(d.Key) && d.Status != "expired" && d.Status != "disabled"
                && (d.ExpiresAtUtc is null || d.ExpiresAtUtc > DateTime.UtcNow)
                && (d.LastValidUtc is null || (DateTime.UtcNow - d.LastValidUtc.Value).TotalDays < OfflineGraceDays))
            {
                return new LicenseStatus { State = LicenseState.Licensed, Key = d.Key };
            }

            // Trial — anchored to the registry as well, so removing license.json doesn't extend it.
            var start = EnsureTrialStart(d);
            // Whole elapsed days are subtracted. For example, 3.9 days after the start gives 14 -
            // 3 = 11, and on day 14.0 the result is 0, which means Expired.
            var left = TrialDays - (int)Math.Floor((DateTime.UtcNow - start).TotalDays);
            return left > 0
                ? new LicenseStatus { State = LicenseState.Trial, TrialDaysLeft = left }
                : new LicenseStatus { State = LicenseState.Expired };
        }
    }

    /// <summary>Activate a key against LemonSqueezy. Returns (success, whatHappened).</summary>
    public static async Task<(bool ok, string message)> ActivateAsync(string key)
    {
        key = (key ?? "").Trim();
        if (key.Length == 0) return (false, "Enter a license key.");

        try
        {
            using var resp = await Http.PostAsync(Api + "/activate", Form(
                ("license_key", key),
                ("instance_name", Environment.MachineName)));
            // The body is parsed whatever the HTTP status code, because error responses also carry
            // JSON with an "error" field.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;

            bool activated = root.TryGetProperty("activated", out var a) && a.GetBoolean();
            if (!activated)
                return (false, ErrorOf(root) ?? "That key could not be activated — check it, or it may have reached its device limit.");

            // The product is checked only after the server has activated the key, so a key for
            // another product still uses up an activation before it is refused here.
            if (!ProductMatches(root))
                return (false, "That key isn't for Action Clipper.");

            var d = Load();
            d.Key = key;
            d.InstanceId = root.GetProperty("instance").GetProperty("id").GetString();
            d.LastValidUtc = DateTime.UtcNow;
            d.Status = StatusOf(root);
            d.ExpiresAtUtc = ExpiresOf(root);
            // Data is loaded outside the lock and saved inside it. A concurrent writer between
            // those two steps can be overwritten.
            lock (Gate) Save(d);
            return (true, "Activated — thank you!");
        }
        catch (Exception e)
        {
            return (false, "Couldn't reach the licensing server — check your connection and try again.\n(" + e.Message + ")");
        }
    }

    /// <summary>Background re-validation; updates status / grace timestamp. Silent on network errors.</summary>
    public static async Task RevalidateInBackgroundAsync()
    {
        Data d;
        lock (Gate) d = Load();
        if (string.IsNullOrEmpty(d.Key)) return;

        try
        {
            using var resp = await Http.PostAsync(Api + "/validate", Form(
                ("license_key", d.Key),
                ("instance_id", d.InstanceId ?? "")));
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;

            bool valid = root.TryGetProperty("valid", out var v) && v.GetBoolean();
            lock (Gate)
            {
                // The file is re-read under the lock after the network call, so changes made while
                // awaiting are kept and only these fields are updated.
                var cur = Load();
                if (valid)
                {
                    cur.LastValidUtc = DateTime.UtcNow;
                    cur.Status = StatusOf(root) ?? "active";
                    cur.ExpiresAtUtc = ExpiresOf(root);
                }
                else
                {
                    // An invalid answer only changes Status. LastValidUtc stays as it was, and the
                    // key remains in the file.
                    cur.Status = StatusOf(root) ?? "expired"; // reverts to trial/expired on next Evaluate
                }
                Save(cur);
            }
        }
        catch { /* offline — keep using last-known-good state */ }
    }

    /// <summary>Release this machine's activation when the user removes their key, so it frees a seat.</summary>
    public static async Task DeactivateAsync()
    {
        Data d;
        lock (Gate) d = Load();
        if (string.IsNullOrEmpty(d.Key) || string.IsNullOrEmpty(d.InstanceId)) return;

        try
        {
            using var resp = await Http.PostAsync(Api + "/deactivate", Form(
                ("license_key", d.Key),
                ("instance_id", d.InstanceId)));
            // The response isn't evaluated.
        }
        catch { /* offline — nothing else we can do */ }

        // Wipe the key either way. Keep the trial start so the pre-licence evaluation period
        // isn't silently reset by this.
        lock (Gate) Save(new Data { TrialStartUtc = Load().TrialStartUtc });
    }

    /// <summary>
    /// True when a Velbezo display is connected. The result is cached for two minutes.
    /// </summary>
    public static bool OnVelbezoDisplay()
    {
        // The cache fields are read and written without the lock. Concurrent callers can each run
        // detection, but each of them only stores a plain bool and a timestamp.
        if ((DateTime.UtcNow - _hwCheckedUtc).TotalMinutes < 2) return _onVelbezo;
        _onVelbezo = DetectVelbezo();
        _hwCheckedUtc = DateTime.UtcNow;
        return _onVelbezo;
    }

    private static bool DetectVelbezo()
    {
        try
        {
            return new WindowsDisplayEnumerator().EnumerateDisplays()
                .Any((d) => string.Equals(d.ManufacturerId, VelbezoVendor, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    // ---- HTTP helpers ----

    private static FormUrlEncodedContent Form(params (string, string)[] kv)
    {
        var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
        foreach (var (k, v) in kv) list.Add(new(k, v));
        return new FormUrlEncodedContent(list);
    }

    private static string? ErrorOf(JsonElement r) =>
        r.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    private static string? StatusOf(JsonElement r) =>
        r.TryGetProperty("license_key", out var lk) && lk.TryGetProperty("status", out var s) ? s.GetString() : null;

    private static DateTime? ExpiresOf(JsonElement r)
    {
        if (r.TryGetProperty("license_key", out var lk) && lk.TryGetProperty("expires_at", out var e)
            && e.ValueKind == JsonValueKind.String && DateTime.TryParse(e.GetString(), out var dt))
            return dt.ToUniversalTime();
        return null;
    }

    private static bool ProductMatches(JsonElement r)
    {
        // With both lists empty, any activated key is accepted.
        if (AllowedStoreIds.Length == 0 && AllowedProductIds.Length == 0) return true; // not configured
        if (!r.TryGetProperty("meta", out var meta)) return true;                      // nothing to check against
        // meta can carry either or both, so a key has to satisfy every id that's configured.
        bool storeOk = AllowedStoreIds.Length == 0
            || (meta.TryGetProperty("store_id", out var sid) && sid.ValueKind == JsonValueKind.Number && Array.IndexOf(AllowedStoreIds, sid.GetInt64()) >= 0);
        bool productOk = AllowedProductIds.Length == 0
            || (meta.TryGetProperty("product_id", out var pid) && pid.ValueKind == JsonValueKind.Number && Array.IndexOf(AllowedProductIds, pid.GetInt64()) >= 0);
        return storeOk && productOk;
    }

    // ---- persisted state ----

    private sealed class Data
    {
        public DateTime? TrialStartUtc { get; set; }
        public string? Key { get; set; }
        public string? InstanceId { get; set; }
        public DateTime? LastValidUtc { get; set; }
        public DateTime? ExpiresAtUtc { get; set; } // null = perpetual
        public string? Status { get; set; }
    }
}

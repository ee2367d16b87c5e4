/*
 * Exercises Licensing.Evaluate, ActivateAsync, RevalidateInBackgroundAsync and DeactivateAsync
 * against a license.json under Root and a start time in the current user's registry. Each test
 * seeds one or both records, calls Licensing, and checks the resulting state and days left. The
 * trial start is kept in both places and the earlier one decides, so tests that depend on the day
 * count write both.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace ActionClipper.Tests;

public class LicensingTests : TestData
{
    /// <summary>
    /// Licensing reads this file and recreates it when it is missing; WriteLicense replaces its
    /// whole content.
    /// </summary>
    private string LicenseFile => Path.Combine(Root, "license.json");

    /// <summary>
    /// Anonymous objects serialize with their property names as JSON keys, so only the fields a
    /// test sets appear in the file.
    /// </summary>
    private void WriteLicense(object data)
    {
        Directory.CreateDirectory(Root);
        File.WriteAllText(LicenseFile, JsonSerializer.Serialize(data));
    }

    /// <summary>
    /// Stores the start as a ticks string under value t, the registry copy of the trial start.
    /// </summary>
    private static void WriteRegistryStart(DateTime startUtc)
        => Registry.CurrentUser.CreateSubKey(@"Software\Velbezo\ActionClipper")!.SetValue("t", startUtc.Ticks.ToString());

    [Fact]
    public void A_new_install_is_in_a_14_day_trial_anchored_in_file_and_registry()
    {
        var s = Licensing.Evaluate();
        Assert.Equal((LicenseState.Trial, 14), (s.State, s.TrialDaysLeft));
        Assert.True(File.Exists(LicenseFile));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\Velbezo\ActionClipper")?.GetValue("t"));
    }

    [Fact]
    public void Whole_days_count_and_day_14_ends_the_trial()
    {
        // 3.9 elapsed days count as 3 whole days, so 14 - 3 leaves 11 rather than rounding down to
        // 10.
        WriteLicense(new { TrialStartUtc = DateTime.UtcNow.AddDays(-3.9) });
        WriteRegistryStart(DateTime.UtcNow.AddDays(-3.9));
        Assert.Equal(11, Licensing.Evaluate().TrialDaysLeft);

        // Exactly 14 elapsed days leave 0, which already counts as Expired.
        WriteLicense(new { TrialStartUtc = DateTime.UtcNow.AddDays(-14) });
        WriteRegistryStart(DateTime.UtcNow.AddDays(-14));
        Assert.Equal(LicenseState.Expired, Licensing.Evaluate().State);
    }

    [Fact]
    public void The_earlier_start_wins_so_deleting_the_file_buys_no_time()
    {
        WriteLicense(new { TrialStartUtc = DateTime.UtcNow });
        // The registry start, 20 days back, outweighs the fresh start in the file.
        WriteRegistryStart(DateTime.UtcNow.AddDays(-20));
        Assert.Equal(LicenseState.Expired, Licensing.Evaluate().State);

        File.Delete(LicenseFile);
        Assert.Equal(LicenseState.Expired, Licensing.Evaluate().State);
        Assert.Contains("TrialStartUtc", File.ReadAllText(LicenseFile)); // restored from the registry
    }

    [Fact]
    public async Task Activation_is_refused_by_the_stand_in_and_an_empty_key_before_any_call()
    {
        Environment.SetEnvironmentVariable("ACTIONCLIPPER_LICENSE_API", "http://127.0.0.1:1/v1/licenses");
        // The blank key is refused before the server below is started, so this answer cannot come
        // from a server reply.
        Assert.Equal((false, "Enter a license key."), await Licensing.ActivateAsync("  "));

        using var server = StartStandIn();
        Assert.Equal((false, "license_key not found."), await Licensing.ActivateAsync("ABCD-1234"));
        // A refused activation leaves the trial in place.
        Assert.Equal(LicenseState.Trial, Licensing.Evaluate().State);
    }

    [Fact]
    public async Task A_stored_key_that_revalidation_marks_expired_falls_back_to_the_trial()
    {
        // A LastValidUtc of now makes the stored key count as Licensed before revalidation.
        WriteLicense(new { TrialStartUtc = DateTime.UtcNow.AddDays(-2), Key = "ABCD-1234", InstanceId = "i-1", Status = "active", LastValidUtc = DateTime.UtcNow });
        var before = Licensing.Evaluate();
        Assert.Equal((LicenseState.Licensed, "ABCD-1234"), (before.State, before.Key));

        using var server = StartStandIn();
        await Licensing.RevalidateInBackgroundAsync();
        var after = Licensing.Evaluate();
        // The trial started 2 days ago, so 14 - 2 = 12 days are left once the key no longer
        // counts.
        Assert.Equal((LicenseState.Trial, 12), (after.State, after.TrialDaysLeft));
    }

    [Fact]
    public void A_key_past_its_grace_or_expiry_is_not_a_licence()
    {
        // 21 days since the last validation is past the grace period, and an expiry one minute ago
        // also ends the key; both cases fall back to the fresh trial.
        WriteLicense(new { TrialStartUtc = DateTime.UtcNow, Key = "K", LastValidUtc = DateTime.UtcNow.AddDays(-21) });
        Assert.Equal(LicenseState.Trial, Licensing.Evaluate().State);
        WriteLicense(new { TrialStartUtc = DateTime.UtcNow, Key = "K", ExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1) });
        Assert.Equal(LicenseState.Trial, Licensing.Evaluate().State);
    }

    [Fact]
    public async Task Removing_the_key_keeps_the_trial_start()
    {
        var start = DateTime.UtcNow.AddDays(-5);
        WriteLicense(new { TrialStartUtc = start, Key = "K", InstanceId = "i-1" });
        WriteRegistryStart(start);
        using var server = StartStandIn();
        await Licensing.DeactivateAsync();
        var s = Licensing.Evaluate();
        // The trial started 5 days ago, so 14 - 5 = 9 days are left and the start survives
        // deactivation.
        Assert.Equal((LicenseState.Trial, 9), (s.State, s.TrialDaysLeft));
        // The key value no longer appears as a JSON string anywhere in the file.
        Assert.DoesNotContain("\"K\"", File.ReadAllText(LicenseFile));
    }
}

/*
 * Checks that server answers deserialize from snake_case keys, and that trial time formatting and
 * status text follow the licence state.
 */
using System.Text.Json;
using App.Calibration;
using Xunit;

namespace ShoulderSurfingApp.Tests;

public class LicenseTests
{
    [Fact]
    public void ServerAnswersAreReadFromTheirSnakeCaseNames()
    {
        // The keys id, name and store_id have no matching property and are skipped without error.
        var activation = JsonSerializer.Deserialize<LicenseResponse>(
            "{\"activated\":true,\"error\":null,\"license_key\":{\"id\":1,\"status\":\"active\"}," +
            "\"instance\":{\"id\":\"47596ad9\",\"name\":\"PC\"}," +
            "\"meta\":{\"store_id\":1,\"product_id\":1435692,\"customer_name\":\"Ann\",\"customer_email\":\"ann@example.com\"}}")!;
        Assert.True(activation.Activated);
        Assert.Equal("active", activation.LicenseKey?.Status);
        Assert.Equal("47596ad9", activation.Instance?.Id);
        // The product id is parsed as a number and compared as text.
        Assert.Equal("1435692", activation.Meta?.ProductId?.ToString());
        Assert.Equal("ann@example.com", activation.Meta?.CustomerEmail);
        Assert.Equal("Ann", activation.Meta?.CustomerName);

        var validation = JsonSerializer.Deserialize<LicenseResponse>(
            "{\"valid\":false,\"error\":\"license_key not found\",\"license_key\":{\"status\":\"expired\"}}")!;
        Assert.False(validation.Valid);
        Assert.Null(validation.Activated);
        Assert.Equal("expired", validation.LicenseKey?.Status);
        Assert.Equal("license_key not found", validation.Error);
    }

    [Fact]
    public void TrialTimeAndStatusFollowTheLicenceState()
    {
        // 65 seconds formats as 01:05, and the minute count rounds up to 2.
        var state = new LicenseState { IsTrialActive = true, TrialSecondsRemaining = 65 };
        Assert.Equal("01:05", state.TrialFormattedTime);
        Assert.Equal(2, state.TrialMinutesRemaining);
        string trial = state.StatusSummary;
        Assert.Contains("01:05", trial);

        state.IsTrialActive = false;
        // A negative remainder still formats as 00:00.
        state.TrialSecondsRemaining = -3;
        Assert.Equal("00:00", state.TrialFormattedTime);
        string lapsed = state.StatusSummary;

        state.IsLicensed = true;
        string licensed = state.StatusSummary;
        // Trial, lapsed and licensed states each give a different summary.
        Assert.Equal(3, new[] { trial, lapsed, licensed }.Distinct().Count());
    }
}

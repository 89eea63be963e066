/*
 * Holds the latest scan progress taken from engine events and formats it for display. Start clears
 * percent and ETA, so the display is indeterminate. Apply updates the state from "progress" events
 * only, and Finish pins it at 100% with an ETA of 0. Place keeps the last non-blank place or path.
 */
namespace TidyTank;

public sealed class ScanProgress
{
    public double? Percent { get; private set; }
    public double? EtaSeconds { get; private set; }
    public string Place { get; private set; } = "";
    public bool Indeterminate => Percent is null;

    /// <summary>
    /// The percent is rounded half away from zero, so 49.5 shows "50%".
    /// </summary>
    public string PercentText => Percent is double p
        ? $"{(int)Math.Round(p, MidpointRounding.AwayFromZero)}%"
        : "…";

    public string EtaText => Eta(EtaSeconds);
    public string Line => $"{PercentText} · {EtaText}";

    public void Start()
    {
        Percent = null;
        EtaSeconds = null;
        Place = "Starting the look";
    }

    public void Finish()
    {
        Percent = 100;
        EtaSeconds = 0;
    }

    public void Apply(EngineEvent ev)
    {
        if (ev.Type != "progress") return;
        var pct = JsonRead.NullableDouble(ev.Body, "pct");
        // A finite pct is clamped to 0–100 and replaces the ETA, even with null. Without a usable
        // pct, only a present ETA is taken and the percent is kept.
        if (pct is double p && double.IsFinite(p))
        {
            Percent = Math.Clamp(p, 0, 100);
            EtaSeconds = JsonRead.NullableDouble(ev.Body, "eta_s");
        }
        else if (JsonRead.NullableDouble(ev.Body, "eta_s") is double eta)
            EtaSeconds = eta;
        string? place = JsonRead.String(ev.Body, "place");
        if (string.IsNullOrWhiteSpace(place)) place = JsonRead.String(ev.Body, "path");
        if (!string.IsNullOrWhiteSpace(place)) Place = place;
    }

    public static string Eta(double? seconds)
    {
        // Null or NaN shows "estimating", and zero or below shows "almost done". Under 90 s the
        // value is shown in seconds (89.6 gives "about 90s left"), otherwise in minutes (150 gives
        // 2.5, so "about 3 min left").
        if (seconds is not double s || double.IsNaN(s)) return "estimating";
        if (s <= 0) return "almost done";
        if (s < 90) return "about " + Math.Max(1, (int)Math.Round(s, MidpointRounding.AwayFromZero)) + "s left";
        return "about " + Math.Max(1, (int)Math.Round(s / 60.0, MidpointRounding.AwayFromZero)) + " min left";
    }
}

using System;
using System.Linq;
using BelreTia.Core;

namespace BelreTia.Client
{
    /// <summary>
    /// A sentence picked in code and left for the view to say.
    /// </summary>
    public sealed record Text(string Key, params object[] Args)
    {
        /// <summary>
        /// Record equality would compare the Args array by reference, so two Texts built with equal
        /// arguments would differ; this compares the arguments item by item.
        /// </summary>
        public bool Equals(Text? other) => other is not null && Key == other.Key && Args.SequenceEqual(other.Args);

        /// <summary>
        /// Hashing only the Key stays consistent with Equals, since equal Texts always share a Key.
        /// </summary>
        public override int GetHashCode() => Key.GetHashCode();
    }

    /// <summary>
    /// What the status shows, as Text for the shell to say.
    /// </summary>
    public static class Display
    {
        public static bool IsStarting(StateView s) => s.Kind is "starting" or "waiting_ready" or "connecting";

        /// <summary>
        /// How far along we are, 0–1, for the determinate indicator: waiting for the server creeps
        /// towards 0.85 over two minutes, the other steps have fixed places. Negative elapsed clamps.
        /// </summary>
        public static double Progress(StateView s, long? startedAtMs, long nowMs)
        {
            // No start time counts as zero elapsed, and a start later than now clamps to zero.
            var elapsed = startedAtMs is { } t ? Math.Max(0, (nowMs - t) / 1000.0) : 0;
            // Example: 60 s into waiting_ready gives 0.15 + 0.5 × 0.7 = 0.5, and 0.85 is reached
            // at 120 s and held there.
            return s.Kind switch
            {
                "starting" => 0.12,
                "waiting_ready" => Math.Min(0.85, 0.15 + (elapsed / 120.0) * 0.7),
                "connecting" => 0.92,
                _ => 0.0,
            };
        }

        /// <summary>Which of the three steps the dots show: 0, 1 or 2.</summary>
        public static int Step(StateView s) => s.Kind switch { "connecting" => 2, "waiting_ready" => 1, _ => 0 };

        public static string Clock(long seconds, bool withHours)
        {
            // A negative count shows as 0:00 rather than negative parts.
            seconds = Math.Max(0, seconds);
            // Example: 3725 s shows as 1:02:05 with hours, or as 62:05 without, where minutes
            // don't wrap at 60.
            long h = seconds / 3600, m = seconds % 3600 / 60, s = seconds % 60;
            return withHours
                ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", h, m, s)
                : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1:00}", seconds / 60, s);
        }

        /// <summary>Bytes as GB, one decimal under 10.</summary>
        public static string Gb(long bytes)
        {
            // Uses 1024³ bytes per GB, so 5368709120 bytes shows as 5.0 and 12.4 GB shows as 12.
            double gb = bytes / (1024.0 * 1024 * 1024);
            return gb < 10 ? gb.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)
                           : gb.ToString("0", System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>The country's name from its code; the code itself if it isn't known.</summary>
        public static string Country(string code)
        {
            // RegionInfo throws ArgumentException for a code it doesn't know, and the raw code is
            // shown instead.
            try { return new System.Globalization.RegionInfo(code).DisplayName; }
            catch (ArgumentException) { return code; }
        }

        /// <summary>
        /// The location whose flag to show: the current one, else the last used, else the first listed.
        /// </summary>
        public static VpnLocation? Selected(PipeResponse r)
        {
            var all = r.Status?.Locations;
            if (all == null || all.Count == 0) return null;
            // The current location takes precedence over the last used; if neither is listed, the
            // first entry is used.
            var code = r.State.Location ?? r.LastLocation;
            return all.FirstOrDefault(l => l.Code == code) ?? all[0];
        }

        /// <summary>The status line on its own: connected since … / connecting / reconnecting / not connected.</summary>
        public static Text StatusLine(StateView s, long? connectedSinceMs, long nowMs) => s.Kind switch
        {
            "connected" => new Text("ConnectedSince",
                Clock(connectedSinceMs is { } t ? (nowMs - t) / 1000 : 0, withHours: true)),
            "starting" or "waiting_ready" or "connecting" => new Text("StartingServer"),
            "reconnecting" => new Text("Reconnecting"),
            _ => new Text("NotConnected"),
        };

        /// <summary>The button's face. Coming back means Reconnecting, not Connect.</summary>
        public static Text ButtonLabel(StateView s) => s.Kind switch
        {
            "connected" => new Text("Connected"),
            "starting" or "waiting_ready" or "connecting" => new Text("Starting"),
            "reconnecting" => new Text("Reconnecting"),
            _ => new Text("Connect"),
        };

        /// <summary>
        /// Why a location or plan isn't ours. Anything unknown reads as the plan being unavailable.
        /// </summary>
        public static Text NotIncluded(string? reason) => reason switch
        {
            "free_plan" => new Text("FreePlan"),
            "grace_period" => new Text("GracePeriod"),
            "fair_use" => new Text("FairUse"),
            "not_enabled" => new Text("NotEnabled"),
            _ => new Text("PlanUnavailable"),
        };

        /// <summary>
        /// One reason per failure.
        /// </summary>
        public static Text Problem(string? code, string place) => code switch
        {
            "failed" => new Text("ProblemFailed", place),
            "capacity" => new Text("ProblemCapacity"),
            "budget" => new Text("ProblemBudget"),
            "device_removed" => new Text("ProblemRemoved"),
            "fair_use" or "free_plan" or "grace_period" or "not_enabled" or "unavailable" => NotIncluded(code),
            _ => new Text("ProblemUnknown"),
        };

        /// <summary>
        /// A notice's words. The service sends a code; an unknown code reads the text it carried,
        /// so the set can grow without updating the tray first.
        /// </summary>
        public static Text? Notice(Notice? n) => n?.Code switch
        {
            null => null,
            "start_limit" => new Text("StartLimit"),
            "network" => new Text("NetworkError"),
            "tunnel_failed" => new Text("TunnelFailed"),
            "sign_in_failed" => new Text("SignInFailed"),
            "signed_out" => new Text("SignedOut"),
            "fair_use" or "free_plan" or "grace_period" or "not_enabled" or "unavailable" => NotIncluded(n.Code),
            "capacity" or "budget" or "failed" => Problem(n.Code, ""),
            _ => n.Text?.Length > 0 ? new Text("Raw", n.Text) : new Text("ProblemUnknown"),
        };

        /// <summary>The tray's callout: why it's reconnecting, why it failed, or why it can't connect.</summary>
        public static Text Callout(PipeResponse r)
        {
            var loc = Selected(r);
            var place = loc == null ? "" : Country(loc.Country);
            return r.State.Kind switch
            {
                "reconnecting" => new Text("ReconnectingExplain", loc?.City ?? ""),
                "failed" => Problem(r.State.Problem ?? "unknown", place),
                _ when r.Owner == "other" => new Text("InUseByOtherSession"),
                _ => r.Status is { Entitled: false } s ? NotIncluded(s.Reason) : new Text("AsUsual"),
            };
        }
    }
}

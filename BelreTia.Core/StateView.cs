/*
 * Reduces a ConnectionState to a flat record holding a kind string plus an optional location and
 * problem code. Only plain strings survive the reduction, and null fields drop out when encoded
 * with Json.Options.
 */
using System.Text.Json.Serialization;

namespace BelreTia.Core;

/// <summary>The service's state, reduced to display vocabulary (the app maps
/// <see cref="Kind"/> to strings/colors).</summary>
public sealed record StateView(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("location")] string? Location = null,
    [property: JsonPropertyName("problem")] string? Problem = null)
{
    /// <summary>
    /// Each listed subtype maps to its own kind string and carries its Location across. Only Failed
    /// fills Problem, and it keeps just Problem.Code. Any other state, including null, falls to the
    /// discard and becomes idle with no location.
    /// </summary>
    public static StateView Of(ConnectionState s) => s switch
    {
        ConnectionState.Starting x => new StateView("starting", x.Location),
        ConnectionState.WaitingReady x => new StateView("waiting_ready", x.Location),
        ConnectionState.Connecting x => new StateView("connecting", x.Location),
        ConnectionState.Connected x => new StateView("connected", x.Location),
        ConnectionState.Reconnecting x => new StateView("reconnecting", x.Location),
        ConnectionState.Failed x => new StateView("failed", x.Location, x.Problem.Code),
        _ => new StateView("idle"),
    };
}

/// <summary>A notice with a code and optional text.</summary>
public sealed record Notice(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("text")] string? Text = null);

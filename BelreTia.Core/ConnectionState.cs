namespace BelreTia.Core;

/// <summary>
/// Connection lifecycle states, modelled as a closed record hierarchy with structural equality.
/// </summary>
public abstract record ConnectionState
{
    /// <summary>
    /// Location code associated with the state, for diagnostic and log contexts; null when there is none.
    /// </summary>
    public virtual string? Code => null;

    // MARK: - States

    /// <summary>Shared instance of the idle state.</summary>
    public static readonly ConnectionState IdleState = new Idle();

    /// <summary>No active or in-progress connection.</summary>
    public sealed record Idle : ConnectionState;

    /// <summary>Connection in progress but no local tunnel is usable yet.</summary>
    /// <param name="Location">Target location</param>
    public sealed record Starting(string Location) : ConnectionState
    {
        /// <summary>
        /// Code has no backing field, so it takes no part in record equality. States compare equal
        /// only on type and positional values, so Starting("x") and WaitingReady("x") differ
        /// although both report Code "x".
        /// </summary>
        public override string? Code => Location;
    }

    /// <summary>The helper accepted the request, but a tunnel has not become usable yet.</summary>
    /// <param name="Location">Target location</param>
    public sealed record WaitingReady(string Location) : ConnectionState
    {
        public override string? Code => Location;
    }

    /// <summary>Connection attempt in progress.</summary>
    /// <param name="Location">Target location</param>
    /// <param name="RunId">Current run identifier</param>
    public sealed record Connecting(string Location, string RunId) : ConnectionState
    {
        public override string? Code => Location;
    }

    /// <summary>Connection completed.</summary>
    /// <param name="Location">Active connected location</param>
    /// <param name="RunId">Current connection run ID</param>
    public sealed record Connected(string Location, string RunId) : ConnectionState
    {
        /// <summary>
        /// Every state except Idle reports its Location here, while Idle keeps the base null.
        /// </summary>
        public override string? Code => Location;
    }

    /// <summary>Reconnecting to a location.</summary>
    /// <param name="Location">Target location being reconnected to</param>
    /// <param name="Attempt">Reconnect attempt number</param>
    public sealed record Reconnecting(string Location, int Attempt) : ConnectionState
    {
        /// <summary>
        /// Attempt is left out of Code, so successive reconnect attempts to one location share the
        /// same code.
        /// </summary>
        public override string? Code => Location;
    }

    /// <summary>Connection failed with an explicit reason.</summary>
    /// <param name="Location">Location of the failed attempt</param>
    /// <param name="Problem">Reason for the connection failure</param>
    public sealed record Failed(string Location, ConnectionProblem Problem) : ConnectionState
    {
        /// <summary>
        /// A failed attempt still exposes its Location, so log contexts keep the code after
        /// failure.
        /// </summary>
        public override string? Code => Location;
    }
}

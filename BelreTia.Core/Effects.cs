/*
 * Effect kinds as sealed records nested under one abstract base, each compared by value.
 */
namespace BelreTia.Core;

public abstract record ConnectionEffect
{
    public sealed record CallStart(string Code) : ConnectionEffect;
    public sealed record FetchStatus() : ConnectionEffect;
    public sealed record ConfigureTunnel(string Code, string Endpoint, string RunId) : ConnectionEffect;
    public sealed record StopTunnel() : ConnectionEffect;
}

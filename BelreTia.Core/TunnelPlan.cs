/*
 * Immutable bundle of tunnel config, endpoint, DNS servers and kill-switch flag.
 */
using System.Collections.Generic;
namespace BelreTia.Core;
public sealed record TunnelPlan(string Config, string EndpointHost, int EndpointPort,
    IReadOnlyList<string> Dns, bool KillSwitch);

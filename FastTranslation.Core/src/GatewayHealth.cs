using System.Threading;

namespace FastTranslation.Core;

/// <summary>
/// Tracks whether the OCR gateway is usable.
///
/// This type decides two things:
///   • Whether an attempt should run at all — when the gateway is marked down, the attempt
///     can be skipped with no HTTP.
///   • Whether a single side probe is already running, so concurrent callers collapse
///     into one probe.
///
/// The gateway starts out as not usable until it is marked reachable by a probe.
/// </summary>
public sealed class GatewayHealth
{
    /// <summary>
    /// Background re-probe interval for a gateway that is currently down.
    /// </summary>
    public const int DownProbeIntervalMs = 60_000;

    /// <summary>
    /// 1 while a probe runs. Only TryBeginProbe sets it and only EndProbe clears it, so a caller
    /// that got true must end the probe or no later probe can begin.
    /// </summary>
    private int _probing;

    // 1 = usable. A field, not a property, so Volatile.Read/Write apply without falling
    // back to full locks on a path that runs on every capture op.
    private int _usable;

    /// <summary>Whether OCR attempts are allowed to run right now.</summary>
    public bool IsUsable => Volatile.Read(ref _usable) == 1;

    /// <summary>The gateway has failed. Stop paying the connect timeout on every capture
    /// until a probe shows it is reachable again.</summary>
    public void MarkDown() => Volatile.Write(ref _usable, 0);

    /// <summary>Record the outcome of a probe.</summary>
    public void MarkProbed(bool reachable) => Volatile.Write(ref _usable, reachable ? 1 : 0);

    /// <summary>True for exactly one caller among concurrent racers — used to collapse many
    /// simultaneous side probes into one.</summary>
    public bool TryBeginProbe() => Interlocked.CompareExchange(ref _probing, 1, 0) == 0;

    /// <summary>
    /// A plain write is enough because only the caller holding the probe clears it; the next
    /// TryBeginProbe then succeeds for one racer.
    /// </summary>
    public void EndProbe() => Volatile.Write(ref _probing, 0);
}

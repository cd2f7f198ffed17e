using System.Runtime.CompilerServices;
using BellaLin.Framework.Net5.Interfaces;

namespace BellaLin.Quavovio.DataConnectorClasses.Communication;

/// <summary>
/// Lets one caller at a time reach the server. A caller that cannot get in within the time-out is refused, and the
/// refusal is reported with the name of the current holder. Gates built on the same semaphore share one holder.
/// </summary>
public class ServerAccessGate
{
    /// <summary>
    /// Keyed by the semaphore, so gates built on one shared semaphore get the same holder box; the
    /// entry goes away with the semaphore.
    /// </summary>
    private static readonly ConditionalWeakTable<SemaphoreSlim, StrongBox<string>> Holders = new();
    private readonly int _defaultTimeOut;
    private readonly ILoggingService _logger;
    private readonly Action<string, string> _onRefusal;
    private readonly SemaphoreSlim _semaphore;
    private readonly StrongBox<string> _holder;
    private readonly string _name;

    public ServerAccessGate(int defaultTimeOut = 5000, ILoggingService logger = null, Action<string, string> onRefusal = null,
        SemaphoreSlim sharedSemaphore = null, string name = "server")
    {
        _defaultTimeOut = defaultTimeOut;
        _logger = logger;
        _onRefusal = onRefusal;
        _semaphore = sharedSemaphore ?? new SemaphoreSlim(1, 1);
        // GetValue creates the box only for the first gate on this semaphore; later gates reuse
        // it.
        _holder = Holders.GetValue(_semaphore, _ => new StrongBox<string>(""));
        _name = name ?? "server";
    }

    /// <returns>False when the access was not granted within the time-out.</returns>
    public async Task<bool> GetServerAccessAsync(int? timeOut = null, [CallerMemberName] string caller = "")
    {
        // The time-out is in milliseconds, so the default of 5000 waits 5 seconds.
        if (await _semaphore.WaitAsync(timeOut ?? _defaultTimeOut))
        {
            _holder.Value = caller;
            return true;
        }
        // May be empty if the holder released between the failed wait and this read.
        var holder = _holder.Value;
        _logger?.Warn($"'{caller}' was refused access to the {_name}. Current holder is: {holder}");
        _onRefusal?.Invoke(caller, holder);
        return false;
    }

    public void ReleaseServerAccess()
    {
        // Cleared before Release, so a waiter that gets in right away cannot have its name wiped
        // afterwards.
        _holder.Value = "";
        _semaphore.Release();
    }
}

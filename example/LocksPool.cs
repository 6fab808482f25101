/*
 * Hands out one lock per identity that is taken without waiting. GetLock finds or creates a
 * one-slot SemaphoreSlim for the identity and wraps it in a Locker: TryEnter takes the slot only
 * if it is free, and Dispose gives it back. The monitor reports how many identities have a
 * semaphore, and disposing the pool disposes every semaphore.
 */
using System.Collections.Concurrent;
using SydeVia.Wattle3.Common.Interfaces;
using SydeVia.Wattle3.Infrastructures.Interfaces.Monitors;
using SydeVia.Wattle3.Infrastructures.Monitors;

namespace Example;

/// <summary>
/// One lock per identity, taken without waiting, with a monitor that counts the identities seen.
/// </summary>
public sealed class LocksPool<TIdentity> : ILocksPool<TIdentity>
{
    private readonly ConcurrentDictionary<TIdentity, SemaphoreSlim> m_locks = new();

    public LocksPool() => InfrastructureMonitor = new Monitor(this);

    public IInfrastructureMonitor InfrastructureMonitor { get; }

    /// <summary>
    /// Lockers for the same identity share one semaphore, so at most one of them holds it at a
    /// time.
    /// </summary>
    public ILocker GetLock(TIdentity identity) => new Locker(m_locks.GetOrAdd(identity, _ => new SemaphoreSlim(1, 1)));

    public void Dispose()
    {
        foreach (var semaphore in m_locks.Values)
        {
            semaphore.Dispose();
        }
    }

    private sealed class Locker(SemaphoreSlim semaphore) : ILocker
    {
        private bool m_taken;

        public bool TryEnter() => m_taken = semaphore.Wait(0);

        public void Dispose()
        {
            // If TryEnter failed or was never called, Dispose releases nothing, because releasing
            // an unheld one-slot semaphore would throw.
            if (m_taken)
            {
                m_taken = false;
                semaphore.Release();
            }
        }
    }

    private sealed class Monitor(LocksPool<TIdentity> owner) : BaseInfrastructureMonitor(Guid.NewGuid(), "locks", "Example lock pool")
    {
        protected override ISnapShotInfrastructureMonitor DoGetSnapShot() => new SnapShot(this, owner.m_locks.Count);
    }

    private sealed class SnapShot : BaseSnapShotInfrastructureMonitor
    {
        public SnapShot(IInfrastructureMonitor monitor, int identities)
            : base(monitor, DateTimeOffset.UtcNow)
        {
            AddValue("Identities", identities);
        }
    }
}

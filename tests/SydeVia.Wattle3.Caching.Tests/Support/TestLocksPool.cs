/*
 * Gives the Policy cache one SemaphoreSlim of count 1 per identity. The semaphore is created on
 * first request and shared by later ones. Each GetLock returns a new Locker whose TryEnter does
 * not wait. Its Dispose releases only if its own TryEnter succeeded, so a test can hold identity 1
 * and make the cache's add fail to get the lock.
 */
using System.Collections.Concurrent;
using SydeVia.Wattle3.Common.Interfaces;
using SydeVia.Wattle3.Infrastructures.Interfaces.Monitors;
using SydeVia.Wattle3.Infrastructures.Monitors;

namespace SydeVia.Wattle3.Caching.Tests.Support;

/// <summary>
/// Small lock pool as a caller hands it in: one semaphore per identity, taken without waiting.
/// </summary>
public sealed class TestLocksPool : ILocksPool<int>
{
    private readonly ConcurrentDictionary<int, SemaphoreSlim> m_locks = new();

    public IInfrastructureMonitor InfrastructureMonitor { get; } = new PoolMonitor();

    public ILocker GetLock(int identity) => new Locker(m_locks.GetOrAdd(identity, _ => new SemaphoreSlim(1, 1)));

    public void Dispose()
    {
    }

    private sealed class Locker(SemaphoreSlim semaphore) : ILocker
    {
        private bool m_taken;

        public bool TryEnter() => m_taken = semaphore.Wait(0);

        public void Dispose()
        {
            if (m_taken)
            {
                m_taken = false;
                semaphore.Release();
            }
        }
    }

    private sealed class PoolMonitor() : BaseInfrastructureMonitor(Guid.NewGuid(), "locks", "test lock pool")
    {
        protected override ISnapShotInfrastructureMonitor DoGetSnapShot() => throw new NotSupportedException();
    }
}

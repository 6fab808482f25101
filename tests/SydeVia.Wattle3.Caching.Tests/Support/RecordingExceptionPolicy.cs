using System.Collections.Concurrent;
using SydeVia.Wattle3.DomainObjects.Interfaces;

namespace SydeVia.Wattle3.Caching.Tests.Support;

/// <summary>
/// Exception policy that records what it is handed.
/// </summary>
public sealed class RecordingExceptionPolicy : IExceptionPolicy
{
    public ConcurrentQueue<Exception> Exceptions { get; } = new();

    public void Handle(Exception exception) => Exceptions.Enqueue(exception);
}

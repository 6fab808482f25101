/*
 * Caches persons by Id under an update policy. It stores each person as UTF-8 JSON bytes and uses
 * the lock pool and hot-objects cache that the caller passes in.
 */
using System.Text.Json;
using SydeVia.Wattle3.Caching;
using SydeVia.Wattle3.Caching.Interfaces;
using SydeVia.Wattle3.Common.Interfaces;
using SydeVia.Wattle3.DomainObjects.Interfaces;

namespace Example;

/// <summary>
/// Update-policy cache of persons (BaseMemoryCacheWithUpdatePolicy): a newer object replaces the stored one.
/// </summary>
public sealed class PolicyPersonCache(ITimeService timeService, MemoryCacheSettings settings, ILocksPool<int> locksPool, IExceptionPolicy exceptionPolicy, IMemoryCacheSlim<MemoryEntry<Person>, int> hotObjectsCache)
    : BaseMemoryCacheWithUpdatePolicy<Person, int>(timeService, settings, Guid.NewGuid(), "policy persons", "Update-policy cache", locksPool, exceptionPolicy, hotObjectsCache: hotObjectsCache)
{
    protected override int DoGetIdentity(Person instance) => instance.Id;

    /// <summary>
    /// Always answers New, so an incoming person replaces the stored one whatever the stored bytes
    /// hold.
    /// </summary>
    protected override MemoryCacheSelectObjectResult DoSelectObject(byte[] existsInstanceData, Person newInstance) => MemoryCacheSelectObjectResult.New;

    protected override Person DoGetObjectInstance(byte[] data) => JsonSerializer.Deserialize<Person>(data);

    /// <summary>
    /// Serialization and deserialization both use the default JsonSerializer options, so the names
    /// written match the names read back.
    /// </summary>
    protected override byte[] DoGetObjectBytes(Person instance) => JsonSerializer.SerializeToUtf8Bytes(instance);
}

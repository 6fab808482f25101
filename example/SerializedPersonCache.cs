/*
 * Caches persons under a key the caller supplies. The two overrides convert each person to UTF-8
 * JSON bytes and back.
 */
using System.Text.Json;
using SydeVia.Wattle3.Caching;
using SydeVia.Wattle3.DomainObjects.Interfaces;

namespace Example;

/// <summary>
/// Cache that keeps persons as JSON bytes (BaseMemoryCacheSlimBinary).
/// </summary>
public sealed class SerializedPersonCache(ITimeService timeService, MemoryCacheSettings settings, IExceptionPolicy exceptionPolicy)
    : BaseMemoryCacheSlimBinary<Person, int>(timeService, settings, Guid.NewGuid(), "serialized persons", "Serialized cache", exceptionPolicy)
{
    /// <summary>
    /// Deserializing yields a new Person object, which still compares equal to the one stored
    /// because records compare by value.
    /// </summary>
    protected override Person DoGetObjectInstance(byte[] data) => JsonSerializer.Deserialize<Person>(data);

    protected override byte[] DoGetObjectBytes(Person instance) => JsonSerializer.SerializeToUtf8Bytes(instance);
}

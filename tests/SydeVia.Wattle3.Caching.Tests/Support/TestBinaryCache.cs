/*
 * Wraps BaseMemoryCacheSlimBinary for Item keyed by int, turning items into UTF-8 JSON bytes and
 * back with System.Text.Json. The short constructor supplies the name, the description and a
 * RecordingExceptionPolicy. The long one lets tests pass null for each of them.
 */
using System.Text.Json;
using SydeVia.Wattle3.DomainObjects.Interfaces;

namespace SydeVia.Wattle3.Caching.Tests.Support;

public sealed class TestBinaryCache : BaseMemoryCacheSlimBinary<Item, int>
{
    public TestBinaryCache(ITimeService timeService, MemoryCacheSettings settings)
        : this(timeService, settings, "binary", "serialized cache", new RecordingExceptionPolicy())
    {
    }

    public TestBinaryCache(ITimeService timeService, MemoryCacheSettings settings, string name, string description, IExceptionPolicy exceptionPolicy)
        : base(timeService, settings, Guid.NewGuid(), name, description, exceptionPolicy)
    {
    }

    protected override Item DoGetObjectInstance(byte[] data) => JsonSerializer.Deserialize<Item>(data);

    protected override byte[] DoGetObjectBytes(Item instance) => JsonSerializer.SerializeToUtf8Bytes(instance);
}

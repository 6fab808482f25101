/*
 * Record stored by every test cache; equality compares Id and Name.
 */
namespace SydeVia.Wattle3.Caching.Tests.Support;

public sealed record Item(int Id, string Name);

namespace SydeVia.Wattle3.Caching.Interfaces
{
    /// <summary>
    /// Кэш объектов в памяти, сам определяющий идентификатор объекта.
    /// </summary>
    public interface IMemoryCache<TObject, TIdentity> : IMemoryCacheSlim<TObject, TIdentity>
    {
        /// <summary>
        /// Добавляет объект в кэш под его собственным идентификатором.
        /// </summary>
        void Add(TObject instance);
    }
}

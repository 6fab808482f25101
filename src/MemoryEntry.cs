namespace SydeVia.Wattle3.Caching
{
    /// <summary>
    /// Объект вместе с его сериализованными данными (элемент кэша горячих объектов).
    /// </summary>
    public class MemoryEntry<TObject>
    {
        /// <summary>
        /// Конструктор.
        /// </summary>
        public MemoryEntry(TObject instance, byte[] data)
        {
            Instance = instance;
            Data = data;
        }

        /// <summary>
        /// Объект.
        /// </summary>
        public TObject Instance { get; }

        /// <summary>
        /// Сериализованные данные объекта.
        /// </summary>
        public byte[] Data { get; }
    }
}

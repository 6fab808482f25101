namespace SydeVia.Wattle3.Caching
{
    /// <summary>
    /// Результат выбора между объектом в кэше и добавляемым объектом.
    /// </summary>
    public enum MemoryCacheSelectObjectResult
    {
        /// <summary>
        /// Сохранить новый объект.
        /// </summary>
        New,

        /// <summary>
        /// Оставить объект, уже находящийся в кэше.
        /// </summary>
        Existing,

        /// <summary>
        /// Удалить объект из кэша, не сохраняя новый.
        /// </summary>
        RemoveExisting
    }
}

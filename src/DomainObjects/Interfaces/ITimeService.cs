using System;

namespace SydeVia.Wattle3.DomainObjects.Interfaces
{
    /// <summary>
    /// Сервис текущего времени; передаётся вызывающим кодом.
    /// </summary>
    public interface ITimeService
    {
        /// <summary>
        /// Возвращает текущее время.
        /// </summary>
        DateTimeOffset Now { get; }
    }
}

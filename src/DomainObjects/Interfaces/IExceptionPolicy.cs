using System;

namespace SydeVia.Wattle3.DomainObjects.Interfaces
{
    /// <summary>
    /// Политика обработки системных исключений; передаётся вызывающим кодом.
    /// </summary>
    public interface IExceptionPolicy
    {
        /// <summary>
        /// Обрабатывает указанное исключение.
        /// </summary>
        void Handle(Exception exception);
    }
}

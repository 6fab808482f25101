using System;

namespace SydeVia.Wattle3.Common.Interfaces
{
    /// <summary>
    /// Замок одного идентификатора; Dispose освобождает его, если он был захвачен.
    /// </summary>
    public interface ILocker : IDisposable
    {
        /// <summary>
        /// Пытается захватить замок без ожидания.
        /// </summary>
        bool TryEnter();
    }
}

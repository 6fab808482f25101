using System;

namespace SydeVia.Wattle3.Common.Exceptions
{
    /// <summary>
    /// Выброс внутренних исключений.
    /// </summary>
    public static class WattleThrowsHelper
    {
        /// <summary>
        /// Выбрасывает <see cref="InvalidOperationException"/> с указанным сообщением.
        /// </summary>
        public static void ThrowInternalException(string message)
        {
            throw new InvalidOperationException(message);
        }
    }
}

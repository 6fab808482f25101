using System;

namespace SydeVia.Wattle3.Primitives
{
    /// <summary>
    /// Выброс исключений проверки аргументов.
    /// </summary>
    public static class ThrowsHelper
    {
        /// <summary>
        /// Выбрасывает <see cref="ArgumentNullException"/> для указанного параметра.
        /// </summary>
        public static void ThrowArgumentNullException(string paramName)
        {
            throw new ArgumentNullException(paramName);
        }

        /// <summary>
        /// Выбрасывает <see cref="ArgumentOutOfRangeException"/> для указанного параметра.
        /// </summary>
        public static void ThrowArgumentOutOfRangeException(string paramName)
        {
            throw new ArgumentOutOfRangeException(paramName);
        }

        /// <summary>
        /// Выбрасывает <see cref="ArgumentOutOfRangeException"/> для указанного параметра, его значения и сообщения.
        /// </summary>
        public static void ThrowArgumentOutOfRangeException(string paramName, object actualValue, string message)
        {
            throw new ArgumentOutOfRangeException(paramName, actualValue, message);
        }
    }
}

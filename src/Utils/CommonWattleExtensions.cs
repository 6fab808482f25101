using System;
using System.Threading;

namespace SydeVia.Wattle3.Utils
{
    /// <summary>
    /// Общие вспомогательные методы.
    /// </summary>
    public static class CommonWattleExtensions
    {
        /// <summary>
        /// Освобождает объект, подавляя исключения, и обнуляет поле; повторный вызов ничего не делает.
        /// </summary>
        public static void SilentDisposeAndFree<T>(ref T value) where T : class, IDisposable
        {
            var instance = Interlocked.Exchange(ref value, null);
            try
            {
                instance?.Dispose();
            }
            catch
            {
                // Silent by contract: a failing Dispose must not stop the owner's clean-up.
            }
        }
    }
}

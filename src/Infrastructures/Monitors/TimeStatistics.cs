using System;

namespace SydeVia.Wattle3.Infrastructures.Monitors
{
    /// <summary>
    /// Неизменяемая статистика времени выполнения.
    /// </summary>
    public sealed class TimeStatistics
    {
        /// <summary>
        /// Конструктор.
        /// </summary>
        public TimeStatistics(long count, TimeSpan min, TimeSpan max, TimeSpan average)
        {
            Count = count;
            Min = min;
            Max = max;
            Average = average;
        }

        /// <summary>
        /// Количество замеров.
        /// </summary>
        public long Count { get; }

        /// <summary>
        /// Минимальное время.
        /// </summary>
        public TimeSpan Min { get; }

        /// <summary>
        /// Максимальное время.
        /// </summary>
        public TimeSpan Max { get; }

        /// <summary>
        /// Среднее время.
        /// </summary>
        public TimeSpan Average { get; }
    }
}

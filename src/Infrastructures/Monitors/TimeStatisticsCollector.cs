/*
 * Collects the count, minimum, maximum and total of measured durations under one lock and reports
 * them with their average. With a positive step, the values reset once the step has elapsed since
 * the interval began. That check runs lazily at the start of each AddTime and GetStatistics, so a
 * quiet interval is cleared only when the collector is next touched.
 */
using System;
using System.Diagnostics;

namespace SydeVia.Wattle3.Infrastructures.Monitors
{
    /// <summary>
    /// Потокобезопасный сборщик статистики времени выполнения.
    /// С нулевым шагом статистика накапливается с момента создания, с положительным - за текущий интервал.
    /// </summary>
    public sealed class TimeStatisticsCollector
    {
        #region private members

        private readonly object m_sync = new object();
        private readonly TimeSpan m_step;
        private long m_intervalStart;
        private long m_count;
        private TimeSpan m_min;
        private TimeSpan m_max;
        private TimeSpan m_total;

        #endregion

        #region constructor

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="step">Интервал сбора статистики; ноль - без интервала.</param>
        public TimeStatisticsCollector(TimeSpan step)
        {
            m_step = step;
            // Stopwatch timestamps are monotonic, so changes to the wall clock neither shorten nor
            // stretch an interval.
            m_intervalStart = Stopwatch.GetTimestamp();
        }

        #endregion

        #region public methods

        /// <summary>
        /// Добавляет замер времени.
        /// </summary>
        public void AddTime(TimeSpan time)
        {
            lock (m_sync)
            {
                DoStartNewIntervalIfNeeded();
                // The first sample of an interval sets both bounds; otherwise the zero left by a
                // reset would stick as the minimum.
                m_min = m_count == 0 || time < m_min ? time : m_min;
                m_max = m_count == 0 || time > m_max ? time : m_max;
                m_total += time;
                m_count++;
            }
        }

        /// <summary>
        /// Возвращает статистику за текущий интервал.
        /// </summary>
        public TimeStatistics GetStatistics()
        {
            lock (m_sync)
            {
                DoStartNewIntervalIfNeeded();
                // Example: samples of 10 ms and 30 ms give a total of 40 ms over a count of 2, so
                // the average is 20 ms. With no samples, the minimum, maximum and average are all
                // zero.
                var average = m_count == 0 ? TimeSpan.Zero : m_total / m_count;
                return new TimeStatistics(m_count, m_min, m_max, average);
            }
        }

        #endregion

        #region private methods

        private void DoStartNewIntervalIfNeeded()
        {
            // A zero or negative step never resets, so the statistics accumulate from
            // construction.
            if (m_step <= TimeSpan.Zero || Stopwatch.GetElapsedTime(m_intervalStart) < m_step)
            {
                return;
            }

            m_intervalStart = Stopwatch.GetTimestamp();
            m_count = 0;
            m_min = TimeSpan.Zero;
            m_max = TimeSpan.Zero;
            m_total = TimeSpan.Zero;
        }

        #endregion
    }
}

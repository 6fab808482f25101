using System;

namespace SydeVia.Wattle3.Caching
{
    /// <summary>
    /// Настройки кэша в памяти; задаются вызывающим кодом.
    /// </summary>
    public class MemoryCacheSettings
    {
        #region public types

        /// <summary>
        /// Режим истечения срока годности элемента.
        /// </summary>
        public enum ExpirationTimeoutMode
        {
            /// <summary>
            /// В точное время: через ExpirationTimeout после добавления.
            /// </summary>
            Absolute,

            /// <summary>
            /// По времени: через ExpirationTimeout после последнего обращения.
            /// </summary>
            Sliding
        }

        /// <summary>
        /// Поведение при нахождении элемента.
        /// </summary>
        public enum FoundBehaviorMode
        {
            /// <summary>
            /// Оставить элемент в кэше.
            /// </summary>
            Keep,

            /// <summary>
            /// Удалить элемент из кэша после выдачи.
            /// </summary>
            Remove
        }

        /// <summary>
        /// Значение настройки.
        /// </summary>
        public class Setting<T>
        {
            /// <summary>
            /// Конструктор.
            /// </summary>
            public Setting(T value)
            {
                Value = value;
            }

            /// <summary>
            /// Значение.
            /// </summary>
            public T Value { get; }
        }

        #endregion

        #region public properties

        /// <summary>
        /// Признак включения кэширования.
        /// </summary>
        public required Setting<bool> Enabled { get; init; }

        /// <summary>
        /// Частота поиска элементов с истёкшим сроком годности; null - по умолчанию.
        /// </summary>
        public Setting<TimeSpan?> PollingInterval { get; init; }

        /// <summary>
        /// Максимальное количество элементов; null - без ограничений.
        /// </summary>
        public Setting<long> MaxItems { get; init; }

        /// <summary>
        /// Фактор заполнения в процентах: доля элементов, остающихся после сжатия кэша.
        /// </summary>
        public required Setting<int> FillFactor { get; init; }

        /// <summary>
        /// Признак активного удаления элементов с истёкшим сроком годности.
        /// </summary>
        public required Setting<bool> ActiveExpired { get; init; }

        /// <summary>
        /// Режим истечения срока годности элемента.
        /// </summary>
        public required Setting<ExpirationTimeoutMode> ExpirationMode { get; init; }

        /// <summary>
        /// Срок годности элемента.
        /// </summary>
        public required Setting<TimeSpan> ExpirationTimeout { get; init; }

        /// <summary>
        /// Поведение при нахождении элемента.
        /// </summary>
        public required Setting<FoundBehaviorMode> FoundBehavior { get; init; }

        #endregion
    }
}

using System;
using System.Collections.Generic;
using SydeVia.Wattle3.Infrastructures.Interfaces.Monitors;

namespace SydeVia.Wattle3.Infrastructures.Monitors
{
    /// <summary>
    /// Базовый класс снимка состояния инфраструктурного монитора.
    /// </summary>
    public abstract class BaseSnapShotInfrastructureMonitor : ISnapShotInfrastructureMonitor
    {
        #region private members

        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly Dictionary<string, string> m_valueComments = new Dictionary<string, string>();

        #endregion

        #region constructor

        /// <summary>
        /// Конструктор.
        /// </summary>
        protected BaseSnapShotInfrastructureMonitor(IInfrastructureMonitor monitor, DateTimeOffset now)
        {
            Monitor = monitor;
            Now = now;
        }

        #endregion

        #region ISnapShotInfrastructureMonitor

        /// <summary>
        /// Монитор, с которого снят снимок.
        /// </summary>
        public IInfrastructureMonitor Monitor { get; }

        /// <summary>
        /// Время снимка.
        /// </summary>
        public DateTimeOffset Now { get; }

        /// <summary>
        /// Значения снимка по ключам.
        /// </summary>
        public IReadOnlyDictionary<string, object> Values => m_values;

        /// <summary>
        /// Комментарии к значениям по ключам (только заданные).
        /// </summary>
        public IReadOnlyDictionary<string, string> ValueComments => m_valueComments;

        #endregion

        #region protected methods

        /// <summary>
        /// Сохраняет значение (и комментарий, если он задан) под указанным ключом.
        /// </summary>
        protected void AddValue(string key, object value, string comment = null)
        {
            m_values[key] = value;
            if (comment is not null)
            {
                m_valueComments[key] = comment;
            }
        }

        #endregion
    }
}

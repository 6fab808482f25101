using System;
using System.Collections.Generic;
using SydeVia.Wattle3.Infrastructures.Interfaces.Monitors;

namespace SydeVia.Wattle3.Infrastructures.Monitors
{
    /// <summary>
    /// Базовый класс инфраструктурного монитора.
    /// </summary>
    public abstract class BaseInfrastructureMonitor : IInfrastructureMonitor
    {
        #region private members

        private readonly List<IInfrastructureMonitor> m_subMonitors = new List<IInfrastructureMonitor>();

        #endregion

        #region constructor

        /// <summary>
        /// Конструктор.
        /// </summary>
        protected BaseInfrastructureMonitor(Guid id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }

        #endregion

        #region IInfrastructureMonitor

        /// <summary>
        /// Идентификатор монитора.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// Имя монитора.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Описание монитора.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Вложенные мониторы.
        /// </summary>
        public IReadOnlyList<IInfrastructureMonitor> SubMonitors => m_subMonitors;

        /// <summary>
        /// Возвращает снимок состояния.
        /// </summary>
        public ISnapShotInfrastructureMonitor GetSnapShot()
        {
            return DoGetSnapShot();
        }

        #endregion

        #region public methods

        /// <summary>
        /// Добавляет вложенный монитор.
        /// </summary>
        public void AddSubMonitor(IInfrastructureMonitor monitor)
        {
            m_subMonitors.Add(monitor);
        }

        #endregion

        #region abstract members

        /// <summary>
        /// Создаёт снимок состояния.
        /// </summary>
        protected abstract ISnapShotInfrastructureMonitor DoGetSnapShot();

        #endregion
    }
}

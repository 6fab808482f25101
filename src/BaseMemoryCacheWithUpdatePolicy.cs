using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Internal;
using SydeVia.Wattle3.Common.Exceptions;
using SydeVia.Wattle3.Common.Interfaces;
using SydeVia.Wattle3.DomainObjects.Interfaces;
using SydeVia.Wattle3.Infrastructures.Interfaces.Monitors;
using SydeVia.Wattle3.Infrastructures.Monitors;
using SydeVia.Wattle3.Primitives;
using SydeVia.Wattle3.Utils;
using SydeVia.Wattle3.Caching.Interfaces;

namespace SydeVia.Wattle3.Caching;

/// <summary>
/// Кэш объектов в оперативной памяти <see cref="IMemoryCache{TObject,TIdentity}" /> с политикой исключения устаревших данных.
/// Кэш использует два вида <see cref="MemoryCacheActive" />: кэш объектов и кэш подозрительных идентификаторов, по которым может вернуться устаревший объект.
/// <para>В кэше объектов объекты хранятся в сериализованном виде.</para>
/// <para>Операции с кэшем объектов потокобезопасны.</para>
/// <para>Для огранизации потокобезопасности используется <see cref="ILocksPool{TIdentity}" />,</para>
/// <para>так как нельзя попасть в такую ситуацию, что в кэш объектов попадёт устаревший объект.</para>
/// <example>
/// <para>Сценарий 1:</para>
/// <par>http://xxxx/new          Within POST для {Id = Н}: ADD('Н', A)</par>
/// <para>http://xxxx/list?data=B Within GET  для {Id = Н}: FIND('Н')   ---> B</para>
/// <par>http://xxxx/delete       Within DEL  для {Id = Н}: REMOVE('Н') ---> НАЙДЕНО</par>
/// <para>http://xxxx/list?data=С Within GET  для {Id = Н}: FIND('Н')   ---> НЕ НАЙДЕНО --> ЗАГРУЗКА ИЗ БД --> C</para>
/// <par>http://xxxx/new          Within POST для {Id = Н}: ADD('Н', А) ---> ДОБАВЛЕНО</par>
/// </example>
/// После удаления из кэша объектов, пока не закончится время жизни подозрительного идентификатора в кэше <see cref="m_memoryCacheSuspectIdentities" />,
/// по нему будет ничего не найдено, даже если кэш объектов добавит объект с таким идентификатором. Время жизни подозрительного идентификатора
/// соответствует времени жизни объекта в кэше объекта.
///
/// <para>Сценарий 2:</para>
/// <par>http://xxxx/new          Within POST для {Id = Н}: ADD('Н', A)</par>
/// <para>http://xxxx/list?data=B Within GET  для {Id = Н}: FIND('Н')    ---> B</para>
/// <par>Истекло время жизни объекта  {Id = Н}</par>
/// <par>http://xxxx/new          Within PUT  для {Id = Н}: ADD('Н', А) ---> ДОБАВЛЕНО </par>
/// <para>http://xxxx/list?data=С Within GET  для {Id = Н}: FIND('Н')    ---> B (кэшировали старый объект, который был в БД (или такая ситуация) привели к противоречию)</para>
/// Судя по всему, хоть у <see cref="MemoryCacheActive" /> есть механизм нотификации о событии наступления истечения срока жизни объекта,
/// этот объект всё-таки можно будет получить по идентификатору из <see cref="MemoryCacheActive" />, хоть его нужно будет попозже удалить.
/// </summary>
/// <typeparam name="TObject">Тип объекта, хранимого в кэше.</typeparam>
/// <typeparam name="TIdentity">Тип идентификатора объекта, хранимого в кэше.</typeparam>
public abstract class BaseMemoryCacheWithUpdatePolicy<TObject, TIdentity>
  : IMemoryCache<TObject, TIdentity>
  , IDisposable
{
  /**
   * Замечания по реализации.
   * 
   * Обязательные требования:
   * - время жизни объекта не должно превысить SuspectIdentitiesExpirationTimeout секунд после вытеснения объекта
   *   из m_memoryCache; такое условие требует m_suspectIdentitiesExpirationTimeout >= m_expirationTimeout + SuspectIdentitiesExpirationTimeout
   *
   * ИЛИ
   *
   * - должны быть удалены все подозрительные идентификаторы при запуске
   */

  /// <summary>
  /// Кэш объектов. Если null, то кэш отключён.
  /// </summary>
  [AllowNull]
  private MemoryCache m_memoryCache;

  /// <summary>
  /// Опции сроков жизни в кэше объекта.
  /// </summary>
  private MemoryCacheEntryOptions m_memoryCacheEntryOptions;

  /// <summary>
  /// Сервис времени.
  /// </summary>
  private readonly ITimeService m_timeService;

  /// <summary>
  /// Срок хранения объекта в кэше.
  /// </summary>
  private readonly TimeSpan m_expirationTimeout;

  /// <summary>
  /// Поведение при успешном обращении в поиске объекта в кэше.
  /// </summary>
  private readonly MemoryCacheSettings.FoundBehaviorMode m_foundBehavior;

  /// <summary>
  /// Опции создания кэша.
  /// </summary>
  private readonly MemoryCacheOptions m_memoryCacheOptions;

  /// <summary>
  /// Пул рассинхронизаторов.
  /// </summary>
  [AllowNull]
  private ILocksPool<TIdentity> m_locksPool;

  /// <summary>
  /// Кэш горячих объектов.
  /// </summary>
  [AllowNull]
  private IMemoryCacheSlim<MemoryEntry<TObject>, TIdentity> m_hotObjectsCache;

  #region  Кэш идентификаторов

  /// <summary>
  /// Срок жизни подозрительного идентификатора соответствует сроку жизни объекта в кэше.
  /// </summary>
  private readonly TimeSpan m_suspectIdentitiesExpirationTimeout;

  /// <summary>
  /// Монитор инфраструктуры кэша объектов.
  /// </summary>
  protected readonly InfrastructureMonitorMemoryCache m_memoryCacheInfrastructureMonitor;

  /// <summary>
  /// Кэш подозрительных идентификаторов. Если null, то кэш отключён.
  /// </summary>
  [AllowNull]
  private MemoryCache m_memoryCacheSuspectIdentities;

  #endregion

  #region Встраиваемые методы

  /// <summary>
  /// Получить идентификатор объекта. Потокобезопасный метод.
  /// </summary>
  /// <param name="instance">Объект, для которого нужно вернуть идентификатор.</param>
  /// <returns>Идентификатор объекта.</returns>
  protected abstract TIdentity DoGetIdentity(TObject instance);

  /// <summary>
  /// С каким объектом нужно соотносить. Если null, то объект не определён и при попытке добавить новый объект, он не будет добавлен.
  /// Потокобезопасный метод.
  /// </summary>
  protected abstract MemoryCacheSelectObjectResult DoSelectObject(byte[] existsInstanceData, TObject newInstance);

  /// <summary>
  /// Получить объект по данным в кэше. Потокобезопасный метод.
  /// </summary>
  /// <param name="data">Данные объекта, по которым нужно вернуть объект.</param>
  /// <returns>Объект.</returns>
  protected abstract TObject DoGetObjectInstance(byte[] data);

  /// <summary>
  /// Получить данные кэша по объекту. Потокобезопасный метод.
  /// </summary>
  /// <param name="instance">Объект, для которого нужно вернуть данные.</param>
  /// <returns>Данные объекта.</returns>
  protected abstract byte[] DoGetObjectBytes(TObject instance);

  #endregion

  /// <summary>
  /// Создать экземпляр класса. Потокобезопасный конструктор.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  protected BaseMemoryCacheWithUpdatePolicy(
    ITimeService timeService,
    MemoryCacheSettings settings,
    Guid id,
    string name,
    string description,
    ILocksPool<TIdentity> locksPool,
    IExceptionPolicy exceptionPolicy,
    int suspectIdentitiesExpirationTimeoutSeconds = 30,
    TimeSpan? timeStatisticsStep = default(TimeSpan?),
    IMemoryCacheSlim<MemoryEntry<TObject>, TIdentity> hotObjectsCache = null)
  {
    if (timeService is null) { throw new ArgumentNullException(nameof(timeService)); };
    if (settings is null) { ThrowsHelper.ThrowArgumentNullException(nameof(settings)); return; }
    if (name is null) { ThrowsHelper.ThrowArgumentNullException(nameof(name)); return; }
    if (description is null) { ThrowsHelper.ThrowArgumentNullException(nameof(description)); return; }
    if (locksPool is null) { ThrowsHelper.ThrowArgumentNullException(nameof(locksPool)); return; }
    if (exceptionPolicy is null) { ThrowsHelper.ThrowArgumentNullException(nameof(exceptionPolicy)); return; }
    if (suspectIdentitiesExpirationTimeoutSeconds < 1) { ThrowsHelper.ThrowArgumentOutOfRangeException(nameof(suspectIdentitiesExpirationTimeoutSeconds)); return; }
    if (timeStatisticsStep.HasValue && timeStatisticsStep.Value < TimeSpan.Zero) { ThrowsHelper.ThrowArgumentOutOfRangeException(nameof(timeStatisticsStep), timeStatisticsStep, "Интервал сбора статистики"); return; }

    /**
     * MemoryCache применяется по двум принципам:
     * - ограничение размера кэша через SizeLimit, когда превышен лимит, всё старое удаляется через ExpirationScanFrequency.
     * - динамическая очистка старого кэша через ExpirationScanFrequency
     *
     * Ограничение размера кэша в SizeLimit элементов - нужно устанавливать SizeLimit в 1 при добавлении элемента.
     */

    m_locksPool = locksPool;
    m_hotObjectsCache = hotObjectsCache;
    m_timeService = timeService;

    // When disabled, m_memoryCache and m_memoryCacheSuspectIdentities stay null; every public
    // method checks m_memoryCache first and never touches the suspect cache in that case.
    if (settings.Enabled.Value)
    {
      // Основной кэш
      m_memoryCacheOptions = new MemoryCacheOptions();
      if (settings.PollingInterval?.Value.HasValue == true) { m_memoryCacheOptions.ExpirationScanFrequency = settings.PollingInterval.Value!.Value; }
      m_memoryCacheOptions.SizeLimit = settings.MaxItems?.Value;
      // FillFactor is a percentage kept after compaction; FillFactor 80 gives CompactionPercentage
      // (100 - 80) / 100 = 0.2, so compaction removes 20% of entries.
      m_memoryCacheOptions.CompactionPercentage = (100d - settings.FillFactor.Value) / 100;
      // Both caches read time through m_timeService, so expiry follows the same clock as the
      // absolute deadlines computed from m_timeService.Now.
      m_memoryCacheOptions.Clock = new SystemClock(m_timeService);
      if (settings.ActiveExpired.Value)
      {
        m_memoryCache = new MemoryCacheActive(m_memoryCacheOptions, exceptionPolicy);
      }
      else
      {
        m_memoryCache = new MemoryCache(m_memoryCacheOptions);
      }

      // В m_memoryCacheEntryOptions фиксируются только политики истечения срока жизни объекта, а сам объект в кэше представляет собой массив байт
      if (settings.ExpirationMode.Value == MemoryCacheSettings.ExpirationTimeoutMode.Absolute)
      {
        // In Absolute mode m_memoryCacheEntryOptions stays null; GetValues relies on that null to
        // report the policy, and DoGetMemoryCacheEntryOptions relies on it to build per-entry
        // deadlines.
        m_expirationTimeout = settings.ExpirationTimeout.Value;
      }
      else
      {
        m_memoryCacheEntryOptions = new MemoryCacheEntryOptions().SetSlidingExpiration(settings.ExpirationTimeout.Value).RegisterPostEvictionCallback(DoRemovedCallback);
      }

      // Поведения при находе объекта
      m_foundBehavior = settings.FoundBehavior.Value;

      // Кэш подозрительных идентификаторов
      MemoryCacheOptions memoryCacheOptionsSuspectIdentities = new MemoryCacheOptions();
      m_suspectIdentitiesExpirationTimeout = TimeSpan.FromSeconds(suspectIdentitiesExpirationTimeoutSeconds);
      // The suspect cache is scanned as often as its marks live, so an expired mark may linger up
      // to about one more timeout before its eviction callback runs.
      memoryCacheOptionsSuspectIdentities.ExpirationScanFrequency = m_suspectIdentitiesExpirationTimeout;
      // The suspect cache gets the same item limit as the object cache, and compaction can drop
      // marks early.
      memoryCacheOptionsSuspectIdentities.SizeLimit = settings.MaxItems?.Value;
      memoryCacheOptionsSuspectIdentities.CompactionPercentage = (100d - settings.FillFactor.Value) / 100;
      memoryCacheOptionsSuspectIdentities.Clock = new SystemClock(m_timeService);
      // The suspect cache always uses MemoryCacheActive, whatever ActiveExpired says, because its
      // eviction callback is what removes stored bytes.
      m_memoryCacheSuspectIdentities = new MemoryCacheActive(memoryCacheOptionsSuspectIdentities, exceptionPolicy);
    }

    // A missing statistics step is passed as TimeSpan.Zero.
    m_memoryCacheInfrastructureMonitor = new InfrastructureMonitorMemoryCache(id, name, description, this, m_timeService, timeStatisticsStep ?? TimeSpan.Zero);
    // The lock pool's own monitor is attached as a sub-monitor, so lock statistics appear under
    // this cache.
    m_memoryCacheInfrastructureMonitor.AddSubMonitor(m_locksPool.InfrastructureMonitor);
  }

  /// <summary>
  /// Деструктор.
  /// </summary>
  ~BaseMemoryCacheWithUpdatePolicy()
  {
    Dispose(false);
  }

  #region Свойства

  /// <summary>
  /// <inheritdoc cref="IMemoryCacheSlim{TObject,TIdentity}.InfrastructureMonitor" />
  /// </summary>
  public IInfrastructureMonitorMemoryCacheWithUpdatePolicy InfrastructureMonitor { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_memoryCacheInfrastructureMonitor; }

  /// <summary>
  /// Мониторинг инфраструктуры.
  /// </summary>
  IInfrastructureMonitorMemoryCache IMemoryCacheSlim<TObject, TIdentity>.InfrastructureMonitor { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_memoryCacheInfrastructureMonitor; }

  /// <summary>
  /// <inheritdoc cref="IMemoryCacheSlim{TObject,TIdentity}.Count" />
  /// </summary>
  public long Count { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_memoryCache?.Count ?? 0; }

  /// <summary>
  /// <inheritdoc cref="IMemoryCacheSlim{TObject,TIdentity}.Enabled" />
  /// </summary>
  public bool Enabled { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_memoryCache is not null; }

  #endregion

  #region Методы (public)

  /// <summary>
  /// <inheritdoc cref="IMemoryCacheSlim{TObject,TIdentity}.Add(TObject)" />
  /// <para>Потокобезопасный метод.</para>
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void Add(TObject instance)
  {
    // The null check runs before any counter, so a rejected call leaves the statistics unchanged.
    if (instance is null) { ThrowsHelper.ThrowArgumentNullException(nameof(instance)); }

    m_memoryCacheInfrastructureMonitor.IncrementCountAdd();
    if (m_memoryCache is null)
    {
      m_memoryCacheInfrastructureMonitor.IncrementCountNotAdded();
      return;
    }

    // The identity comes from the subclass; Add(TIdentity, TObject) skips this step and trusts the
    // caller's identity.
    TIdentity identity = DoGetIdentity(instance);

    DoAdd(identity, instance);
  }

  /// <summary>
  /// <inheritdoc cref="IMemoryCacheSlim{TObject,TIdentity}.Add(TIdentity,TObject)" />
  /// <para>Потокобезопасный метод.</para>
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void Add(TIdentity identity, TObject instance)
  {
    if (instance is null) { ThrowsHelper.ThrowArgumentNullException(nameof(instance)); }

    m_memoryCacheInfrastructureMonitor.IncrementCountAdd();
    if (m_memoryCache is null)
    {
      m_memoryCacheInfrastructureMonitor.IncrementCountNotAdded();
      return;
    }

    DoAdd(identity, instance);
  }

  /// <summary>
  /// <inheritdoc cref="IMemoryCacheSlim{TObject,TIdentity}.Exists(TIdentity)" />
  /// <para>Потокобезопасный метод.</para>
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public bool Exists(TIdentity identity)
  {
    m_memoryCacheInfrastructureMonitor.IncrementCountFind();
    if (m_memoryCache is null)
    {
      m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
      return false;
    }

    // A suspect identity reports as absent even if bytes exist, the same rule TryGet applies.
    if (m_memoryCacheSuspectIdentities.TryGetValue(identity, out _))
    {
      m_memoryCacheInfrastructureMonitor.IncrementCountNotFoundAsSuspect();
      return false;
    }

    bool result = m_memoryCache.TryGetValue(identity, out _);
    if (result)
    {
      m_memoryCacheInfrastructureMonitor.IncrementCountFound();
      return result;
    }

    m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
    return result;
  }

  /// <summary>
  /// <inheritdoc cref="IMemoryCacheSlim{TObject,TIdentity}.TryGet(TIdentity,out TObject)" />
  /// <para>Потокобезопасный метод.</para>
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public bool TryGet(TIdentity identity, out TObject instance)
  {
    m_memoryCacheInfrastructureMonitor.IncrementCountFind();
    if (m_memoryCache is null)
    {
      m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
      instance = default;
      return false;
    }

    // A suspect identity always reads as a miss, even when bytes for it are still stored; this
    // keeps a just-removed or just-expired value from being served.
    if (m_memoryCacheSuspectIdentities.TryGetValue(identity, out _))
    {
      m_memoryCacheInfrastructureMonitor.IncrementCountNotFoundAsSuspect();
      instance = default;
      return false;
    }

    if (m_memoryCache.TryGetValue(identity, out var data))
    {
      // In Remove mode a hit is a one-time read: the identity is marked suspect and its bytes
      // dropped, so the next lookup misses until the mark expires.
      if (m_foundBehavior == MemoryCacheSettings.FoundBehaviorMode.Remove)
      {
        m_memoryCacheInfrastructureMonitor.IncrementCountRemove();
        // The mark is set before the bytes are removed, the same order used in Remove, so no
        // reader finds the identity unmarked with its bytes already gone.
        DoAddSuspectIdentity(identity);
        m_memoryCache.Remove(identity);
      }

      m_memoryCacheInfrastructureMonitor.IncrementCountFound();

      // Быстрое получение горячих объектов без использования метода работы с массивом байт DoGetObjectInstance()
#pragma warning disable S2589 // Ложное предупреждение, что  m_hotObjectsCache всегда истина, так как это тестовый свойство, истинно, если ILocksPool есть, а тестируется m_hotObjectsCache
      if (m_hotObjectsCache is not null)
#pragma warning restore S2589
      {
        if (m_hotObjectsCache.TryGet(identity, out var memoryEntry))
        {
          if (m_foundBehavior == MemoryCacheSettings.FoundBehaviorMode.Remove)
          {
            // In Remove mode the hot copy is dropped as well, yet the instance it holds is still
            // returned below if its bytes match.
            m_hotObjectsCache.Remove(identity);
          }

          // Reference comparison of the byte arrays: the hot copy is trusted only if it wraps the
          // very array now stored, so a replacement written through DoAddToMemoryCache makes the
          // hot copy miss and it is rebuilt below.
          if (memoryEntry.Data == data)
          {
            // Получение горячего закэшированного объекта
            instance = memoryEntry.Instance;
            return true;
          }
        }

        // The value is always a byte array written by DoAddToMemoryCache, which makes this cast
        // hold.
        var dataBytes = (byte[])data;
        instance = DoGetObjectInstance(dataBytes);
        // Фиксация обёрнутого объекта в горячем кэше
        if (m_foundBehavior != MemoryCacheSettings.FoundBehaviorMode.Remove)
        {
          m_hotObjectsCache.Add(identity, new MemoryEntry<TObject>(instance, dataBytes));
        }
      }
      else
      {
        var dataBytes = (byte[])data;
        instance = DoGetObjectInstance(dataBytes);
      }

      return true;
    }

    m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
    instance = default;
    return false;
  }

  /// <summary>
  /// <inheritdoc cref="IMemoryCacheSlim{TObject,TIdentity}.Remove(TIdentity)" />
  /// <para>Потокобезопасный метод.</para>
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void Remove(TIdentity identity)
  {
    m_memoryCacheInfrastructureMonitor.IncrementCountRemove();
    // With the cache disabled nothing is stored, so only the counter changes.
    if (m_memoryCache is null) { return; }

    // The identity is marked suspect before its bytes are removed, so a concurrent reader sees
    // either the mark or nothing, never an unmarked empty slot that DoAdd could fill with an older
    // instance.
    DoAddSuspectIdentity(identity);
    m_memoryCache.Remove(identity);
    m_hotObjectsCache?.Remove(identity);
  }

  /// <summary>
  /// Освобождение занятых ресурсов.
  /// </summary>
  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  #endregion

  #region Методы (public) - снимки мониторов

  /// <summary>
  /// Снимок монитора инфраструктуры <see cref="BaseMemoryCacheWithUpdatePolicy{TObject,TIdentity}" />.
  /// </summary>
  protected class SnapShotInfrastructureMonitorMemoryCache
    : BaseSnapShotInfrastructureMonitor, ISnapShotInfrastructureMonitorMemoryCacheWithUpdatePolicy
  {
    /// <summary>
    /// Создание экземпляра класса.
    /// </summary>
    /// <param name="monitor">Монитор, снимок данных которого нужно создать.</param>
    /// <param name="values">Значения.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public SnapShotInfrastructureMonitorMemoryCache(IInfrastructureMonitor monitor, SnapShotValues values)
      : base(monitor, values.Now)
    {
      Uptime = values.Uptime;
      Count = values.Count;
      CountSuspectIdentities = values.CountSuspectIdentities;
      CountRemove = values.CountRemove;
      CountFind = values.CountFind;
      CountFound = values.CountFound;
      CountNotFound = values.CountNotFound;
      CountNotFoundAsSuspect = values.CountNotFoundAsSuspect;
      CountAdd = values.CountAdd;
      CountAdded = values.CountAdded;
      CountNotAdded = values.CountNotAdded;
      CountNotAddedByLock = values.CountNotAddedByLock;
      Enabled = values.Enabled;
      CountRemovedAsExpired = values.CountRemovedAsExpired;
      Settings = values.Settings;
      TimeAdded = values.TimeAdded;
      TimeNotAdded = values.TimeNotAdded;
      TimeNotAddedByLock = values.TimeNotAddedByLock;
      Comments = values.Comments;
      CountActiveStartScanForExpiredItems = values.CountActiveStartScanForExpiredItems;

      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Uptime, Uptime, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Count, Count, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountSuspectIdentities, CountSuspectIdentities, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountRemove, CountRemove, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountFind, CountFind, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountFound, CountFound, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotFound, CountNotFound, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotFoundAsSuspect, CountNotFoundAsSuspect, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountAdd, CountAdd, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountAdded, CountAdded, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotAdded, CountNotAdded, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotAddedByLock, CountNotAddedByLock, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Enabled, Enabled, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountRemovedAsExpired, CountRemovedAsExpired, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Settings, Settings, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.TimeAdded, TimeAdded, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.TimeNotAdded, TimeNotAdded, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.TimeNotAddedByLock, TimeNotAddedByLock, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Comments, Comments, null);
      AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountActiveStartScanForExpiredItems, CountActiveStartScanForExpiredItems, null);
    }

    /// <summary>
    /// Время работы кэша.
    /// </summary>
    public TimeSpan Uptime { get; }

    /// <summary>
    /// Количество объектов, хранимых в кэше.
    /// </summary>
    public long Count { get; }

    /// <summary>
    /// Количество объектов, хранимых в кэше подозрительных идентификаторов.
    /// </summary>
    public long CountSuspectIdentities { get; }

    /// <summary>
    /// Количество операций удаления.
    /// </summary>
    public long CountRemove { get; }

    /// <summary>
    /// Количество поисков объекта.
    /// </summary>
    public long CountFind { get; }

    /// <summary>
    /// Количество успешных поисков объекта.
    /// </summary>
    public long CountFound { get; }

    /// <summary>
    /// Количество НЕ успешных поисков объекта.
    /// </summary>
    public long CountNotFound { get; }

    /// <summary>
    /// Количество объектов, которые нашлись, но были отброшены, как подозрительные.
    /// </summary>
    public long CountNotFoundAsSuspect { get; }

    /// <summary>
    /// Количество попыток добавления объектов в кэш.
    /// </summary>
    public long CountAdd { get; }

    /// <summary>
    /// Количество успешных добавлений объектов в кэш.
    /// </summary>
    public long CountAdded { get; }

    /// <summary>
    /// Количество НЕ успешных попыток добавления объектов в кэш.
    /// </summary>
    public long CountNotAdded { get; }

    /// <summary>
    /// Количество попыток добавления объектов в кэш, завершившихся ошибкой из-за рассинхронизатора.
    /// </summary>
    public long CountNotAddedByLock { get; }

    /// <summary>флаг активности кэша.
    /// </summary>
    public bool Enabled { get; }

    /// <summary>
    /// Количество объектов, удалённых из-за установленного времени жизни.
    /// </summary>
    public long CountRemovedAsExpired { get; }

    /// <summary>
    /// Настройки кэша.
    /// </summary>
    public string Settings { get; }

    /// <summary>
    /// Статистика времени работы успешного добавления объектов.
    /// </summary>
    public TimeStatistics TimeAdded { get; }

    /// <summary>
    /// Статистика времени работы НЕ успешного добавления объектов.
    /// </summary>
    public TimeStatistics TimeNotAdded { get; }

    /// <summary>
    /// Статистика времени работы НЕ успешного добавления объектов из-за рассинхронизатора (блокирующий вызов).
    /// </summary>
    public TimeStatistics TimeNotAddedByLock { get; }

    /// <summary>
    /// Комментарии.
    /// </summary>
    public string Comments { get; }

    /// <summary>
    /// Загальное количество запусков сканирований объектов с истекшим сроком действия.
    /// </summary>
    public long CountActiveStartScanForExpiredItems { get; }

    /// <summary>
    /// Количество успешных операций удаления элементов, потому что операция была удалением
    /// </summary>
    public long CountRemoveFound { get; }

    /// <summary>
    /// Количество неуспешных операций удаления элементов, потому что операция была удалением
    /// </summary>
    public long CountRemoveNotFound { get; }

    #region Класс-значения снимка состояний данных монитора ---------------------------------------
    /// <summary>
    /// Класс-значения снимка состояний данных монитора.
    /// </summary>
    /// <remarks>
    /// Создание экземпляра класса.
    /// </remarks>
    /// <param name="now">Текущее время снимка.</param>
    /// <param name="uptime">Время непрерывной работы инстанции в секундах.</param>
    /// <param name="count">Количество объектов, хранимых в кэше.</param>
    /// <param name="countSuspectIdentities">Количество объектов, хранимых в кэше подозрительных идентификаторов.</param>
    /// <param name="countRemove">Количество операций удаления.</param>
    /// <param name="countFind">Количество поисков объекта.</param>
    /// <param name="countFound">Количество успешных поисков объекта.</param>
    /// <param name="countNotFound">Количество НЕ успешных поисков объекта.</param>
    /// <param name="countNotFoundAsSuspect">Количество объектов, которые нашлись, но были отброшены, как подозрительные.</param>
    /// <param name="countAdd">Количество попыток добавления объектов в кэш.</param>
    /// <param name="countAdded">Количество успешных попыток добавления объектов в кэш.</param>
    /// <param name="countNotAdded">Количество НЕ успешных попыток добавления объектов в кэш.</param>
    /// <param name="countNotAddedByLock">Количество попыток добавления объектов в кэш, завершившихся ошибкой из-за рассинхронизатора.</param>
    /// <param name="enabled">Флаг активности кэша.</param>
    /// <param name="countRemovedAsExpired">Количество объектов, удалённых из-за установленного времени жизни.</param>
    /// <param name="settings">Настройки кэша.</param>
    /// <param name="timeAdded">Статистика времени работы успешного добавления объектов.</param>
    /// <param name="timeNotAdded">Статистика времени работы НЕ успешного добавления объектов.</param>
    /// <param name="timeNotAddedByLock">Статистика времени работы НЕ успешного добавления объектов из-за рассинхронизатора (блокирующий вызов).</param>
    /// <param name="comments">Комментарии.</param>
    /// <param name="countActiveStartScanForExpiredItems"><inheritdoc cref="CountActiveStartScanForExpiredItems" path="/summary" /></param>
    public class SnapShotValues(
      DateTimeOffset now,
      TimeSpan uptime,
      long count,
      long countSuspectIdentities,
      long countRemove,
      long countFind,
      long countFound,
      long countNotFound,
      long countNotFoundAsSuspect,
      long countAdd,
      long countAdded,
      long countNotAdded,
      long countNotAddedByLock,
      bool enabled,
      long countRemovedAsExpired,
      string settings,
      TimeStatistics timeAdded,
      TimeStatistics timeNotAdded,
      TimeStatistics timeNotAddedByLock,
      string comments,
      long countActiveStartScanForExpiredItems)
    {
      /// <summary>
      /// Текущее время снимка.
      /// </summary>
      public readonly DateTimeOffset Now = now;

      /// <summary>
      /// Время непрерывной работы инстанции в секундах.
      /// </summary>
      public readonly TimeSpan Uptime = uptime;

      /// <summary>
      /// Количество объектов, хранимых в кэше.
      /// </summary>
      public readonly long Count = count;

      /// <summary>
      /// Количество объектов, хранимых в кэше подозрительных идентификаторов.
      /// </summary>
      public readonly long CountSuspectIdentities = countSuspectIdentities;

      /// <summary>
      /// Количество операций удаления.
      /// </summary>
      public readonly long CountRemove = countRemove;

      /// <summary>
      /// Количество поисков объекта.
      /// </summary>
      public readonly long CountFind = countFind;

      /// <summary>
      /// Количество успешных поисков объекта.
      /// </summary>
      public readonly long CountFound = countFound;

      /// <summary>
      /// Количество НЕ успешных поисков объекта.
      /// </summary>
      public readonly long CountNotFound = countNotFound;

      /// <summary>
      /// Количество объектов, которые нашлись, но были отброшены, как подозрительные.
      /// </summary>
      public readonly long CountNotFoundAsSuspect = countNotFoundAsSuspect;

      /// <summary>
      /// Количество попыток добавления объектов в кэш.
      /// </summary>
      public readonly long CountAdd = countAdd;

      /// <summary>
      /// Количество успешных попыток добавления объектов в кэш.
      /// </summary>
      public readonly long CountAdded = countAdded;

      /// <summary>
      /// Количество НЕ успешных попыток добавления объектов в кэш.
      /// </summary>
      public readonly long CountNotAdded = countNotAdded;

      /// <summary>
      /// Количество попыток добавления объектов в кэш, завершившихся ошибкой из-за рассинхронизатора.
      /// </summary>
      public readonly long CountNotAddedByLock = countNotAddedByLock;

      /// <summary>
      /// Флаг активности кэша
      /// </summary>
      public readonly bool Enabled = enabled;

      /// <summary>
      /// Количество объектов, удалённых из-за установленного времени жизни.
      /// </summary>
      public readonly long CountRemovedAsExpired = countRemovedAsExpired;

      /// <summary>
      /// Настройки кэша.
      /// </summary>
      public readonly string Settings = settings;

      /// <summary>
      /// Статистика времени работы успешного добавления объектов.
      /// </summary>
      public readonly TimeStatistics TimeAdded = timeAdded;

      /// <summary>
      /// Статистика времени работы НЕ успешного добавления объектов.
      /// </summary>
      public readonly TimeStatistics TimeNotAdded = timeNotAdded;

      /// <summary>
      /// Статистика времени работы НЕ успешного добавления объектов из-за рассинхронизатора (блокирующий вызов).
      /// </summary>
      public readonly TimeStatistics TimeNotAddedByLock = timeNotAddedByLock;

      /// <summary>
      /// Комментарии.
      /// </summary>
      public readonly string Comments = comments;

      /// <summary>
      /// Загальное количество запусков сканирований объектов с истекшим сроком действия.
      /// </summary>
      public readonly long CountActiveStartScanForExpiredItems = countActiveStartScanForExpiredItems;
    }

    #endregion
  }
  #endregion

  #region Методы (public) - мониторы
  /// <summary>
  /// Монитор инфраструктуры <see cref="BaseMemoryCacheWithUpdatePolicy{TObject,TIdentity}" />.
  /// </summary>
  /// <remarks>
  /// Создание экземпляра класса.
  /// </remarks>
  /// <param name="id">Идентификатор.</param>
  /// <param name="name">Наименование монитора.</param>
  /// <param name="description">Описание монитора.</param>
  /// <param name="owner">Наблюдаемый кэш.</param>
  /// <param name="timeService">Сервис времени.</param>
  /// <param name="timeStatisticsStep">Интервал сбора статистики.</param>
  protected class InfrastructureMonitorMemoryCache(
    Guid id,
    string name,
    string description,
    BaseMemoryCacheWithUpdatePolicy<TObject, TIdentity> owner,
    ITimeService timeService,
    TimeSpan timeStatisticsStep)
    : BaseInfrastructureMonitor(id, name, description), IInfrastructureMonitorMemoryCacheWithUpdatePolicy
  {
    /// <summary>
    /// Наблюдаемый кэш.
    /// </summary>
    private readonly BaseMemoryCacheWithUpdatePolicy<TObject, TIdentity> m_owner = owner;

    /// <summary>
    /// Сервис времени.
    /// </summary>
    private readonly ITimeService m_timeService = timeService;

    /// <summary>
    /// Количество операций удаления.
    /// </summary>
    private long m_countRemove;

    /// <summary>
    /// Количество поисков объекта.
    /// </summary>
    private long m_countFind;

    /// <summary>
    /// Количество успешных поисков объекта.
    /// </summary>
    private long m_countFound;

    /// <summary>
    /// Количество НЕ успешных поисков объекта.
    /// </summary>
    private long m_countNotFound;

    /// <summary>
    /// Количество объектов, которые нашлись, но были отброшены, как подозрительные.
    /// </summary>
    private long m_countNotFoundAsSuspect;

    /// <summary>
    /// Количество попыток добавления объектов в кэш.
    /// </summary>
    private long m_countAdd;

    /// <summary>
    /// Количество успешных попыток добавления объектов в кэш.
    /// </summary>
    private long m_countAdded;

    /// <summary>
    /// Количество НЕ успешных попыток добавления объектов в кэш.
    /// </summary>
    private long m_countNotAdded;

    /// <summary>
    /// Количество попыток добавления объектов в кэш, завершившихся ошибкой из-за рассинхронизатора.
    /// </summary>
    private long m_countNotAddedByLock;

    /// <summary>
    /// Момент времени создания монитора.
    /// </summary>
    private readonly DateTimeOffset m_startTime = timeService.Now;

    /// <summary>
    /// Количество объектов, удалённых из-за установленного времени жизни.
    /// </summary>
    private long m_countRemovedAsExpired;

    /// <summary>
    /// Статистика времени работы успешного добавления объектов.
    /// </summary>
    private readonly TimeStatisticsCollector m_timeAdded = new TimeStatisticsCollector(timeStatisticsStep);

    /// <summary>
    /// Статистика времени работы НЕ успешного добавления объектов.
    /// </summary>
    private readonly TimeStatisticsCollector m_timeNotAdded = new TimeStatisticsCollector(timeStatisticsStep);

    /// <summary>
    /// Статистика времени работы НЕ успешного добавления объектов из-за рассинхронизатора (блокирующий вызов).
    /// </summary>
    private readonly TimeStatisticsCollector m_timeNotAddedByLock = new TimeStatisticsCollector(timeStatisticsStep);

    /// <summary>
    /// Монитор инфраструктуры  нижележащего кэша объектов.
    /// </summary>
    public IInfrastructureMonitorMemoryCache InfrastructureMonitorHotCache => m_owner.m_hotObjectsCache?.InfrastructureMonitor;

    /// <summary>
    /// Вернуть значения для снимка.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected virtual SnapShotInfrastructureMonitorMemoryCache.SnapShotValues GetValues()
    {
#pragma warning disable CS0618 // Тип или член устарел
      var now = m_timeService.Now;
      var uptime = now - m_startTime;

      var sb = new StringBuilder();
      if (m_owner.m_memoryCache is not null)
      {
        if (m_owner.m_memoryCacheOptions.SizeLimit.HasValue) { sb.AppendLine($"Максимальное количество элементов: {m_owner.m_memoryCacheOptions.SizeLimit.Value}"); }
        else { sb.AppendLine("Максимальное количество элементов: Нет ограничений"); }

        sb.AppendLine($"Поведение при нахождении элемента: {m_owner.m_foundBehavior}");
        sb.AppendLine($"Частота нахождения элементов с истёкшим сроком годности: {m_owner.m_memoryCacheOptions.ExpirationScanFrequency}");
        // This reverses the conversion done in the constructor, turning CompactionPercentage 0.2
        // back into a fill factor of 80 %.
        sb.AppendLine($"Фактор заполнения: {-100 * m_owner.m_memoryCacheOptions.CompactionPercentage + 100} %");
        sb.AppendLine();
        // A non-null entry option object means Sliding mode, as set in the constructor.
        if (m_owner.m_memoryCacheEntryOptions is not null)
        {
          sb.AppendLine("Политика удаления элемента: По времени");
          sb.AppendLine($"Интервал удаления элемента: {m_owner.m_memoryCacheEntryOptions.SlidingExpiration}");
        }
        else
        {
          sb.AppendLine("Политика удаления элемента: В точное время");
          sb.AppendLine($"Интервал существования элемента: {m_owner.m_expirationTimeout}");
        }
      }
      else
      {
        sb.Append("Отключено.");
      }

      var startScanCount = 0L;
      // The scan counter exists only on MemoryCacheActive, so a plain MemoryCache reports 0.
      if (m_owner.m_memoryCache is MemoryCacheActive activeCache)
      {
        startScanCount = activeCache.CountStartScanForExpiredItems;
      }

      return new SnapShotInfrastructureMonitorMemoryCache.SnapShotValues(now,
        uptime,
        m_owner.m_memoryCache?.Count ?? 0L,
        m_owner.m_memoryCacheSuspectIdentities?.Count ?? 0,
        m_countRemove,
        m_countFind,
        m_countFound,
        m_countNotFound,
        m_countNotFoundAsSuspect,
        m_countAdd,
        m_countAdded,
        m_countNotAdded,
        m_countNotAddedByLock,
        m_owner.m_memoryCache is not null,
        m_countRemovedAsExpired,
        sb.ToString(),
        m_timeAdded.GetStatistics(),
        m_timeNotAdded.GetStatistics(),
        m_timeNotAddedByLock.GetStatistics(),
        string.Empty,
        startScanCount);
#pragma warning restore CS0618 // Тип или член устарел
    }

    /// <summary>
    /// <inheritdoc cref="BaseInfrastructureMonitor.DoGetSnapShot" />
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected override ISnapShotInfrastructureMonitor DoGetSnapShot()
    {
      var values = GetValues();
      return new SnapShotInfrastructureMonitorMemoryCache(this, values);
    }

    /// <summary>
    /// <inheritdoc cref="IInfrastructureMonitorMemoryCache.GetSnapShot" />
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    ISnapShotInfrastructureMonitorMemoryCache IInfrastructureMonitorMemoryCache.GetSnapShot()
    {
      // Both interface casts rely on DoGetSnapShot returning a
      // SnapShotInfrastructureMonitorMemoryCache, which implements both interfaces.
      return (ISnapShotInfrastructureMonitorMemoryCache)DoGetSnapShot();
    }

    /// <summary>
    /// <inheritdoc cref="IInfrastructureMonitorMemoryCacheWithUpdatePolicy.GetSnapShot" />
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    ISnapShotInfrastructureMonitorMemoryCacheWithUpdatePolicy IInfrastructureMonitorMemoryCacheWithUpdatePolicy.GetSnapShot()
    {
      return (ISnapShotInfrastructureMonitorMemoryCacheWithUpdatePolicy)DoGetSnapShot();
    }

    /// <summary>
    /// Увеличить <see cref="m_countRemovedAsExpired" /> на 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void IncrementCountRemovedAsExpired()
    {
      Interlocked.Increment(ref m_countRemovedAsExpired);
    }

    /// <summary>
    /// Увеличить <see cref="m_countRemove" /> на 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void IncrementCountRemove()
    {
      Interlocked.Increment(ref m_countRemove);
    }

    /// <summary>
    /// Увеличить <see cref="m_countFind" /> на 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void IncrementCountFind()
    {
      Interlocked.Increment(ref m_countFind);
    }

    /// <summary>
    /// Увеличить <see cref="m_countFound" /> на 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void IncrementCountFound()
    {
      Interlocked.Increment(ref m_countFound);
    }

    /// <summary>
    /// Увеличить <see cref="m_countNotFound" /> на 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void IncrementCountNotFound()
    {
      Interlocked.Increment(ref m_countNotFound);
    }

    /// <summary>
    /// Увеличить <see cref="m_countNotFoundAsSuspect" /> на 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void IncrementCountNotFoundAsSuspect()
    {
      Interlocked.Increment(ref m_countNotFoundAsSuspect);
    }

    /// <summary>
    /// Увеличить <see cref="m_countAdd" /> на 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void IncrementCountAdd()
    {
      Interlocked.Increment(ref m_countAdd);
    }

    /// <summary>
    /// Увеличить <see cref="m_countAdded" /> на 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void IncrementCountAdded(TimeSpan time)
    {
      // The time is recorded before the counter is increased, so a snapshot taken in between can
      // show one more timing sample than the count.
      m_timeAdded.AddTime(time);
      Interlocked.Increment(ref m_countAdded);
    }

    /// <summary>
    /// Увеличить <see cref="m_countNotAdded" /> на 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void IncrementCountNotAdded()
    {
      Interlocked.Increment(ref m_countNotAdded);
    }

    /// <summary>
    /// Увеличить <see cref="m_countNotAdded" /> на 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void IncrementCountNotAdded(TimeSpan time)
    {
      m_timeNotAdded.AddTime(time);
      Interlocked.Increment(ref m_countNotAdded);
    }

    /// <summary>
    /// Увеличить <see cref="m_countNotAddedByLock" /> на 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void IncrementCountNotAddedByLock(TimeSpan time)
    {
      m_timeNotAddedByLock.AddTime(time);
      Interlocked.Increment(ref m_countNotAddedByLock);
    }
  }

  #endregion

  #region Методы (protected)

  /// <summary>
  /// Освобождение занятых ресурсов.
  /// </summary>
  /// <param name="disposing">Признак того, что метод вызван из метода Dispose().</param>
  protected virtual void Dispose(bool disposing)
  {
    // Fields are released and set to null; the finalizer path does the same work.
    CommonWattleExtensions.SilentDisposeAndFree(ref m_memoryCache);
    CommonWattleExtensions.SilentDisposeAndFree(ref m_memoryCacheSuspectIdentities);
    CommonWattleExtensions.SilentDisposeAndFree(ref m_locksPool);
    CommonWattleExtensions.SilentDisposeAndFree(ref m_hotObjectsCache);
    // Afterwards Enabled reads false and public calls take the disabled branch, with no access to
    // disposed caches.
    m_memoryCacheEntryOptions = null;
  }
  #endregion

  #region Методы (private)

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void DoRemovedCallback(object identity, object value, EvictionReason reason, object state)
  {
    switch (reason)
    {
      // Replaced fires when CreateEntry overwrites an existing key; the identity stays valid, so
      // nothing is marked.
      case EvictionReason.Replaced:
      {
        // Замена элемента в кэше - всё нормально.
        return;
      }
      // Explicit removals come only from Remove, TryGet, DoAdd and the suspect callback, and each
      // of these handles the mark itself, so this case adds none.
      case EvictionReason.Removed:
      {
        // Вызывается при принудительном удалении элемента из кэша
        // Принудительное удаление элементов при операциях удаления - всё нормально
        break;
      }
      default:
      {
        // Истечение срока жизни или вытеснение элемента

        m_memoryCacheInfrastructureMonitor.IncrementCountRemovedAsExpired();
        // An entry dropped by expiry or by size compaction is also marked suspect, so an add that
        // races with the eviction cannot bring back an older instance until the mark expires.
        DoAddSuspectIdentity((TIdentity)identity);

        break;
      }
    }
  }

  /// <summary>
  /// <inheritdoc cref="IMemoryCacheSlim{TObject,TIdentity}.Add(TIdentity,TObject)" />
  /// <para>Потокобезопасный метод.</para>
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void DoAdd(TIdentity identity, TObject newInstance)
  {
    // DateTime.Now is used for timing instead of m_timeService, so these durations follow the wall
    // clock even when the time service is substituted.
    var dateTimeBegin = DateTime.Now;
    var result = true;
    var lockEntered = false;
    // Writes for one identity are serialized through the lock pool, so the suspect check, the
    // lookup, DoSelectObject and the store all happen as one step per identity.
    using (var locker = m_locksPool.GetLock(identity))
    {
      // TryEnter does not wait, so a write that finds the identity already held by another writer
      // gives up and goes to the branch below instead of blocking.
      lockEntered = locker.TryEnter();
      if (lockEntered)
      {
        // A suspect mark here means the identity was removed or expired recently, so any stored
        // bytes may be stale; the stored bytes are dropped so that the new instance is compared
        // with nothing and gets stored. The mark stays: TryGet and Exists keep reporting a miss
        // until it expires, and its expiry drops the bytes stored here.
        if (m_memoryCacheSuspectIdentities.TryGetValue(identity, out _))
        {
          // У подозрительных идентификаторов может быть другой срок жизни, нежели у основного кэша, так что получим здесь несоответствие инстанций - удаляем основной кэш
          m_memoryCache.Remove(identity);
        }

        // The stored value is always a byte array written by DoAddToMemoryCache, which makes the
        // cast below hold.
        if (m_memoryCache.TryGetValue(identity, out var existsInstanceData))
        {
          // Нашёлся действительный объект, с ним нужно соотносить новый инстанс, который мы хотим вставить. С каким соотносить - решать клиентскому коду
          var selectResult = DoSelectObject((byte[])existsInstanceData, newInstance);
          switch (selectResult)
          {
            case MemoryCacheSelectObjectResult.New:
              {
                DoAddToMemoryCache(identity, newInstance);
                break;
              }

            // RemoveExisting leaves the identity empty: neither instance is cached, and the add is
            // counted as not added.
            case MemoryCacheSelectObjectResult.RemoveExisting:
              {
                // Удаляем старый объект
                result = false;
                // The hot copy goes too, otherwise TryGet could still hand out the removed
                // instance from the hot cache.
                m_memoryCache.Remove(identity);
                m_hotObjectsCache?.Remove(identity);
                break;
              }

            case MemoryCacheSelectObjectResult.Existing:
              {
                // Оставляем объект, ничего не делаем, т.к. он нам больше подходит, чем новый
                result = false;
                break;
              }

            default:
              {
                result = false;
                // An unknown result code throws while the lock is still held; the using block
                // releases it, and no statistics are recorded for this call.
                WattleThrowsHelper.ThrowInternalException($"Неизвестный код результата выбора '{selectResult}'.");
                break;
              }
          }
        }
        else
        {
          DoAddToMemoryCache(identity, newInstance);
        }
      }
    }

    // Timing is recorded only after the lock is released, so DoSelectObject and serialization
    // count toward it but the bookkeeping does not.
    if (lockEntered)
    {
      var dateTimeEnd = DateTime.Now;
      if (result)
      {
        m_memoryCacheInfrastructureMonitor.IncrementCountAdded(dateTimeEnd - dateTimeBegin);
      }
      else
      {
        m_memoryCacheInfrastructureMonitor.IncrementCountNotAdded(dateTimeEnd - dateTimeBegin);
      }
    }
    else
    {
      // Не смогли обратиться в момент добавления для сериализации через пул замков, добавляем в список невозможных для обращения
      DoAddSuspectIdentity(identity);
      // The mark is set before the bytes are removed, so a concurrent TryGet either sees the mark
      // or finds nothing, and never reads bytes that are about to go.
      m_memoryCache.Remove(identity);
      m_hotObjectsCache?.Remove(identity);
      var dateTimeEnd = DateTime.Now;
      m_memoryCacheInfrastructureMonitor.IncrementCountNotAddedByLock(dateTimeEnd - dateTimeBegin);
    }
  }

  /// <summary>
  /// Создать элемент в кэше и привязать его к объекту.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void DoAddToMemoryCache(TIdentity identity, TObject instance)
  {
    var instanceData = DoGetObjectBytes(instance);
    // The entry is committed to the cache when it is disposed at the end of the using block, so
    // all options and the value must be set inside it.
    using (var entry = m_memoryCache.CreateEntry(identity))
    {
      entry.SetOptions(DoGetMemoryCacheEntryOptions());
      entry.Value = instanceData;
      // With SizeLimit set, the Memory cache library rejects entries that have no Size; giving
      // each a Size of 1 makes MaxItems a count of objects.
      if (m_memoryCacheOptions.SizeLimit.HasValue) { entry.Size = 1; }
    }
    // The hot copy wraps the same byte array that was just stored, which is what lets TryGet match
    // it by reference.
    m_hotObjectsCache?.Add(identity, new MemoryEntry<TObject>(instance, instanceData));
  }

  /// <summary>
  /// Удалить идентификатор из списка подозрительных идентификаторов.
  /// </summary>
  /// <param name="identity">Идентификатор.</param>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void DoRemoveSuspectIdentity(TIdentity identity)
  {
    m_memoryCacheSuspectIdentities.Remove(identity);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void DoRemovedSuspectIdentityCallback(object identity, object value, EvictionReason reason, object state)
  {
    switch (reason)
    {
      case EvictionReason.Replaced:
      {
        // Замена элемента в кэше - всё нормально.
        return;
      }
      // A mark removed explicitly comes only from DoRemoveSuspectIdentity, and whatever is stored
      // under the identity is left as it is.
      case EvictionReason.Removed:
      {
        // Вызывается при принудительном удалении элемента из кэша
        // Принудительное удаление элементов при операциях удаления - всё нормально
        break;
      }
      // When a suspect mark expires or is evicted, any bytes stored under the identity are dropped
      // along with it, so the cache never keeps data that was written while the identity was
      // marked.
      default:
      {
        // Истечение срока жизни или вытеснение элемента

        m_memoryCache.Remove((TIdentity)identity);
        m_hotObjectsCache?.Remove((TIdentity)identity);

        break;
      }
    }
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void DoAddSuspectIdentity(TIdentity identity)
  {
    using (var entry = m_memoryCacheSuspectIdentities.CreateEntry(identity))
    {
      // The mark always expires absolutely after m_suspectIdentitiesExpirationTimeout, the
      // constructor argument in seconds, at least 1 and 30 by default, counted from
      // m_timeService.Now; with the default, a mark set at 12:00:00 lasts until 12:00:30.
      entry.SetOptions(new MemoryCacheEntryOptions()
        .SetAbsoluteExpiration(m_timeService.Now.Add(m_suspectIdentitiesExpirationTimeout))
        .RegisterPostEvictionCallback(DoRemovedSuspectIdentityCallback));

      // Only the presence of the key matters; the value is never read.
      entry.Value = string.Empty;
      // The suspect cache shares MaxItems as its SizeLimit, and the Memory cache library rejects
      // entries without a Size once a SizeLimit is set, so each mark counts as 1.
      if (m_memoryCacheOptions.SizeLimit.HasValue) { entry.Size = 1; }
    }
  }

  /// <summary>
  /// Вернуть фиксированные политики объекта по времени жизни в кэше.
  /// </summary>
  /// <returns>Политики кэширования.</returns>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private MemoryCacheEntryOptions DoGetMemoryCacheEntryOptions()
  {
    // Sliding options are built once in the constructor and shared. Absolute options are built
    // fresh for every entry, since the deadline is m_timeService.Now plus the timeout at the
    // moment of adding; with a timeout of 5 minutes, an object added at 10:00 expires at 10:05.
    return m_memoryCacheEntryOptions ?? new MemoryCacheEntryOptions().SetAbsoluteExpiration(m_timeService.Now.Add(m_expirationTimeout)).RegisterPostEvictionCallback(DoRemovedCallback);
  }

  #endregion
}

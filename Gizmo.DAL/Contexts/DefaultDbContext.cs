using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Security.Cryptography;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using SharedLib;

namespace Gizmo.DAL.Contexts
{
    /// <summary>
    /// The database context: its sets, entity change events, lookups that throw when nothing is found and credentials hashing.
    /// </summary>
    public partial class DefaultDbContext : DbContext, IGizmoDBContext
    {
        #region Fields

        private static string _defaultConnectionString;
        private static int _defaultCommandTimeout;
        private static readonly ConcurrentDictionary<string, ServerVersion> _serverVersions = new();

        private readonly string _connectionString;
        private readonly bool _proxyCreationEnabled;
        private readonly List<IEntityEventArgs> _eventCache = new();
        private readonly List<object> _found = new();

        private const int SALT_SIZE = 32;
        private const int HASH_SIZE = 32;
        private const int HASH_ITERATIONS = 10000;

        #endregion

        #region Constructors

        /// <summary>
        /// A lazy loading context on the database that <see cref="GizmoDatabase"/> opened.
        /// </summary>
        public DefaultDbContext() : this(true)
        {
        }

        public DefaultDbContext(bool proxyCreationEnabled) : this(_defaultConnectionString, proxyCreationEnabled)
        {
        }

        public DefaultDbContext(string connectionString) : this(connectionString, true)
        {
        }

        public DefaultDbContext(string connectionString, bool proxyCreationEnabled)
        {
            _connectionString = connectionString ?? throw new InvalidOperationException("The database is not configured.");
            _proxyCreationEnabled = proxyCreationEnabled;
        }

        #endregion

        #region Static

        /// <summary>
        /// Raised after a save for each entity type and kind of change; held back while <see cref="IsEventsCached"/> is set.
        /// </summary>
        public static event EventHandler<IEntityEventArgs> EntityEvent;

        /// <summary>
        /// Entity events are raised only while this is set.
        /// </summary>
        public static bool RaiseAllEntityEvents { get; set; }

        /// <summary>
        /// Sets the database that contexts created without a connection string use.
        /// </summary>
        public static void SetDefaultConnection(string connectionString, int commandTimeout)
        {
            _defaultConnectionString = connectionString;
            _defaultCommandTimeout = commandTimeout;
        }

        /// <summary>
        /// The entity type of a possibly lazy loading proxy type.
        /// </summary>
        public static Type GetObjectType(Type type)
        {
            return type != null && type.Namespace == "Castle.Proxies" ? type.BaseType : type;
        }

        /// <summary>
        /// Runs the action; when it throws, waits <paramref name="tryDelaySeconds"/> milliseconds and runs it again, up to
        /// <paramref name="tryCounts"/> attempts; after the last failed attempt waits <paramref name="exceptionThrowDelaySeconds"/>
        /// milliseconds and throws its exception.
        /// </summary>
        public static void RetryBeforeThrow(Action function, int tryCounts, int tryDelaySeconds, int exceptionThrowDelaySeconds)
        {
            RetryBeforeThrow<object>(() => { function(); return null; }, tryCounts, tryDelaySeconds, exceptionThrowDelaySeconds);
        }

        public static T RetryBeforeThrow<T>(Func<T> function, int tryCounts, int tryDelaySeconds, int exceptionThrowDelaySeconds)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return function();
                }
                catch when (attempt < tryCounts)
                {
                    Thread.Sleep(tryDelaySeconds);
                }
                catch when (Delay(exceptionThrowDelaySeconds))
                {
                }
            }
        }

        public static async Task RetryBeforeThrow(Func<Task> function, int tryCounts = 10, int retryDelay = 100, int exceptionThrowDelaySeconds = 1000)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    await function();
                    return;
                }
                catch when (attempt < tryCounts)
                {
                    await Task.Delay(retryDelay);
                }
                catch when (Delay(exceptionThrowDelaySeconds))
                {
                }
            }
        }

        /// <summary>
        /// Waits before an exception is let through; never handles it.
        /// </summary>
        private static bool Delay(int milliseconds)
        {
            Thread.Sleep(milliseconds);
            return false;
        }

        #endregion

        #region Configuration

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (optionsBuilder.IsConfigured)
                return;

            var serverVersion = _serverVersions.GetOrAdd(_connectionString, cs => ServerVersion.AutoDetect(cs));
            optionsBuilder.UseMySql(_connectionString, serverVersion, options =>
            {
                if (_defaultCommandTimeout > 0)
                    options.CommandTimeout(_defaultCommandTimeout);
            });

            if (_proxyCreationEnabled)
                optionsBuilder.UseLazyLoadingProxies();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Every entity class is part of the model, also the derived ones no set names.
            foreach (var type in typeof(EntityBase).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(EntityBase).IsAssignableFrom(t)))
                modelBuilder.Entity(type);

            OnModelRelations(modelBuilder);

            // A payment intent is saved without a Guid, which the provider's callback finds it by: each gets a new one on insert.
            modelBuilder.Entity<PaymentIntent>().Property(intent => intent.Guid).HasValueGenerator<GuidValueGenerator>();

            foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
            {
                if (entityType.BaseType != null)
                    continue;

                // Singular tables named after the root entity, key column <Entity>Id, no generated identifiers for explicitly given keys.
                string name = entityType.ClrType.Name;
                entityType.SetTableName(name);
                entityType.FindProperty(nameof(EntityBase.Id))?.SetColumnName(name + "Id");
            }

            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetDeclaredProperties()))
            {
                var clrType = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
                if (clrType == typeof(decimal))
                    property.SetPrecision(19);
                if (clrType == typeof(decimal))
                    property.SetScale(4);
            }

            RenameConflictingColumns(modelBuilder.Model);
        }

        /// <summary>
        /// Properties of different derived types that share a table but not a column type get a column of their own.
        /// </summary>
        private static void RenameConflictingColumns(IMutableModel model)
        {
            foreach (var root in model.GetEntityTypes().Where(e => e.BaseType == null))
            {
                var columns = new Dictionary<string, Type>();
                foreach (var property in root.GetDeclaredProperties())
                    columns[property.GetColumnName()] = property.ClrType;

                foreach (var derived in root.GetDerivedTypes())
                {
                    foreach (var property in derived.GetDeclaredProperties())
                    {
                        var column = property.GetColumnName();
                        if (columns.TryGetValue(column, out var existing) && existing != property.ClrType)
                            property.SetColumnName(derived.ClrType.Name + "_" + column);
                        else
                            columns[column] = property.ClrType;
                    }
                }
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// While set, entity events of saves are held until <see cref="RaiseEventCache"/>.
        /// </summary>
        public bool IsEventsCached { get; set; }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            StampAuditColumns();
            var changes = GetPendingChanges();
            int result = base.SaveChanges(acceptAllChangesOnSuccess);
            OnSaved(changes);
            return result;
        }

        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            StampAuditColumns();
            var changes = GetPendingChanges();
            int result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
            OnSaved(changes);
            return result;
        }

        /// <summary>
        /// Stamps the audit columns the callers leave to the data layer: time and operator of creation on added
        /// rows, of modification on changed rows, where the caller set none.
        /// </summary>
        private void StampAuditColumns()
        {
            int? operatorId = null;
            foreach (var entry in ChangeTracker.Entries().Where(x => x.State == EntityState.Added || x.State == EntityState.Modified).ToList())
            {
                bool added = entry.State == EntityState.Added;
                string prefix = added ? "Created" : "Modified";
                // Rows flagged IgnoreCreatedUpdate / IgnoreUpdatedUpdate keep the values their caller wrote.
                if (entry.Entity.GetType().GetProperty(added ? "IgnoreCreatedUpdate" : "IgnoreUpdatedUpdate")?.GetValue(entry.Entity) is true)
                    continue;

                // A row attached as modified from a request has every column marked modified with its original value equal to
                // the current one: its creation stamps keep the stored values and its modification stamps count as unset.
                if (!added)
                    foreach (var created in entry.Properties.Where(p => p.Metadata.Name is "CreatedTime" or "CreatedById" && Equals(p.OriginalValue, p.CurrentValue)))
                        created.IsModified = false;

                if (entry.Metadata.FindProperty(prefix + "Time") is IProperty time)
                {
                    var value = entry.Property(time.Name);
                    if (added ? value.CurrentValue is null || value.CurrentValue is DateTime { Ticks: 0 } : !value.IsModified || Equals(value.OriginalValue, value.CurrentValue))
                        value.CurrentValue = DateTime.Now;
                }

                if (entry.Metadata.FindProperty(prefix + "ById") is IProperty by)
                {
                    var value = entry.Property(by.Name);
                    if ((added ? value.CurrentValue is null or 0 : !value.IsModified || Equals(value.OriginalValue, value.CurrentValue)) && (operatorId ??= Extenstions.GetCurrentOperatorId()) != null)
                        value.CurrentValue = operatorId.Value;
                }
            }
        }

        /// <summary>
        /// Raises the held entity events and empties the cache.
        /// </summary>
        public void RaiseEventCache()
        {
            var events = _eventCache.ToList();
            _eventCache.Clear();
            foreach (var args in events)
                EntityEvent?.Invoke(this, args);
        }

        /// <summary>
        /// Drops the held entity events.
        /// </summary>
        public void ClearEventCache()
        {
            _eventCache.Clear();
        }

        public IEnumerable<IEntityEventArgs> GetEventCache()
        {
            return _eventCache.ToList();
        }

        public void SetEventCache(IEnumerable<IEntityEventArgs> events)
        {
            _eventCache.Clear();
            if (events != null)
                _eventCache.AddRange(events);
        }

        private List<(Type EntityType, EntityState State, object Entity)> GetPendingChanges()
        {
            if (!RaiseAllEntityEvents)
                return null;

            if (ChangeTracker.AutoDetectChangesEnabled)
                ChangeTracker.DetectChanges();

            return ChangeTracker.Entries()
                .Where(entry => entry.State == EntityState.Added || entry.State == EntityState.Modified || entry.State == EntityState.Deleted)
                .Select(entry => (entry.Metadata.ClrType, entry.State, entry.Entity))
                .ToList();
        }

        private void OnSaved(List<(Type EntityType, EntityState State, object Entity)> changes)
        {
            if (changes == null || changes.Count == 0)
                return;

            var events = changes.GroupBy(change => (change.EntityType, change.State)).Select(group =>
            {
                var items = group.Select(change => change.Entity).ToList();
                var type = group.Key.State switch
                {
                    EntityState.Added => EntityEventType.ItemAdded,
                    EntityState.Modified => EntityEventType.ItemModified,
                    _ => EntityEventType.ItemRemoved
                };
                var removed = type == EntityEventType.ItemRemoved;
                var argsType = typeof(EntityEventArgs<>).MakeGenericType(group.Key.EntityType);
                return (IEntityEventArgs)Activator.CreateInstance(argsType, type,
                    removed ? Enumerable.Empty<object>() : items,
                    removed ? items : Enumerable.Empty<object>());
            }).ToList();

            if (IsEventsCached)
            {
                _eventCache.AddRange(events);
                return;
            }

            foreach (var args in events)
                EntityEvent?.Invoke(this, args);
        }

        #endregion

        #region Transactions

        /// <summary>
        /// Starts a transaction on the context's database.
        /// </summary>
        public IDbContextTransaction BeginTransaction()
        {
            return Database.BeginTransaction();
        }

        #endregion

        #region Lookups

        /// <summary>
        /// The entity with the given key; throws <see cref="EntityNotFoundException"/> when there is none.
        /// </summary>
        public T DemandFind<T>(params object[] keyValues) where T : class
        {
            return Found(Set<T>().Find(keyValues) ?? throw NotFound<T>(keyValues));
        }

        public async Task<T> DemandFindAsync<T>(object id, CancellationToken cancellationToken = default) where T : class
        {
            return Found(await Set<T>().FindAsync(new[] { id }, cancellationToken) ?? throw NotFound<T>(id));
        }

        /// <summary>
        /// The entity with the given key; the not-found exception names <typeparamref name="TModel"/>, the type the caller answers with.
        /// </summary>
        public async Task<T> DemandFindAsync<T, TModel>(object id, CancellationToken cancellationToken = default) where T : class
        {
            return Found(await Set<T>().FindAsync(new[] { id }, cancellationToken) ?? throw new EntityNotFoundException(id, typeof(TModel)));
        }

        public Task<T> DemandFindEntityAsync<T>(object id, CancellationToken cancellationToken = default) where T : class
        {
            return DemandFindAsync<T>(id, cancellationToken);
        }

        public Task<T> DemandFindEntityAsync<T, TModel>(object id, CancellationToken cancellationToken = default) where T : class
        {
            return DemandFindAsync<T, TModel>(id, cancellationToken);
        }

        /// <summary>
        /// Throws <see cref="NonUniqueEntityValueException"/> when an entity of the type already has the value in the named property.
        /// </summary>
        public async Task DemandUniqueAsync<T>(string propertyName, object value, CancellationToken cancellationToken = default) where T : class
        {
            var parameter = Expression.Parameter(typeof(T));
            var property = Expression.Property(parameter, propertyName);
            var predicate = Expression.Lambda<Func<T, bool>>(Expression.Equal(property, Expression.Constant(value, property.Type)), parameter);
            if (await Set<T>().AnyAsync(predicate, cancellationToken))
                throw new NonUniqueEntityValueException(propertyName, value, typeof(T));
        }

        public async Task<IEnumerable<T>> DemandSetEnumerableAsync<T>(CancellationToken cancellationToken = default) where T : class
        {
            return await Set<T>().ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Keeps the found entity tracked for callers that change it. Callers that look up only to check existence then track
        /// another instance with the same key (a stub with the columns to write, or the whole updated entity); the found
        /// instance gives way to it as long as nothing changed it.
        /// </summary>
        private T Found<T>(T entity) where T : class
        {
            if (_found.Count == 0)
                ChangeTracker.Tracking += OnTracking;
            _found.Add(entity);
            return entity;
        }

        private void OnTracking(object sender, EntityTrackingEventArgs e)
        {
            var key = e.Entry.Metadata.FindPrimaryKey();
            foreach (var found in _found.Select(Entry).Where(entry => entry.Metadata.FindPrimaryKey() == key).ToList())
            {
                if (!key.Properties.All(property => Equals(found.Property(property.Name).CurrentValue, e.Entry.Property(property.Name).CurrentValue)))
                    continue;
                found.DetectChanges();
                if (found.State == EntityState.Unchanged)
                    found.State = EntityState.Detached;
            }
        }

        private static EntityNotFoundException NotFound<T>(object[] keyValues)
        {
            return NotFound<T>(keyValues.Length == 1 ? keyValues[0] : keyValues);
        }

        private static EntityNotFoundException NotFound<T>(object id)
        {
            return new EntityNotFoundException(id, typeof(T));
        }

        #endregion

        #region Credentials

        public byte[] GetNewSalt()
        {
            return RandomNumberGenerator.GetBytes(SALT_SIZE);
        }

        public byte[] GetHashedPassword(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, salt, HASH_ITERATIONS, HashAlgorithmName.SHA256, HASH_SIZE);
        }

        public bool CredentialsIsPasswordValid(string password, byte[] salt, byte[] hash)
        {
            if (salt == null || hash == null)
                return false;
            return CryptographicOperations.FixedTimeEquals(GetHashedPassword(password, salt), hash);
        }

        #endregion
    }
}

/*
 * Turns entity-change notifications and scheduling calls into batched background work and client
 * broadcasts. OnInitEvents subscribes five subjects, each buffered over a time window on the
 * thread pool. It also starts four EventReaderAsync loops that share one cancellation token, and
 * OnDeinitEvents completes _clientEventChannel's writer and cancels that token. The Schedule
 * methods feed the subjects. OnEntityEvent maps each change to manager events, cache updates,
 * balance refreshes, session raises, client broadcasts and image hash evictions, so balance work
 * is batched per user id rather than run once per change.
 */
using Gizmo.DAL;
using CommandType = SharedLib.Commands.CommandType;
using Gizmo;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Messaging;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using SharedLib;
using SharedLib.Commands;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Microsoft.EntityFrameworkCore;
using System.Reactive.Subjects;
using System.Security.Principal;
using System.Threading.Channels;
using TransformLib;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository
    {
        private void OnInitEvents()
        {
            // A time-based Buffer emits a list on every tick, even an empty one, so the Where
            // stops handlers from running without work. Reset requests always carry 0 from
            // ScheduleUserBalanceEvent, so Distinct folds any number of resets in one window into
            // a single item.
            _ = _balanceResetEventSubject
                .Buffer(_defaultEventBufferSpan, ThreadPoolScheduler.Instance)
                .Where(buffer => buffer.Count > 0)
                .Select(buffer => buffer.Distinct())
                .ObserveOn(ThreadPoolScheduler.Instance)
                .Subscribe(OnBalanceResetProcess);

            // Per-user ids are deduplicated within each window. For example, ids 5, 7 and 5
            // arriving in one span reach OnBalanceBufferProcess as the list [5, 7].
            _ = _balanceEventSubject
                .Buffer(_defaultEventBufferSpan, ThreadPoolScheduler.Instance)
                .Where(buffer => buffer.Count > 0)
                .Select(buffer => buffer.Distinct())
                .ObserveOn(ThreadPoolScheduler.Instance)
                .Subscribe(buffer => OnBalanceBufferProcess(buffer.ToList()));

            // Manager events are not deduplicated, so every queued EventArgs reaches
            // OnManagerEventBufferProcess in arrival order.
            _ = _managerEventSubject
                .Buffer(_defaultEventBufferSpan, ThreadPoolScheduler.Instance)
                .Where(buffer => buffer.Count > 0)
                .ObserveOn(ThreadPoolScheduler.Instance)
                .Subscribe(OnManagerEventBufferProcess);

            // Client events are batched the same way as manager events and are handed over in
            // full, without deduplication.
            _ = _clientEventSubject
                .Buffer(_defaultEventBufferSpan, ThreadPoolScheduler.Instance)
                .Where(buffer => buffer.Count > 0)
                .ObserveOn(ThreadPoolScheduler.Instance)
                .Subscribe(OnClientEventBufferProcess);

            // Log events use their own _oneSecondSpan window instead of _defaultEventBufferSpan.
            _ = _logEventSubject
                .Buffer(_oneSecondSpan, ThreadPoolScheduler.Instance)
                .Where(buffer => buffer.Count > 0)
                .ObserveOn(ThreadPoolScheduler.Instance)
                .Subscribe(LogBufferHandler);

            // The reader tasks are discarded, so any exception they end with is not observed here.
            // They stop only through the token cancelled in OnDeinitEvents.
            for (int i = 0; i < 4; i++)
            {
                _ = EventReaderAsync(_eventReadercancellationTokenSource.Token);
            }
        }

        private void OnDeinitEvents()
        {
            // The channel writer is completed before the token is cancelled, so no further writes
            // are accepted while the readers are being stopped.
            _clientEventChannel.Writer.TryComplete();
            _eventReadercancellationTokenSource.Cancel();
        }

        /// <summary>
        /// A null id does not mean "no user". It queues a reset event instead, which the reset
        /// pipeline collapses per window.
        /// </summary>
        public void ScheduleUserBalanceEvent(int? userId)
        {
            if (userId.HasValue)
            {
                _balanceEventSubject.OnNext(userId.Value);
            }
            else
            {
                _balanceResetEventSubject.OnNext(0);
            }
        }

        public void ScheduleManagerEvent(IEnumerable<EventArgs> args)
        {
            // A null sequence is treated as empty. ToList enumerates a lazy sequence exactly once
            // before each item is pushed onto the subject.
            args = args ?? Enumerable.Empty<EventArgs>();

            args.ToList().ForEach(arg =>
            {
                _managerEventSubject.OnNext(arg);
                return;
            });
        }

        public void ScheduleManagerEvent(EventArgs args)
        {
            ThrowIfEventArgsNull(args);
            _managerEventSubject.OnNext(args);
        }

        public void ScheduleClientEvent(EventArgs args)
        {
            ThrowIfEventArgsNull(args);
            _clientEventSubject.OnNext(args);
        }

        /// <summary>
        /// Handles one entity-change notification in stages. The first stage updates manager events
        /// and the entity cache, for base types only. The second schedules balance and session
        /// work, chosen by entity type. The third sends client broadcasts and the fourth evicts
        /// image hash caches; each of these two has its own try/catch. Modified entities arrive in
        /// AddedItems alongside added ones.
        /// </summary>
        private void OnEntityEvent(object sender, IEntityEventArgs args)
        {
            // The first stage runs only when GetObjectType returns the event's own type. The later
            // stages run whatever that result is.
            var isBase = DefaultDbContext.GetObjectType(args.EntityType) == args.EntityType;

            if (isBase)
            {
                if (IsNotificationRegistered(args.EntityType))
                {
                    ScheduleManagerEvent(args as EventArgs);
                }

                switch (args.Type)
                {
                    case EntityEventType.ItemAdded:
                    case EntityEventType.ItemModified:
                        // App items are replaced by the graph loaded through AppGetGraph(app.Id)
                        // before they are cached, while every other item is passed as received.
                        foreach (var item in (IEnumerable<object>)args.AddedItems)
                        {
                            if (item is App app)
                            {
                                var graphApp = AppGetGraph(app.Id);
                                OnEntityAddedOrUpdated(graphApp);
                            }
                            else
                            {
                                OnEntityAddedOrUpdated(item);
                            }
                        }

                        break;
                    case EntityEventType.ItemRemoved:
                        foreach (var item in (IEnumerable<object>)args.RemovedItems)
                        {
                            OnEntityRemoved(item);
                        }

                        break;
                }
            }

            // Setting changes leave here and skip the balance, broadcast and image cache stages.
            if (args.EntityType == typeof(Setting))
            {
                return;
            }

            if (args.EntityType == typeof(UserSessionChange))
            {
                foreach (var userSessionChange in ((IEnumerable<object>)args.AddedItems).OfType<UserSessionChange>())
                {
                    RaiseUserSessionChange(userSessionChange.UserId, userSessionChange.HostId, userSessionChange.Slot, userSessionChange.State, userSessionChange.Span);
                }
            }
            else if (args.EntityType == typeof(UserMember) || args.EntityType.IsSubclassOf(typeof(UserMember)))
            {
                // IsSubclassOf alone excludes the type itself, so UserMember is also tested
                // directly.
                foreach (var item in ((IEnumerable<object>)args.AddedItems).OfType<UserMember>())
                {
                    ScheduleUserBalanceEvent(item.Id);
                }
            }
            else
            if (args.EntityType.IsSubclassOf(typeof(Usage)))
            {
                // IsSubclassOf excludes Usage itself. Every added or modified usage schedules a
                // balance refresh, but only additions raise a usage session change.
                foreach (var usage in ((IEnumerable<object>)args.AddedItems).OfType<Usage>())
                {
                    ScheduleUserBalanceEvent(usage.UserId);

                    if (args.Type == EntityEventType.ItemAdded)
                    {
                        string productName = null;
                        // The usage type defaults to Uknown with a null product name. Rate usages
                        // get no product name, while the two time usages take it from their
                        // invoice line if present.
                        var type = UsageType.Uknown;
                        if (usage is UsageRate rate)
                        {
                            type = UsageType.Rate;
                        }
                        else if (usage is UsageTime restricted)
                        {
                            productName = restricted?.InvoiceLine?.ProductName;
                            type = UsageType.RestrictedTime;
                        }
                        else if (usage is UsageTimeFixed regular)
                        {
                            productName = regular.InvoiceLine?.ProductName;
                            type = UsageType.RegularTime;
                        }
                        RaiseUsageSessionChange(
                            new UsageSessionChangedEventArgs(
                                (int)usage.UserId,
                                type,
                                productName
                            )
                        );
                    }
                }
            }
            else if (args.EntityType == typeof(Invoice))
            {
                foreach (var invoice in ((IEnumerable<object>)args.AddedItems).OfType<Invoice>())
                {
                    ScheduleUserBalanceEvent(invoice.UserId);
                }
            }
            else if (args.EntityType == typeof(DepositTransaction))
            {
                foreach (var transaction in ((IEnumerable<object>)args.AddedItems).OfType<DepositTransaction>())
                {
                    ScheduleUserBalanceEvent(transaction.UserId);
                }
            }
            else if (args.EntityType == typeof(PointTransaction))
            {
                // Gift point transactions are skipped, so gifting points does not trigger a
                // balance refresh.
                foreach (var transaction in ((IEnumerable<object>)args.AddedItems).OfType<PointTransaction>().Where(transaction => transaction.Type != LoyalityPointsTransactionType.Gift))
                {
                    ScheduleUserBalanceEvent(transaction.UserId);
                }
            }
            else if (args is EntityEventArgs<Payment> paymentEventArgs)
            {
                // This branch matches on the runtime generic type of the event args rather than on
                // EntityType.
                foreach (var transaction in paymentEventArgs.AddedItems)
                {
                    ScheduleUserBalanceEvent(transaction.UserId);
                }
            }
            else if (args.Type == EntityEventType.ItemModified)
            {
                // The context is taken from the event sender and is only used by the modified-line
                // and product-time lookups below.
                var dbContext = sender as DefaultDbContext;

                if (args.EntityType == typeof(InvoiceLineTime) || args.EntityType == typeof(InvoiceLineTimeFixed))
                {
                    foreach (var invoiceLine in ((IEnumerable<object>)args.AddedItems).Cast<InvoiceLine>())
                    {
                        // When the modified line carries UserId 0, the owner is read from the
                        // database by line Id without tracking. Single throws if no row matches,
                        // and this block sits outside any try/catch.
                        var userId = invoiceLine.UserId == 0 ? dbContext.Set<InvoiceLine>().AsNoTracking().Where(x => x.Id == invoiceLine.Id).Select(x => x.UserId).Single() : invoiceLine.UserId;
                        ScheduleUserBalanceEvent(userId);
                    }
                }
                else
                if (args.EntityType == typeof(ProductTime))
                {
                    var addedProducts = ((IEnumerable<object>)args.AddedItems).OfType<ProductTime>();

                    foreach (var product in addedProducts)
                    {
                        // The query runs when the inner loop enumerates it, which means one
                        // database round trip per modified ProductTime. Every time invoice line
                        // that references the product schedules its user's balance.
                        var userIds = dbContext.InvoiceLineTime.AsNoTracking().Where(x => x.ProductTimeId == product.Id).Select(x => x.UserId);

                        foreach (var uid in userIds)
                        {
                            ScheduleUserBalanceEvent(uid);
                        }
                    }
                }
            }

            // Failures in this broadcast stage are logged and do not stop the image cache stage.
            // The early returns below, however, leave the whole method.
            try
            {
                if (args.EntityType == typeof(AppRating))
                {
                    // A removed rating ends OnEntityEvent here, so the image cache stage is not
                    // reached for it.
                    if (args.Type == EntityEventType.ItemRemoved)
                    {
                        return;
                    }

                    var dbContext = sender as DefaultDbContext;

                    foreach (var rating in ((IEnumerable<object>)args.AddedItems).OfType<AppRating>())
                    {
                        // The average is recomputed from every stored rating for the app. The
                        // division follows the type of Value, so stored values 4 and 5 give 9 / 2,
                        // which is 4 if Value is an integer type.
                        var ratings = dbContext.AppRatings.Where(app => app.AppId == rating.AppId).Select(app => app.Value).ToList();
                        var value = ratings.Sum() / ratings.Count();

                        var appRatedEvent = new AppRatedEventArgs(rating.UserId, rating.AppId, rating.Value, value, ratings.Count());
                        var transformRequest = new object[] { ApplicationManagement.AppRated, appRatedEvent };
                        var attachment = Transformation.Serialize(transformRequest);

                        // The broadcast is fire-and-forget with no cancellation. The OnlyOnFaulted
                        // continuation only traces errors, so a failed send never reaches this
                        // method's catch.
                        _ = NotifyAllClientAsync(CommandType.API, attachment, CancellationToken.None).ContinueWith(task =>
                        {
                            if (task.Exception is not null)
                            {
                                TraceException(task.Exception);
                            }
                        }, TaskContinuationOptions.OnlyOnFaulted);
                    }
                }

                if (args.EntityType == typeof(AppStat))
                {
                    if (args.Type == EntityEventType.ItemRemoved)
                    {
                        return;
                    }

                    var dbContext = sender as DefaultDbContext;

                    var appStatEventArgsList = ((IEnumerable<object>)args.AddedItems)
                        .OfType<AppStat>().Select(stat =>
                        {
                            var appId = stat.AppId;
                            var appExeId = stat.AppExeId;
                            var userId = stat.UserId;

                            // The three filters narrow step by step: first to the app, then to the
                            // app and executable, then to that user as well. Each Sum and Count
                            // runs as its own query, so every added stat costs six queries.
                            var appStatQueryable = dbContext.AppStats.Where(appStat => appStat.AppId == appId).AsQueryable();
                            var appExeStatQueryable = appStatQueryable.Where(appStat => appStat.AppExeId == appExeId).AsQueryable();
                            var appUserStatQueryable = appExeStatQueryable.Where(appStat => appStat.UserId == userId).AsQueryable();

                            // A null sum, as returned when no rows match, becomes the default of
                            // Span's type through "?? default".
                            var globalTotalSpan = appStatQueryable.Sum(appStat => appStat.Span) ?? default;
                            var globalTotalUses = appStatQueryable.Count();

                            var appTotalSpan = appExeStatQueryable.Sum(appStat => appStat.Span) ?? default;
                            var appTotalUses = appExeStatQueryable.Count();
                            var appUserTotalSpan = appUserStatQueryable.Sum(appStat => appStat.Span) ?? default;
                            var appUserTotalUses = appUserStatQueryable.Count();

                            var appStatEvent = new AppStatEventArgs(userId, appId, appExeId, globalTotalSpan, globalTotalUses, appTotalSpan, appTotalUses, appUserTotalSpan, appUserTotalUses);

                            return appStatEvent;
                        }).ToList();

                    foreach (var appStatEvent in appStatEventArgsList)
                    {
                        var transformRequest = new object[] { ApplicationManagement.AppRated, appStatEvent };
                        var attachment = Transformation.Serialize(transformRequest);

                        _ = NotifyAllClientAsync(CommandType.API, attachment, CancellationToken.None).ContinueWith(task =>
                        {
                            if (task.Exception is not null)
                            {
                                TraceException(task.Exception);
                            }
                        }, TaskContinuationOptions.OnlyOnFaulted);
                    }
                }

                // For these content types the whole event args object is serialized as a Sync
                // operation and sent to every client as an EntitySync command.
                if (args.EntityType == typeof(App) ||
                    args.EntityType == typeof(AppEnterprise) ||
                    args.EntityType == typeof(AppCategory) ||
                    args.EntityType == typeof(AppExe) ||
                    args.EntityType == typeof(Feed) ||
                    args.EntityType == typeof(News) ||
                    args.EntityType == typeof(Feed) ||
                    args.EntityType == typeof(AppLink) ||
                    args.EntityType == typeof(PersonalFile))
                {
                    var transformRequest = new object[] { ServiceToClientOpType.Sync, args };
                    var attachment = Transformation.Serialize(transformRequest);

                    _ = NotifyAllClientAsync(CommandType.EntitySync, attachment, CancellationToken.None).ContinueWith(task =>
                    {
                        if (task.Exception is not null)
                        {
                            TraceException(task.Exception);
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }

            try
            {
                // Only modified or removed images invalidate hashes; added images have nothing
                // cached yet to evict.
                if (args.Type == EntityEventType.ItemModified || args.Type == EntityEventType.ItemRemoved)
                {
                    // Each image type has its own hash cache, and any other entity type leaves
                    // cache null so the eviction is skipped.
                    IMemoryCache cache = null;
                    switch (args.EntityType)
                    {
                        case var type when type == typeof(AppExeImage):
                            cache = _appExeImageHashCache;
                            break;
                        case var type when type == typeof(AppImage):
                            cache = _appImageHashCache;
                            break;
                        case var type when type == typeof(ProductImage):
                            cache = _productImageHashCache;
                            break;
                    }

                    if (cache != null)
                    {
                        // Both lists are cast to ImageBase, so an item of another type throws and
                        // is caught below.
                        var removedImageIds = ((IEnumerable)args.RemovedItems).Cast<ImageBase>().Select(image => image.Id);
                        var addedImageIds = ((IEnumerable)args.AddedItems).Cast<ImageBase>().Select(image => image.Id);

                        // Ids from removed and modified images are merged, so an image that
                        // appears in both lists is evicted once. The Id is the cache key.
                        var imageIds = removedImageIds.Union(addedImageIds).Distinct();
                        foreach (var imageId in imageIds)
                        {
                            cache.Remove(imageId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A cache eviction failure is only logged and does not reach the code that raised
                // the entity event.
                Logger.LogError(ex, "Failed to process image caches during entity change event.");
            }
        }
    }
}

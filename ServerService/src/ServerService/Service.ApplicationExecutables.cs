/*
 * Translates executable records between the database entity and the web API models, then exposes
 * list, get, create, update and delete operations plus listing and linking of personal files. The
 * entity keeps application modes and executable options as flag enums, while the API models use
 * one boolean per flag, so the two converters fan the bits out and fold them back. Each public
 * method opens its own non-proxy context inside a using block, so nothing stays tracked between
 * calls. Create and update first check that the parent application row exists, and every lookup by
 * id throws EntityNotFoundException when no row matches.
 */
using Microsoft.EntityFrameworkCore;

using Gizmo.DAL;
using Gizmo.DAL.Entities;

using SharedLib;

namespace ServerService
{
    partial class Service
    {
        /// <summary>
        /// Converts a <see cref="AppExe"/> DAL entity to a <see cref="ApplicationExecutableModel"/> DTO.
        /// </summary>
        /// <param name="executable">The <see cref="AppExe"/> DAL entity to be converted.</param>
        /// <returns>A new <see cref="ApplicationExecutableModel"/> DTO with the data in <paramref name="executable"/>.</returns>
        private static Gizmo.Web.Api.Models.ApplicationExecutableModel ApplicationExecutableEntityToDTO(AppExe executable)
        {
            // Each boolean in the API model is set by testing one bit with HasFlag, so an entity
            // whose Modes hold Game and Online reports Game and Online as true; Options are
            // unpacked the same way into ExecutableOptions.
            var result = new Gizmo.Web.Api.Models.ApplicationExecutableModel()
            {
                Id = executable.Id,
                Guid = executable.Guid,
                Accessible = executable.Accessible,
                Caption = executable.Caption,
                Description = executable.Description,
                ApplicationModes = new Gizmo.Web.Api.Models.ApplicationModes()
                {
                    SinglePlayer = executable.Modes.HasFlag(SharedLib.ApplicationModes.SinglePlayer),
                    Online = executable.Modes.HasFlag(SharedLib.ApplicationModes.Online),
                    Multiplayer = executable.Modes.HasFlag(SharedLib.ApplicationModes.Multiplayer),
                    Settings = executable.Modes.HasFlag(SharedLib.ApplicationModes.Settings),
                    Utility = executable.Modes.HasFlag(SharedLib.ApplicationModes.Utility),
                    Game = executable.Modes.HasFlag(SharedLib.ApplicationModes.Game),
                    Application = executable.Modes.HasFlag(SharedLib.ApplicationModes.Application),
                    FreeToPlay = executable.Modes.HasFlag(SharedLib.ApplicationModes.FreeToPlay),
                    RequiresSubscription = executable.Modes.HasFlag(SharedLib.ApplicationModes.RequiresSubscription),
                    FreeTrial = executable.Modes.HasFlag(SharedLib.ApplicationModes.FreeTrial),
                    SplitScreenMultiPlayer = executable.Modes.HasFlag(SharedLib.ApplicationModes.SplitScreenMultiPlayer),
                    CoOpLan = executable.Modes.HasFlag(SharedLib.ApplicationModes.CoOpLan),
                    CoOpOnline = executable.Modes.HasFlag(SharedLib.ApplicationModes.CoOpOnline),
                    OneTimePurchase = executable.Modes.HasFlag(SharedLib.ApplicationModes.OneTimePurchase),
                },
                ExecutablePath = executable.ExecutablePath,
                WorkingDirectory = executable.WorkingDirectory,
                Arguments = executable.Arguments,
                RunMode = executable.RunMode,
                ExecutableOptions = new Gizmo.Web.Api.Models.ApplicationExecutableModelOptions()
                {
                    AutoLaunch = executable.Options.HasFlag(ExecutableOptionType.AutoLaunch),
                    MonitorChildren = executable.Options.HasFlag(ExecutableOptionType.MonitorChildren),
                    MultiRun = executable.Options.HasFlag(ExecutableOptionType.MultiRun),
                    KillChildren = executable.Options.HasFlag(ExecutableOptionType.KillChildren),
                    QuickLaunch = executable.Options.HasFlag(ExecutableOptionType.QuickLaunch),
                    ShellExecute = executable.Options.HasFlag(ExecutableOptionType.ShellExecute),
                    IgnoreConcurrentExecutionLimit = executable.Options.HasFlag(ExecutableOptionType.IgnoreConcurrentExecutionLimit),
                },
                ReservationType = executable.ReservationType,
                DisplayOrder = executable.DisplayOrder,
                ApplicationId = executable.AppId,
                DefaultDeploymentId = executable.DefaultDeploymentId
            };

            return result;
        }

        /// <summary>
        /// Converts a <see cref="IApplicationExecutableModel"/> DTO into a <see cref="AppExe"/>.
        /// </summary>
        /// <param name="executable">The <see cref="IApplicationExecutableModel"/> DTO to be converted.</param>
        /// <returns>A <see cref="AppExe"/> DAL entity based on the data in <paramref name="executable"/>.</returns>
        private static AppExe ApplicationExecutableDTOToEntity(Gizmo.Web.Api.Models.Abstractions.IApplicationExecutableModel executable)
        {
            // Modes and Options are never assigned directly below; they start at the new entity's
            // default and only gain bits through the OR steps that follow.
            var result = new AppExe();

            // Only models that implement IModelIntIdentifier carry an Id, so for other models Id
            // keeps the new entity's default; the update path depends on this Id to pick the row
            // it overwrites.
            if (executable is Gizmo.Web.Api.Models.Abstractions.IModelIntIdentifier idModel)
            {
                result.Id = idModel.Id;
            }
            result.Accessible = executable.Accessible;
            result.Caption = executable.Caption;
            result.Description = executable.Description;
            // When ApplicationModes is null, the whole block is skipped and Modes keeps the new
            // entity's value instead of failing on a null dereference.
            if (executable.ApplicationModes != null)
            {
                // Each true boolean ORs in its own flag. For example, SinglePlayer and Game set to
                // true give Modes equal to SinglePlayer | Game, and booleans set to false add
                // nothing.
                if (executable.ApplicationModes.SinglePlayer)
                    result.Modes |= SharedLib.ApplicationModes.SinglePlayer;
                if (executable.ApplicationModes.Online)
                    result.Modes |= SharedLib.ApplicationModes.Online;
                if (executable.ApplicationModes.Multiplayer)
                    result.Modes |= SharedLib.ApplicationModes.Multiplayer;
                if (executable.ApplicationModes.Settings)
                    result.Modes |= SharedLib.ApplicationModes.Settings;
                if (executable.ApplicationModes.Utility)
                    result.Modes |= SharedLib.ApplicationModes.Utility;
                if (executable.ApplicationModes.Game)
                    result.Modes |= SharedLib.ApplicationModes.Game;
                if (executable.ApplicationModes.Application)
                    result.Modes |= SharedLib.ApplicationModes.Application;
                if (executable.ApplicationModes.FreeToPlay)
                    result.Modes |= SharedLib.ApplicationModes.FreeToPlay;
                if (executable.ApplicationModes.RequiresSubscription)
                    result.Modes |= SharedLib.ApplicationModes.RequiresSubscription;
                if (executable.ApplicationModes.FreeTrial)
                    result.Modes |= SharedLib.ApplicationModes.FreeTrial;
                if (executable.ApplicationModes.SplitScreenMultiPlayer)
                    result.Modes |= SharedLib.ApplicationModes.SplitScreenMultiPlayer;
                if (executable.ApplicationModes.CoOpLan)
                    result.Modes |= SharedLib.ApplicationModes.CoOpLan;
                if (executable.ApplicationModes.CoOpOnline)
                    result.Modes |= SharedLib.ApplicationModes.CoOpOnline;
                if (executable.ApplicationModes.OneTimePurchase)
                    result.Modes |= SharedLib.ApplicationModes.OneTimePurchase;
            }
            result.ExecutablePath = executable.ExecutablePath;
            result.WorkingDirectory = executable.WorkingDirectory;
            result.Arguments = executable.Arguments;
            result.RunMode = executable.RunMode;
            // Options are built the same way as Modes: a null ExecutableOptions leaves them as
            // they are, and each true boolean ORs in one ExecutableOptionType flag.
            if (executable.ExecutableOptions != null)
            {
                if (executable.ExecutableOptions.AutoLaunch)
                    result.Options |= ExecutableOptionType.AutoLaunch;
                if (executable.ExecutableOptions.MonitorChildren)
                    result.Options |= ExecutableOptionType.MonitorChildren;
                if (executable.ExecutableOptions.MultiRun)
                    result.Options |= ExecutableOptionType.MultiRun;
                if (executable.ExecutableOptions.KillChildren)
                    result.Options |= ExecutableOptionType.KillChildren;
                if (executable.ExecutableOptions.QuickLaunch)
                    result.Options |= ExecutableOptionType.QuickLaunch;
                if (executable.ExecutableOptions.ShellExecute)
                    result.Options |= ExecutableOptionType.ShellExecute;
                if (executable.ExecutableOptions.IgnoreConcurrentExecutionLimit)
                    result.Options |= ExecutableOptionType.IgnoreConcurrentExecutionLimit;
            }
            result.ReservationType = executable.ReservationType;
            // A missing DisplayOrder is stored as 0 rather than being rejected.
            result.DisplayOrder = executable.DisplayOrder ?? 0;
            // The null-forgiving Value access throws InvalidOperationException when the model has
            // no ApplicationId, and it does so here, before create or update opens a database
            // context.
            result.AppId = executable.ApplicationId!.Value;
            result.DefaultDeploymentId = executable.DefaultDeploymentId;

            return result;
        }
        /// <summary>
        /// Gets a paginated list of Executable entities.
        /// </summary>
        /// <param name="filter">
        /// Specifies a filter that can be applied to the returned values, as well as
        /// it's pagination options.
        /// </param>
        /// <returns>A collection of entities matching the filter in <paramref name="filter"/>.</returns>
        public async Task<Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.ApplicationExecutableModel>> GetApplicationExecutablesAsync(Gizmo.Web.Api.Models.ApplicationExecutablesFilter filter)
        {
            // The context is disposed when the using block ends, so every entity read here is
            // converted before the method returns.
            using (var cx = GetDbNonProxyContext())
            {
                IQueryable<AppExe> query = cx.AppExes.AsQueryable();

                // The caption filter matches by substring through Contains, and a null or empty
                // ExecutableCaption adds no condition, so it returns all executables.
                if (!String.IsNullOrEmpty(filter.ExecutableCaption))
                {
                    query = query.Where(a => a.Caption.Contains(filter.ExecutableCaption));
                }
                // The application filter is added only when an ApplicationId is given, so it
                // combines with the caption filter through AND.
                if (filter.ApplicationId.HasValue)
                {
                    query = query.Where(a => a.AppId == filter.ApplicationId);
                }

                // Pagination.PaginateAsync applies the paging options carried by filter to the
                // filtered query and gives back one page of entities together with the previous
                // and next cursors.
                var pagedResult = await Pagination.PaginateAsync(query, filter);

                List<Gizmo.Web.Api.Models.ApplicationExecutableModel> data = new List<Gizmo.Web.Api.Models.ApplicationExecutableModel>();
                // Conversion happens in memory after the page has loaded, so HasFlag and the other
                // mapping steps are never translated to SQL.
                foreach (AppExe application in pagedResult.Data)
                {
                    data.Add(ApplicationExecutableEntityToDTO(application));
                }
                // The cursors are copied unchanged, so a client that passes them back in a later
                // filter continues from this page.
                var result = new Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.ApplicationExecutableModel>(data)
                {
                    PrevCursor = pagedResult.PrevCursor,
                    NextCursor = pagedResult.NextCursor
                };

                return result;
            }
        }

        /// <summary>
        /// Retrieves an <see cref="Gizmo.Web.Api.Models.ApplicationExecutableModel"/> by its ID.
        /// </summary>
        /// <param name="id">The id of the <see cref="AppExe"/> to be retrieved.</param>
        /// <returns>A <see cref="AppExe"/> whose Id matches the one requested in <paramref name="id"/>.</returns>
        /// <exception cref="EntityNotFoundException">
        /// Thrown when no <see cref="AppExe"/> exists with Id corresponding to <paramref name="id"/>.
        /// </exception>
        public async Task<Gizmo.Web.Api.Models.ApplicationExecutableModel> GetApplicationExecutableByIdAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                IQueryable<AppExe> query = cx.AppExes.Where(a => a.Id == id);

                // The variable named user holds the matching AppExe row, or null when no row has
                // this id.
                AppExe? user = await query.FirstOrDefaultAsync();

                if (user == null)
                    throw new EntityNotFoundException(id, typeof(Gizmo.Web.Api.Models.ApplicationExecutableModel));

                var result = ApplicationExecutableEntityToDTO(user);

                return result;
            }
        }

        /// <summary>
        /// Creates a new <see cref="AppExe"/> entity in the database.
        /// </summary>
        /// <param name="item">A new <see cref="AppExe"/> model with the parameters for the new executable.</param>
        /// <returns>A <seealso cref="Gizmo.Web.Api.Models.CreateResult"/> containing the Id of the <see cref="AppExe"/> created in the database.</returns>
        public async Task<Gizmo.Web.Api.Models.CreateResult> CreateApplicationExecutableAsync(Gizmo.Web.Api.Models.ApplicationExecutableModelCreate item)
        {
            // A fresh Guid is set only on create. The update method marks Guid as unmodified, so
            // this value stays the same for the life of the row.
            var entity = ApplicationExecutableDTOToEntity(item);
            entity.Guid = Guid.NewGuid();

            using (var cx = GetDbNonProxyContext())
            {
                // The parent application must exist before the insert. A missing one is reported
                // as EntityNotFoundException against ApplicationModel, carrying the requested
                // ApplicationId.
                var applicationExists = await cx.Applications.Where(a => a.Id == item.ApplicationId).AnyAsync();
                if (!applicationExists)
                    throw new EntityNotFoundException(item.ApplicationId, typeof(Gizmo.Web.Api.Models.ApplicationModel));

                cx.AppExes.Add(entity);
                // EF Core fills entity.Id with the key the database generated during
                // SaveChangesAsync, and that is the value CreateResult returns.
                await cx.SaveChangesAsync();
                return new Gizmo.Web.Api.Models.CreateResult() { Id = entity.Id };
            }
        }

        /// <summary>
        /// Updates the <see cref="AppExe"/> model's parameters in the database.
        /// </summary>
        /// <param name="item">
        /// The <see cref="AppExe"/> model with the new parameters to be updated in the database.
        /// The <see cref="AppExe.Id"/> property in <paramref name="item"/> will be used to determine
        /// which <see cref="AppExe"/> entity will be updated.
        /// </param>
        /// <returns>A <seealso cref="Gizmo.Web.Api.Models.UpdateResult"/>.</returns>
        public async Task<Gizmo.Web.Api.Models.UpdateResult> UpdateApplicationExecutableAsync(Gizmo.Web.Api.Models.ApplicationExecutableModelUpdate item)
        {
            // The entity is built from the model and never loaded from the database, so every
            // mapped field, including defaulted ones such as DisplayOrder 0, replaces what the row
            // held.
            var entity = ApplicationExecutableDTOToEntity(item);

            using (var cx = GetDbNonProxyContext())
            {
                // Moving an executable to another application is allowed only when that
                // application exists, which is the same check the create path makes.
                var applicationExists = await cx.Applications.Where(a => a.Id == item.ApplicationId).AnyAsync();
                if (!applicationExists)
                    throw new EntityNotFoundException(item.ApplicationId, typeof(Gizmo.Web.Api.Models.ApplicationModel));

                // Setting the state to Modified attaches the detached entity and marks all of its
                // properties for the UPDATE. The following line then excludes Guid, so the value
                // assigned at creation is kept. Because no row is read first, an Id that matches
                // nothing makes SaveChangesAsync throw a DbUpdateConcurrencyException rather than
                // an EntityNotFoundException.
                cx.Entry(entity).State = EntityState.Modified;
                cx.Entry(entity).Property(a => a.Guid).IsModified = false;

                await cx.SaveChangesAsync();

                return new Gizmo.Web.Api.Models.UpdateResult();
            }
        }

        /// <summary>
        /// Deletes an executable after checking that it exists; a missing id throws
        /// EntityNotFoundException instead of failing inside SaveChangesAsync.
        /// </summary>
        public async Task<Gizmo.Web.Api.Models.DeleteResult> DeleteApplicationExecutableAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var userExists = await cx.AppExes.Where(a => a.Id == id).AnyAsync();
                if (!userExists)
                    throw new EntityNotFoundException(id, typeof(Gizmo.Web.Api.Models.ApplicationExecutableModel));
                // A stub entity that holds only the Id is attached in the Deleted state, so EF
                // Core issues the DELETE by key without first loading the full row.
                cx.Entry(new AppExe() { Id = id }).State = EntityState.Deleted;

                await cx.SaveChangesAsync();

                return new Gizmo.Web.Api.Models.DeleteResult();
            }
        }

        /// <summary>
        /// Returns the personal file links of one executable, each with its PersonalFileId and
        /// UseOrder, and throws EntityNotFoundException when the executable does not exist.
        /// </summary>
        public async Task<IEnumerable<Gizmo.Web.Api.Models.ApplicationExecutablePersonalFileModel>> GetApplicationExecutablePersonalFilesAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // Include loads the link rows in the same query, so the projection below runs over
                // an in-memory collection that is already filled.
                IQueryable<AppExe> query = cx.AppExes.Include(a => a.PersonalFiles)
                                                     .Where(a => a.Id == id);

                AppExe? executable = await query.FirstOrDefaultAsync();

                if (executable == null)
                    throw new EntityNotFoundException(id, typeof(Gizmo.Web.Api.Models.ApplicationExecutableModel));

                // Select is lazy, but it reads only the loaded PersonalFiles list, so enumerating
                // the result after the context is disposed still works; an executable with no
                // links gives an empty sequence.
                var result = executable.PersonalFiles.Select(a =>
                {
                    return new Gizmo.Web.Api.Models.ApplicationExecutablePersonalFileModel()
                    {
                        ApplicationExecutableId = a.AppExeId,
                        PersonalFileId = a.PersonalFileId,
                        UseOrder = a.UseOrder,
                    };
                });

                return result;
            }
        }
        /// <summary>
        /// Links a personal file to an executable with the given UseOrder, refusing a second link
        /// to the same personal file. The executable is loaded with its current links so the
        /// duplicate check and the insert run through the same tracked entity.
        /// </summary>
        public async Task<Gizmo.Web.Api.Models.CreateResult> CreateApplicationExecutablePersonalFileAsync(int id, Gizmo.Web.Api.Models.ApplicationExecutablePersonalFileModelCreate personalFile)
        {
            using (var cx = GetDbNonProxyContext())
            {
                IQueryable<AppExe> query = cx.AppExes.Include(a => a.PersonalFiles)
                                                     .Where(a => a.Id == id);

                AppExe? executable = await query.FirstOrDefaultAsync();

                if (executable == null)
                    throw new EntityNotFoundException(id, typeof(Gizmo.Web.Api.Models.ApplicationExecutableModel));

                // The duplicate check runs in memory over the included links. If PersonalFileId 7
                // is already linked, a second request for 7 throws
                // EntityAlreadyReferencedException, naming the personal file id and the executable
                // id.
                if (executable.PersonalFiles.Where(a => a.PersonalFileId == personalFile.PersonalFileId).Count() > 0)
                    throw new Gizmo.Server.Exceptions.EntityAlreadyReferencedException<Gizmo.Web.Api.Models.ApplicationPersonalFileModel, Gizmo.Web.Api.Models.ApplicationExecutableModel>(personalFile.PersonalFileId, id);

                var applicationExecutablePersonalFileEntity = new AppExePersonalFile();
                // The foreign key is set from the id argument, so the link row points at the
                // executable that was just loaded.
                applicationExecutablePersonalFileEntity.AppExeId = id;
                applicationExecutablePersonalFileEntity.PersonalFileId = personalFile.PersonalFileId;
                applicationExecutablePersonalFileEntity.UseOrder = personalFile.UseOrder;

                // The new link is added to the tracked collection, so SaveChangesAsync inserts it
                // as a new row.
                executable.PersonalFiles.Add(applicationExecutablePersonalFileEntity);

                await cx.SaveChangesAsync();

                // The returned Id is the linked PersonalFileId and not a key of the link row.
                // Together with the executable id passed in, it identifies the link.
                return new Gizmo.Web.Api.Models.CreateResult() { Id = applicationExecutablePersonalFileEntity.PersonalFileId };
            }
        }
    }
}

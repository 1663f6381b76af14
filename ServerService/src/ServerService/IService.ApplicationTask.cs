/*
 * Converts stored tasks, which are one of four subclasses of TaskBase (TaskJunction,
 * TaskNotification, TaskProcess, TaskScript), to and from the flat ApplicationTaskModel whose
 * TaskType says which detail object is filled, and serves paged listing, lookup, creation, update
 * and deletion of them. Each public method opens its own context from GetDbNonProxyContext and
 * disposes it before returning. Create and update both validate with
 * ApplicationTaskRequiredFieldsCheck before calling ApplicationTaskDTOToEntity, which relies on
 * that check to find the matching detail non-null. Create assigns a fresh Guid; update keeps the
 * stored Guid and takes the task kind from the stored row rather than from the request.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;

using SharedLib;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository
    {
        /// <summary>
        /// Fills the result by testing the runtime subclass of task; each branch sets TaskType and
        /// the one detail object of that kind, leaving the others null. Option bit fields become
        /// booleans via HasFlag, e.g. ProcessOptions holding Wait and NoWindow gives Wait = true
        /// and NoWindow = true. A task of none of the four subclasses comes back with only Id, Guid
        /// and Name set and TaskType at its default.
        /// </summary>
        private ApplicationTaskModel ApplicationTaskEntityToDTO(TaskBase task)
        {
            ApplicationTaskModel result = new()
            {
                Id = task.Id
            };

            result.Guid = task.Guid;
            result.Name = task.Name;

            if (task is TaskJunction taskJunction)
            {
                result.TaskType = TaskType.TaskJunction;
                result.TaskJunction = new();
                result.TaskJunction.SourceDirectory = taskJunction.SourceDirectory;
                result.TaskJunction.DestinationDirectory = taskJunction.DestinationDirectory;
                result.TaskJunction.DeleteDestination = taskJunction.Options.HasFlag(TaskJunctionOptionType.DeleteDestination);
            }

            if (task is TaskNotification taskNotification)
            {
                result.TaskType = TaskType.TaskNotification;
                result.TaskNotification = new();
                result.TaskNotification.Title = taskNotification.Title;
                result.TaskNotification.Message = taskNotification.Message;
                result.TaskNotification.Wait = taskNotification.NotificationOptions.HasFlag(TaskNotificationOptionType.Wait);
            }

            if (task is TaskProcess taskProcess)
            {
                result.TaskType = TaskType.TaskProcess;
                result.TaskProcess = new();
                result.TaskProcess.FileName = taskProcess.FileName;
                result.TaskProcess.Arguments = taskProcess.Arguments;
                result.TaskProcess.WorkingDirectory = taskProcess.WorkingDirectory;
                result.TaskProcess.Username = taskProcess.Username;
                result.TaskProcess.Password = taskProcess.Password;
                result.TaskProcess.Wait = taskProcess.ProcessOptions.HasFlag(TaskProcessOptionType.Wait);
                result.TaskProcess.NoWindow = taskProcess.ProcessOptions.HasFlag(TaskProcessOptionType.NoWindow);
            }

            if (task is TaskScript taskScript)
            {
                result.TaskType = TaskType.TaskScript;
                result.TaskScript = new();
                result.TaskScript.Data = taskScript.Data;
                result.TaskScript.Wait = taskScript.ProcessOptions.HasFlag(TaskProcessOptionType.Wait);
                result.TaskScript.NoWindow = taskScript.ProcessOptions.HasFlag(TaskProcessOptionType.NoWindow);
            }

            return result;
        }

        /// <summary>
        /// Builds a new, untracked entity of the subclass chosen by taskType, reading only the
        /// detail object of that kind; the other detail objects on the model are ignored. Option
        /// fields start at their default and only a true boolean ORs a flag in, so false leaves the
        /// flag unset. taskType must be one of the four kinds handled here, since entity is
        /// assigned only in those branches, and the matching detail must be non-null, which
        /// ApplicationTaskRequiredFieldsCheck ensures. Guid is not set here; callers handle it.
        /// </summary>
        private TaskBase ApplicationTaskDTOToEntity(IApplicationTaskModel task, TaskType taskType)
        {
            TaskBase? entity = null;

            if (taskType == TaskType.TaskJunction)
            {
                entity = new TaskJunction();
                TaskJunction taskJunction = (TaskJunction)entity;
                taskJunction.SourceDirectory = task.TaskJunction!.SourceDirectory;
                taskJunction.DestinationDirectory = task.TaskJunction!.DestinationDirectory;
                if (task.TaskJunction!.DeleteDestination) { taskJunction.Options |= TaskJunctionOptionType.DeleteDestination; }
            }

            if (taskType == TaskType.TaskNotification)
            {
                entity = new TaskNotification();
                TaskNotification taskNotification = (TaskNotification)entity;
                taskNotification.Title = task.TaskNotification!.Title;
                taskNotification.Message = task.TaskNotification!.Message;
                if (task.TaskNotification!.Wait) { taskNotification.NotificationOptions |= TaskNotificationOptionType.Wait; }
            }

            if (taskType == TaskType.TaskProcess)
            {
                entity = new TaskProcess();
                TaskProcess taskProcess = (TaskProcess)entity;
                taskProcess.FileName = task.TaskProcess!.FileName;
                taskProcess.Arguments = task.TaskProcess!.Arguments;
                taskProcess.WorkingDirectory = task.TaskProcess!.WorkingDirectory;
                taskProcess.Username = task.TaskProcess!.Username;
                taskProcess.Password = task.TaskProcess!.Password;
                if (task.TaskProcess!.Wait) { taskProcess.ProcessOptions |= TaskProcessOptionType.Wait; }
                if (task.TaskProcess!.NoWindow) { taskProcess.ProcessOptions |= TaskProcessOptionType.NoWindow; }
            }

            if (taskType == TaskType.TaskScript)
            {
                entity = new TaskScript();
                TaskScript taskScript = (TaskScript)entity;
                taskScript.Data = task.TaskScript!.Data;
                if (task.TaskScript!.Wait) { taskScript.ProcessOptions |= TaskProcessOptionType.Wait; }
                if (task.TaskScript!.NoWindow) { taskScript.ProcessOptions |= TaskProcessOptionType.NoWindow; }
            }

            // Only models that carry an id copy it, so the entity can stand in for the stored row
            // with that key; otherwise Id is left unset.
            if (task is IModelIntIdentifier modelIntIdentifier)
            {
                entity!.Id = modelIntIdentifier.Id;
            }

            entity!.Name = task.Name;

            return entity;
        }

        public async Task<PagedList<ApplicationTaskModel>> GetApplicationTasksAsync(ApplicationTasksFilter filter)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                IQueryable<TaskBase> queryable = cx.Tasks.AsQueryable();

                // Name filtering is a substring match and is skipped when TaskName is null or
                // empty, so an empty filter lists all tasks.
                if (!String.IsNullOrEmpty(filter.TaskName))
                {
                    queryable = queryable.Where(u => u.Name.Contains(filter.TaskName));
                }

                // Paging and cursors come from PaginateAsync using the filter; the page is then
                // mapped to models one by one and the cursors copied unchanged.
                PagedList<TaskBase> pgdata = await queryable.PaginateAsync<TaskBase, ApplicationTaskModel>(filter);

                List<ApplicationTaskModel> data = new();
                foreach (TaskBase user in pgdata.Data)
                {
                    data.Add(ApplicationTaskEntityToDTO(user));
                }

                PagedList<ApplicationTaskModel> result = new(data)
                {
                    NextCursor = pgdata.NextCursor,
                    PrevCursor = pgdata.PrevCursor
                };
                return result;
            }
        }

        public async Task<ApplicationTaskModel> GetApplicationTaskByIdAsync(int id)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                TaskBase? task = await cx.Tasks.Where(a => a.Id == id).FirstOrDefaultAsync();
                if (task is null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationTaskModel));
                }

                ApplicationTaskModel result = ApplicationTaskEntityToDTO(task);
                return result;
            }
        }

        public async Task<CreateResult> CreateApplicationTaskAsync(ApplicationTaskModelCreate item)
        {
            ApplicationTaskRequiredFieldsCheck(item, item.TaskType);

            TaskBase entity = ApplicationTaskDTOToEntity(item, item.TaskType);
            // Each new task gets a fresh Guid here; update never changes it afterwards.
            entity.Guid = Guid.NewGuid();

            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                cx.Tasks.Add(entity);
                await cx.SaveChangesAsync();

                // Id is read after SaveChangesAsync, which is where a store-generated key gets
                // written back to the entity.
                CreateResult result = new()
                {
                    Id = entity.Id
                };

                return result;
            }
        }

        /// <summary>
        /// The detail of the task's own type is required; the others may be left out.
        /// </summary>
        private static void ApplicationTaskRequiredFieldsCheck(IApplicationTaskModel item, TaskType taskType)
        {
            if (taskType == TaskType.TaskJunction && item.TaskJunction is null)
            {
                throw new InvalidPropertyException(nameof(item.TaskJunction),
                    $"Field {nameof(item.TaskJunction)} is required.");
            }

            if (taskType == TaskType.TaskNotification && item.TaskNotification is null)
            {
                throw new InvalidPropertyException(nameof(item.TaskNotification),
                    $"Field {nameof(item.TaskNotification)} is required.");
            }

            if (taskType == TaskType.TaskProcess && item.TaskProcess is null)
            {
                throw new InvalidPropertyException(nameof(item.TaskProcess),
                    $"Field {nameof(item.TaskProcess)} is required.");
            }

            if (taskType == TaskType.TaskScript && item.TaskScript is null)
            {
                throw new InvalidPropertyException(nameof(item.TaskScript),
                    $"Field {nameof(item.TaskScript)} is required.");
            }
        }

        public async Task<UpdateResult> UpdateApplicationTaskAsync(ApplicationTaskModelUpdate item)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                TaskBase? toUpdate = await cx.Tasks
                    .Where(a => a.Id == item.Id).FirstOrDefaultAsync();

                if (toUpdate is null)
                {
                    throw new EntityNotFoundException(item.Id, typeof(ApplicationTaskModel));
                }

                // The loaded row is detached because a second instance with the same key is
                // attached below, and the context cannot track two instances with one key.
                cx.Entry(toUpdate).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                // The kind is inferred from the stored subclass, starting from TaskJunction and
                // overridden by the later checks, so an update cannot change a task's type and
                // detail for other kinds in the request is ignored.
                TaskType taskType = TaskType.TaskJunction;
                if (toUpdate is TaskNotification)
                {
                    taskType = TaskType.TaskNotification;
                }
                if (toUpdate is TaskProcess)
                {
                    taskType = TaskType.TaskProcess;
                }
                if (toUpdate is TaskScript)
                {
                    taskType = TaskType.TaskScript;
                }

                ApplicationTaskRequiredFieldsCheck(item, taskType);

                TaskBase entity = ApplicationTaskDTOToEntity(item, taskType);
                // Marking the fresh entity Modified writes every mapped property from the request
                // without reading stored values, so a property left at its default in the request
                // replaces the stored value; Guid is excluded so the value set at creation stays.
                cx.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                cx.Entry(entity).Property(a => a.Guid).IsModified = false;

                await cx.SaveChangesAsync();

                UpdateResult result = new();
                return result;
            }
        }

        public async Task<DeleteResult> DeleteApplicationTaskAsync(int id)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // Unlike application deletion, the row is loaded first and then removed, so the
                // context deletes the tracked instance.
                TaskBase? toDelete = await cx.Tasks.Where(a => a.Id == id)
                    .FirstOrDefaultAsync();
                if (toDelete is null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationTaskModel));
                }

                cx.Tasks.Remove(toDelete);
                await cx.SaveChangesAsync();

                DeleteResult result = new();

                return result;
            }
        }
    }
}

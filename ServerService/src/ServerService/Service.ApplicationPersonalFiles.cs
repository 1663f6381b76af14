/*
 * Converts personal file entities to and from API models, and offers paged listing, lookup by id,
 * create, update and delete for them. The model's boolean switches CleanUp, Store and
 * IncludeSubDirectories are packed into the entity's Options flags when a model is converted to an
 * entity, and unpacked again when an entity is converted back. Directory-only settings are mapped
 * only when Type is Directory. Create and update check the name and the presence of
 * DirectoryOptions before converting. Each public method uses its own disposed context.
 */
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService;

partial class Service
{
    /// <summary>
    /// Each boolean on the model is read from one bit of the entity's Options. For example, Options
    /// = CleanUpDestination | IncludeSubDirectories gives CleanUp true and Store false, and
    /// IncludeSubDirectories true for a directory.
    /// </summary>
    private ApplicationPersonalFileModel ApplicationPersonalFileEntityToDTO(PersonalFile personalFile)
    {
        var personalFileResult = new ApplicationPersonalFileModel
        {
            Id = personalFile.Id,
            Guid = personalFile.Guid,
            Name = personalFile.Name,
            Caption = personalFile.Caption,
            Description = personalFile.Description,
            Accessible = personalFile.Accessible,
            Source = personalFile.Source,
            Activation = personalFile.Activation,
            MaxQuota = personalFile.MaxQuota,
            CompressionLevel = personalFile.CompressionLevel,
            Type = personalFile.Type,
            CleanUp = personalFile.Options.HasFlag(PersonalUserFileOptionType.CleanUpDestination),
            Store = personalFile.Options.HasFlag(PersonalUserFileOptionType.StoreSpace)
        };

        // For any other type, DirectoryOptions is left unset, even if the entity still holds
        // include or exclude lists.
        if (personalFileResult.Type == PersonalUserFileType.Directory)
        {
            personalFileResult.DirectoryOptions = new ApplicationPersonalFileModelDirectoryOptions
            {
                IncludeSubDirectories = personalFile.Options.HasFlag(PersonalUserFileOptionType.IncludeSubDirectories),
                ExcludeFiles = personalFile.ExcludeFiles,
                ExcludeDirectories = personalFile.ExcludeDirectories,
                IncludeFiles = personalFile.IncludeFiles,
                IncludeDirectories = personalFile.IncludeDirectories
            };
        }

        return personalFileResult;
    }

    /// <summary>
    /// Options starts from its default and is rebuilt only from the model's switches, so flags
    /// stored earlier are not kept. Id is copied only when the model implements
    /// IModelIntIdentifier, otherwise it is 0, and Guid is not copied at all.
    /// </summary>
    private PersonalFile ApplicationPersonalFileDTOToEntity(IApplicationPersonalFileModel personalFile)
    {
        var pf = new PersonalFile
        {
            Id = (personalFile as IModelIntIdentifier)?.Id ?? 0,
            Name = personalFile.Name,
            Caption = personalFile.Caption,
            Description = personalFile.Description,
            Accessible = personalFile.Accessible,
            Source = personalFile.Source,
            Activation = personalFile.Activation,
            MaxQuota = personalFile.MaxQuota,
            CompressionLevel = personalFile.CompressionLevel,
            Type = personalFile.Type
        };

        if (personalFile.CleanUp)
            pf.Options |= PersonalUserFileOptionType.CleanUpDestination;

        if (personalFile.Store)
            pf.Options |= PersonalUserFileOptionType.StoreSpace;

        // DirectoryOptions is dereferenced without a null check, so it must be present for
        // Directory items. Create and update enforce this before they call this method. For other
        // types, the include and exclude lists stay at their entity defaults.
        if (personalFile.Type == PersonalUserFileType.Directory)
        {
            if (personalFile.DirectoryOptions.IncludeSubDirectories)
                pf.Options |= PersonalUserFileOptionType.IncludeSubDirectories;

            pf.ExcludeFiles = personalFile.DirectoryOptions.ExcludeFiles;
            pf.ExcludeDirectories = personalFile.DirectoryOptions.ExcludeDirectories;
            pf.IncludeFiles = personalFile.DirectoryOptions.IncludeFiles;
            pf.IncludeDirectories = personalFile.DirectoryOptions.IncludeDirectories;
        }

        return pf;
    }

    public async Task<PagedList<ApplicationPersonalFileModel>> GetApplicationPersonalFilesAsync(ApplicationPersonalFilesFilter filter)
    {
        using var cx = GetDbNonProxyContext();
        var query = cx.PersonalFiles.AsQueryable();

        // When both name and caption filters are given, they combine, so a file must match both
        // substrings. An empty filter applies no condition.
        if (!string.IsNullOrEmpty(filter.PersonalFileName))
            query = query.Where(a => a.Name.Contains(filter.PersonalFileName));

        if (!string.IsNullOrEmpty(filter.PersonalFileCaption))
            query = query.Where(a => a.Caption.Contains(filter.PersonalFileCaption));

        var pl = await Pagination.PaginateAsync(query, filter);

        var dtos = new List<ApplicationPersonalFileModel>();
        foreach (var personalFile in pl.Data)
            dtos.Add(ApplicationPersonalFileEntityToDTO(personalFile));

        return new PagedList<ApplicationPersonalFileModel>(dtos)
        {
            PrevCursor = pl.PrevCursor,
            NextCursor = pl.NextCursor
        };
    }

    public async Task<ApplicationPersonalFileModel> GetApplicationPersonalFileByIdAsync(int id)
    {
        using var cx = GetDbNonProxyContext();
        var personalFile = await cx.PersonalFiles.Where(a => a.Id == id).FirstOrDefaultAsync();

        if (personalFile == null)
            throw new EntityNotFoundException(id, typeof(ApplicationPersonalFileModel));

        return ApplicationPersonalFileEntityToDTO(personalFile);
    }

    public async Task<CreateResult> CreateApplicationPersonalFileAsync(ApplicationPersonalFileModelCreate item)
    {
        // The name is checked before anything is mapped or saved, so an invalid name never reaches
        // the database.
        if (!ValidationFileInvalidCharacters.IsValid(item.Name))
            throw new InvalidPropertyException(nameof(item.Name), "Invalid characters found or system reserved name.");

        // The DirectoryOptions requirement is checked here because the conversion method would
        // fail on a null value for a Directory item.
        if (item.Type == PersonalUserFileType.Directory && item.DirectoryOptions == null)
            throw new InvalidPropertyException(nameof(item.DirectoryOptions), $"Field {nameof(item.DirectoryOptions)} is required.");

        var entity = ApplicationPersonalFileDTOToEntity(item);
        entity.Guid = Guid.NewGuid();

        using var cx = GetDbNonProxyContext();
        cx.PersonalFiles.Add(entity);
        await cx.SaveChangesAsync();

        // entity.Id holds the key that SaveChangesAsync assigned to the inserted row.
        return new CreateResult
        {
            Id = entity.Id
        };
    }

    public async Task<UpdateResult> UpdateApplicationPersonalFileAsync(ApplicationPersonalFileModelUpdate item)
    {
        if (!ValidationFileInvalidCharacters.IsValid(item.Name))
            throw new InvalidPropertyException(nameof(item.Name), "Invalid characters found or system reserved name.");

        if (item.Type == PersonalUserFileType.Directory && item.DirectoryOptions == null)
            throw new InvalidPropertyException(nameof(item.DirectoryOptions), $"Field {nameof(item.DirectoryOptions)} is required.");

        var personalFile = ApplicationPersonalFileDTOToEntity(item);

        using var cx = GetDbNonProxyContext();
        // The whole converted entity is written as Modified, including default values for fields
        // the model left empty, such as the directory lists of a non-directory item. Guid is
        // excluded so the stored value survives.
        cx.Entry(personalFile).State = EntityState.Modified;
        cx.Entry(personalFile).Property(a => a.Guid).IsModified = false;

        await cx.SaveChangesAsync();
        return new UpdateResult();
    }

    public async Task<DeleteResult> DeleteApplicationPersonalFileAsync(int id)
    {
        using var cx = GetDbNonProxyContext();
        var exists = await cx.PersonalFiles.Where(a => a.Id == id).AnyAsync();

        if (!exists)
            throw new EntityNotFoundException(id, typeof(ApplicationPersonalFileModel));

        // A stub entity with only the key is marked Deleted after the existence check, so the row
        // is removed without loading it.
        cx.Entry(new PersonalFile() { Id = id }).State = EntityState.Deleted;
        await cx.SaveChangesAsync();
        return new DeleteResult();
    }
}

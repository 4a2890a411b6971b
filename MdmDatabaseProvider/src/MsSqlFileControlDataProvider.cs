/*
 * Stores and reads file, application and device records through a PlatformDbContext, and reports
 * application and device changes to a DatabaseChangesHandler. Each method opens its own service
 * scope, resolves a fresh context from it and disposes both before returning, so no context is
 * shared between calls and returned entities are no longer tracked by any context. Work is done
 * synchronously, and results are wrapped in completed tasks. The registration overloads add media
 * to the application and then funnel into one save path that raises an Added event, while deletion
 * only stamps DeletedOn on files.
 */
using Mdm.DatabaseProvider.Data;
using Mdm.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Mdm.DatabaseProvider;

public class MsSqlFileControlDataProvider : IFileControlDataProvider
{
    /// <summary>
    /// Receives Added, Deleted and Modified events, each raised only after SaveChanges has
    /// returned.
    /// </summary>
    private readonly DatabaseChangesHandler _changesHandler;
    /// <summary>
    /// Used by every method to make a short-lived scope, so a context never outlives one call.
    /// </summary>
    private readonly IServiceScopeFactory serviceScopeFactory;

    public MsSqlFileControlDataProvider(IServiceScopeFactory serviceScopeFactory,
        DatabaseChangesHandler changesHandler)
    {
        this.serviceScopeFactory = serviceScopeFactory;
        _changesHandler = changesHandler;
    }

    public Task<Models.File> GetFile(Guid Id)
    {
        using (var scope = serviceScopeFactory.CreateScope())
        {
            var _dbContext =
                scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            // Null when no file has this Id; the caller receives a task whose result is null.
            var file = _dbContext.Files.FirstOrDefault(f => f.Id == Id);
            return Task.FromResult(file);
        }
    }

    public Task<string> GetApplicationPackageName(Guid id)
    {
        using (var scope = serviceScopeFactory.CreateScope())
        {
            var _dbContext =
                scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            // Follows application to ApplicationFile to File inside one query; First throws
            // InvalidOperationException when no application has this id.
            var fileName = _dbContext.Applications.Where(a => a.Id == id).Select(a => a.ApplicationFile).Select(af => af.File)
                .Select(f => f.FileName).First();
            return Task.FromResult(fileName);
        }
    }

    public string GetFilePath(Guid id)
    {
        using (var scope = serviceScopeFactory.CreateScope())
        {
            var _dbContext =
                scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            // Synchronous, unlike its neighbours, and likewise throws from First when the id is
            // unknown.
            return _dbContext.Files.Where(f => f.Id == id).Select(f => f.FilePath).First();
        }
    }

    public Task<Guid> RegisterFile(Models.File file)
    {
        using (var scope = serviceScopeFactory.CreateScope())
        {
            var dbContext =
                scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            // Id is read only after Add has begun tracking the file, and the path is built from
            // that value.
            dbContext.Add(file);
            // A backslash and the Id are appended to the incoming folder, so FilePath "C:\store"
            // with Id g is saved as "C:\store\g".
            file.FilePath = $"{file.FilePath}\\{file.Id}";
            dbContext.SaveChanges();
            return Task.FromResult(file.Id);
        }
    }

    public Task DeleteFile(Guid id)
    {
        using (var scope = serviceScopeFactory.CreateScope())
        {
            var _dbContext =
                scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            var file = _dbContext.Files.FirstOrDefault(f => f.Id == id);
            // Soft delete, as DeleteApplicationRecord does for its files; an unknown id is a no-op.
            if (file is not null)
            {
                file.DeletedOn = DateTime.Now;
                _dbContext.SaveChanges();
            }
            return Task.CompletedTask;
        }
    }

    public Task<Application> GetApplication(Guid id)
    {
        using (var scope = serviceScopeFactory.CreateScope())
        {
            var _dbContext =
                scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            // Loads the package file and every media file so the caller can read them after the
            // context is disposed.
            var application = _dbContext.Applications.Include(a => a.ApplicationFile)
                .ThenInclude(af => af.File).Include(a=>a.ApplicationMedia).ThenInclude(am=>am.File)
                .FirstOrDefault(a => a.Id == id);
            return Task.FromResult(application);
        }
    }

    public Task<List<Application>> GetApplication(List<Guid> ids)
    {
        using (var scope = serviceScopeFactory.CreateScope())
        {
            var _dbContext =
                scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            // Loads only the application rows, with no related files or media; an empty ids list
            // yields an empty list.
            var applications
                = _dbContext.Applications.Where(a => ids.Contains(a.Id)).ToList();
            return Task.FromResult(applications);
        }
    }

    public Task RegisterApplication(Application application)
    {
        using (var scope = serviceScopeFactory.CreateScope())
        {
            var _dbContext =
                scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            // Update attaches the whole graph, so an application or media entity whose key is
            // unset is inserted and one with a key is treated as modified.
            _dbContext.Update(application);
           _dbContext.SaveChanges();
            _changesHandler.CreateEvent(application, DatabaseChangesHandler.DbChangeStatus.Added);
           return Task.CompletedTask;
        }
    }

    public Task RegisterApplication(Application application, List<Media> applicationMedia, Media thumbnail)
    {
        // Mutates the caller's ApplicationMedia list: the given media come first and the thumbnail
        // is appended last.
        application.ApplicationMedia.AddRange(applicationMedia);
        application.ApplicationMedia.Add(thumbnail);
        return RegisterApplication(application);
    }

    public Task RegisterApplication(Application application, Media applicationMedia, Media thumbnail)
    {
        // Wraps the single media item in a list so both overloads reach the same save path.
        return RegisterApplication(application, new List<Media> { applicationMedia }, thumbnail);
    }

    public Task DeleteApplicationRecord(Guid id)
    {
        using (var scope = serviceScopeFactory.CreateScope())
        {
            var _dbContext =
                scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            // Devices is loaded as well so those links can be cleared before saving.
            var application = _dbContext.Applications.Include(a=>a.Devices).Include(a => a.ApplicationFile)
                .ThenInclude(af => af.File).Include(a=>a.ApplicationMedia).ThenInclude(am=>am.File)
                .FirstOrDefault(a => a.Id == id);
            if (application is not null)
            {
                // Files are only stamped DeletedOn; no application, file or media row is removed
                // by this code.
                application.ApplicationFile.File.DeletedOn= DateTime.Now;
                foreach (var media in application.ApplicationMedia)
                {
                    media.File.DeletedOn= DateTime.Now;
                }
                // Clearing Devices drops the application's device links when the change is saved.
                application.Devices?.Clear();
                _dbContext.Applications.Update(application);
                _dbContext.SaveChanges();
                // Raised only when the application exists; an unknown id saves nothing and sends
                // no event.
                _changesHandler.CreateEvent(application, DatabaseChangesHandler.DbChangeStatus.Deleted);
            }
            return Task.CompletedTask;
        }
    }

    public Task<List<Application>> GetAllApplication(bool includeDevices = false, bool includeInstalledDevices = false)
    {
        using (var scope = serviceScopeFactory.CreateScope())
        {
            var _dbContext =
                scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            // With includeDevices true and includeInstalledDevices false, Devices is added to the
            // base includes.
            if (includeDevices && !includeInstalledDevices)
            {
                return Task.FromResult(_dbContext.Applications.Include(a => a.ApplicationFile)
                    .ThenInclude(af => af.File).Include(a=>a.ApplicationMedia).ThenInclude(am=>am.File).Include(a=>a.Devices).ToList());
            }
            // includeInstalledDevices alone is enough to load both Devices and InstalledOnDevices,
            // whatever includeDevices is; (false, true) loads the same as (true, true).
            if (includeInstalledDevices)
            {
                return Task.FromResult(_dbContext.Applications.Include(a => a.ApplicationFile)
                    .ThenInclude(af => af.File).Include(a=>a.ApplicationMedia).ThenInclude(am=>am.File).Include(a=>a.Devices)
                    .Include(a=>a.InstalledOnDevices).ToList());
            }
            // With both flags false, only the package file and media files are loaded.
            return Task.FromResult(_dbContext.Applications.Include(a => a.ApplicationFile)
                .ThenInclude(af => af.File).Include(a=>a.ApplicationMedia).ThenInclude(am=>am.File).ToList());
        }
    }

    public Task AddApplicationToDevice(string SerialNo,Guid applicationId)
    {
        using (var scope = serviceScopeFactory.CreateScope())
        {
            var _dbContext =
                scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            // Packages is included so the duplicate check below can see the device's current
            // applications.
            var device = _dbContext.Devices.Include(d => d.Packages).FirstOrDefault(d => d.Serial == SerialNo);
            if (device is null)
            {
                return Task.CompletedTask;
            }

            // GetApplication returns an already completed task, so Result does not wait; it loads
            // the application through its own scope, so that entity is not tracked by this
            // context.
            var application = GetApplication(applicationId).Result;
            // An unknown application, or one the device already requires, is ignored as well, with no
            // save and no event.
            if (application is null || device.Packages.Any(p => p.Id == applicationId))
            {
                return Task.CompletedTask;
            }
            device.Packages?.Add(application);
            _dbContext.Update(device);
            // Attaches the application, which came from another context, so this context can save
            // the new link.
            _dbContext.Update(application);
            _dbContext.SaveChanges();
            // The device event is raised before the application event, both after one save.
            _changesHandler.CreateEvent(device, DatabaseChangesHandler.DbChangeStatus.Modified);
            _changesHandler.CreateEvent(application, DatabaseChangesHandler.DbChangeStatus.Modified);
            return Task.CompletedTask;
        }
    }
}

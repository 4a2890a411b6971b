/*
 * Contract for storing and looking up uploaded files and the applications built from them.
 * RegisterFile hands back the id of the stored file, and RegisterApplication takes an application
 * either alone or with its media and a thumbnail.
 */
using Mdm.Models;

namespace Mdm.DatabaseProvider;

public interface IFileControlDataProvider
{
    Task<File> GetFile(Guid id);
    string GetFilePath(Guid id);
    Task<Guid> RegisterFile(File file);
    Task DeleteFile(Guid id);
    Task<string> GetApplicationPackageName(Guid id);
    Task<List<Application>> GetAllApplication(bool includeDevices = false, bool includeInstalledDevices = false);
    Task<Application> GetApplication(Guid id);
    Task<List<Application>>  GetApplication(List<Guid> ids);
    Task DeleteApplicationRecord(Guid id);
    Task RegisterApplication(Application application);
    Task RegisterApplication(Application application, List<Media> applicationMedia, Media thumbnail);
    Task RegisterApplication(Application application, Media applicationMedia, Media thumbnail);
    
    Task AddApplicationToDevice(string SerialNo, Guid applicationId);
}

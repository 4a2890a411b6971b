/*
 * In-memory file and application store that implements IFileControlDataProvider. The constructor
 * builds three stub files and then three applications, each pointing at the file of the same
 * index. Lookups search the public Files and Applications lists. Deletes only stamp DeletedOn and
 * never remove entries. GetAllApplication returns the live Applications list, which the stub
 * device provider hands to its devices as their Packages.
 */
using Microsoft.Extensions.DependencyInjection;
using Mdm.Models;

namespace Mdm.DatabaseProvider;

public class StubFileControlDataProvider : IFileControlDataProvider
{
    private IFileControlDataProvider _fileControlDataProviderImplementation;

    public List<File> Files = new List<File>();
    public List<Application> Applications = new List<Application>();
    


    /// <summary>
    /// CreateStubFiles must run first, because CreateStubApplications reads Files by index.
    /// </summary>
    public StubFileControlDataProvider()
    {
        CreateStubFiles();
        CreateStubApplications();
    }

    public Task<File> GetFile(Guid id)
    {
        // FirstOrDefault gives a null File for an unknown id instead of throwing.
        return Task.FromResult(Files.FirstOrDefault(f => f.Id == id));
    }
    
    

    /// <summary>
    /// Returns the FileName of the application's package file. First throws when no application has
    /// the id.
    /// </summary>
    public Task<string> GetApplicationPackageName(Guid id)
    {
        var fileName = Applications
            .Where(a => a.Id == id)
            .Select(a => a.ApplicationFile)
            .Select(af => af!.File)
            .Select(f => f.FileName)
            .First();
        return Task.FromResult(fileName);
    }
    

    public Task<List<Application>> GetAllApplication(bool includeDevices = false, bool includeInstalledDevices = false)
    {
        // The call without arguments binds to the parameterless overload, so the include flags are
        // ignored and the same live list comes back.
        return GetAllApplication();
    }

    public string GetFilePath(Guid id)
    {
            return Files.Where(f => f.Id == id).Select(f => f.FilePath).First();
    }

    public Task<Guid> RegisterFile(File file)
    {
        // Any Id the caller set is replaced.
        file.Id = Guid.NewGuid();
        // The new id is appended to the path after a backslash, so "/ServerFiles/Applications/x"
        // becomes "/ServerFiles/Applications/x\" followed by the id.
        file.FilePath += $"\\{file.Id}";
        Files.Add(file);

        return Task.FromResult(file.Id);
    }

    public Task DeleteFile(Guid id)
    {
        var file = Files.FirstOrDefault(f => f.Id == id);
        // Soft delete: the file stays in Files with DeletedOn set; an unknown id is ignored.
        if (file != null) file.DeletedOn = DateTime.Now;
        return Task.CompletedTask;
    }
    public Task<Application> GetApplication(Guid id)
    {
        return Task.FromResult(Applications.Where(a => a.Id == id).First());
    }
    public Task<List<Application>> GetApplication(List<Guid> ids)
    {
        // Ids with no matching application are skipped, so the result can be shorter than ids.
        return Task.FromResult(
            Applications.Where(a => ids.Contains(a.Id)).ToList());
    }
    

    public Task RegisterApplication(Application application)
    {
        Applications.Add(application);
        return Task.CompletedTask;
    }

    public Task RegisterApplication(Application application, List<Media> applicationMedia, Media thumbnail)
    {
        // ApplicationMedia must already be a list; the thumbnail is appended after the other
        // media.
        application.ApplicationMedia.AddRange(applicationMedia);
        application.ApplicationMedia.Add(thumbnail);
        return RegisterApplication(application);
    }

    public Task RegisterApplication(Application application, Media applicationMedia, Media thumbnail)
    {
        return RegisterApplication(application, new List<Media> { applicationMedia }, thumbnail);
    }
    

    private void CreateStubFiles()
    {
        // These names must match the list in CreateStubApplications in order, since the names are
        // paired with files by position.
        List<string> fileNames = new(){ "Galvanix Toilet", "Drone Simulator", "C# crash course"};

        foreach (var fileName in fileNames)
        {
            var file = new File()
            {
                Id = Guid.NewGuid(),
                FileName = fileName,
                FilePath = "/ServerFiles/Applications/"+fileName,
            };
            
            Files.Add(file);
        }
    }

    private void CreateStubApplications()
    {
        int i = 0;
        List<string> fileNames = new(){ "Galvanix Toilet", "Drone Simulator", "C# crash course"};

        foreach (var name in fileNames)
        {
            Application application = new Application()
            {
                Id = Guid.NewGuid(),
                Title = name,
                Description = $"Test description for app {name}",
                Category = "Category for app " + name,
                ApplicationFile = new ApplicationFile()
                {
                    Id = Guid.NewGuid(),
                    File = Files[i]
                },
                ApplicationMedia = new()
                {
                    new Media()
                    {
                        Id = Guid.NewGuid(),
                        File = new File()
                        {
                            FileName = "Media file for " + name,
                            FilePath = "/ServerFiles/Media/" + name
                        },
                        MediaType = MediaType.image
                        
                    }
                }
            };
            i++;
            Applications.Add(application);
        }
        // Only the "C# crash course" package file gets a version; the other two keep whatever
        // Version defaults to.
        Applications.Where(a => a.Title == "C# crash course").First().ApplicationFile!.Version = "0.0.1";

    }

    public Task DeleteApplicationRecord(Guid id)
    {
        var app = Applications.Where(a => a.Id == id).FirstOrDefault();
        if (app != null)
        {
            // Soft delete: the application stays listed, but its package file and every media file
            // get DeletedOn.
            app.ApplicationFile.File.DeletedOn = DateTime.Now;
            foreach (var media in app.ApplicationMedia)
            {
                media.File.DeletedOn = DateTime.Now;
            }
        }
        
        return Task.CompletedTask;
    }

    public Task<List<Application>> GetAllApplication()
    {

        // Returns the list itself, not a copy.
        return Task.FromResult(Applications);
    }

    public Task AddApplicationToDevice(string SerialNo, Guid applicationId)
    {
        // Every stub device takes the live Applications list as its Packages, so it already requires every application.
        return Task.CompletedTask;
    }
}

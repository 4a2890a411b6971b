/*
 * With --stub the host wires the in-memory stub providers. Otherwise it wires the SQL-named
 * providers over an in-memory SQLite connection and creates the schema first. Both modes then
 * share one sequence: register a package file, register an application with a video and an image,
 * add a headset and assign the application to it. The sequence goes on to connect the headset,
 * record the installation and print each result. Change events from the singleton handler are
 * echoed as they happen.
 */
using Mdm.DatabaseProvider;
using Mdm.DatabaseProvider.Data;
using Mdm.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

// Does a host's part: registers the library's classes, then goes once through the main flow.
var stub = args.Contains("--stub");
// The connection is created in both modes but opened only for the database. An in-memory SQLite
// database exists only while its connection stays open, so this one lives until the program ends.
using var connection = new SqliteConnection("DataSource=:memory:");
var services = new ServiceCollection();
services.AddSingleton<DatabaseChangesHandler>();
if (stub)
{
    services.AddSingleton<IFileControlDataProvider, StubFileControlDataProvider>();
    services.AddSingleton<IDeviceControlDataProvider, StubDeviceControlDataProvider>();
}
else
{
    connection.Open();
    // Every context gets this same open connection, so all of them see one database.
    services.AddDbContext<PlatformDbContext>(options => options.UseSqlite(connection));
    services.AddSingleton<IFileControlDataProvider, MsSqlFileControlDataProvider>();
    services.AddSingleton<IDeviceControlDataProvider, MsSqlDeviceControlDataProvider>();
}
using var provider = services.BuildServiceProvider();
if (!stub)
{
    // AddDbContext registers the context as scoped, so it is resolved from a short-lived scope
    // that is disposed once the schema exists.
    using var scope = provider.CreateScope();
    scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Database.EnsureCreated();
}

var handler = provider.GetRequiredService<DatabaseChangesHandler>();
// The handler is a singleton, so the providers raise their events on this same instance.
// Subscribing before any provider call means every change is printed.
handler.OnDeviceChange += (_, e) => Console.WriteLine($"event: device {e.Entity.Serial} {e.Status}");
handler.OnApplicationChange += (_, e) => Console.WriteLine($"event: application {e.Entity.Title} {e.Status}");
var files = provider.GetRequiredService<IFileControlDataProvider>();
var devices = provider.GetRequiredService<IDeviceControlDataProvider>();

var file = new File { FileName = "fire-drill.apk", FilePath = "/ServerFiles/Applications" };
var fileId = await files.RegisterFile(file);
// The path is built from the FilePath folder and the new id, not from FileName.
Console.WriteLine($"RegisterFile: {files.GetFilePath(fileId)}");

var application = new Application
{
    Title = "Fire Drill", Description = "Evacuation training", Category = "Training",
    ApplicationFile = new ApplicationFile { File = file }
};
// Id and media are read back from the same object passed in, so the call fills them in on it.
await files.RegisterApplication(application,
    new Media { MediaType = MediaType.video, File = new File { FileName = "trailer.mp4", FilePath = "/ServerFiles/Media" } },
    new Media { MediaType = MediaType.image, File = new File { FileName = "thumbnail.png", FilePath = "/ServerFiles/Media" } });
Console.WriteLine($"RegisterApplication: {application.Title} with {application.ApplicationMedia.Count} media");

const string serial = "ExampleHeadset";
var deviceId = await devices.AddDeviceToDB(new Device { Id = Guid.NewGuid(), Serial = serial, Ip = "127.0.0.1", DeviceType = DeviceType.Quest3 });
Console.WriteLine($"AddDeviceToDB: {deviceId}");
await files.AddApplicationToDevice(serial, application.Id);
var required = await devices.GetRequiredPackages(serial);
Console.WriteLine($"GetRequiredPackages: {string.Join(", ", required.Select(a => a.Title))}");

// RegisterInstallation finds the device by its connection id, so the id must be stored first.
await devices.UpdateSignalRConnectionId(serial, "connection-1");
await devices.RegisterInstallation("connection-1", fileId);
var device = await devices.GetDevice(deviceId);
Console.WriteLine($"GetDevice: {device.Serial} {device.DeviceStatus}, connected: {device.IsConnected}");
// includeInstalledDevices fills InstalledOnDevices, which the default call leaves empty.
foreach (var app in await files.GetAllApplication(includeInstalledDevices: true))
{
    Console.WriteLine($"GetAllApplication: {app.Title}, installed on {app.InstalledOnDevices.Count} device(s)");
}

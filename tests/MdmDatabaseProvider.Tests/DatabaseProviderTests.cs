/*
 * Runs the SQL-backed file and device providers end to end on one in-memory SQLite database, which
 * xUnit builds afresh for each test instance. Each test checks the stored values and also the
 * change events raised through the shared DatabaseChangesHandler. Tests build their state only
 * through provider calls. AddDevice and RegisterApp set up an offline headset, or an application
 * with a package file and two media. The events are captured in arrival order, so several tests
 * assert exact sequences of Added, Modified and Deleted statuses.
 */
using Mdm.DatabaseProvider;
using Mdm.DatabaseProvider.Data;
using Mdm.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static Mdm.DatabaseProvider.DatabaseChangesHandler;

namespace MdmDatabaseProvider.Tests;

/// <summary>
/// The two database providers wired as a host does, on an in-memory SQLite database.
/// </summary>
public class DatabaseProviderTests : IDisposable
{
    /// <summary>
    /// Opened in the constructor and closed only in Dispose, because the in-memory database
    /// vanishes when its connection closes.
    /// </summary>
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly ServiceProvider _services;
    private readonly IFileControlDataProvider _files;
    private readonly IDeviceControlDataProvider _devices;
    /// <summary>
    /// Entity id and status of each raised event, in order; tests read it with Single, Last,
    /// TakeLast or as a whole.
    /// </summary>
    private readonly List<(Guid Id, DbChangeStatus Status)> _events = new();

    public DatabaseProviderTests()
    {
        _connection.Open();
        var services = new ServiceCollection();
        services.AddDbContext<PlatformDbContext>(options => options.UseSqlite(_connection));
        services.AddSingleton<DatabaseChangesHandler>();
        services.AddSingleton<IFileControlDataProvider, MsSqlFileControlDataProvider>();
        services.AddSingleton<IDeviceControlDataProvider, MsSqlDeviceControlDataProvider>();
        _services = services.BuildServiceProvider();
        using (var scope = _services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Database.EnsureCreated();
        }
        var handler = _services.GetRequiredService<DatabaseChangesHandler>();
        // Subscribed after the schema is created and before any provider call, so the list starts
        // empty in every test.
        handler.OnDeviceChange += (_, e) => _events.Add((e.Entity.Id, e.Status));
        handler.OnApplicationChange += (_, e) => _events.Add((e.Entity.Id, e.Status));
        _files = _services.GetRequiredService<IFileControlDataProvider>();
        _devices = _services.GetRequiredService<IDeviceControlDataProvider>();
    }

    public void Dispose()
    {
        // The provider is disposed before the connection, so no context still uses it when it
        // closes.
        _services.Dispose();
        _connection.Dispose();
    }

    /// <summary>
    /// The Id is left unset because AddDeviceToDB returns the id it stored.
    /// </summary>
    private Task<Guid> AddDevice(string serial, string ip = "127.0.0.2") =>
        _devices.AddDeviceToDB(new Device { Serial = serial, Ip = ip, DeviceType = DeviceType.Quest3, DeviceStatus = DeviceStatusEnum.Offline });

    /// <summary>
    /// The file name comes from the enum name, so MediaType.video gives "video.png".
    /// </summary>
    private static Media NewMedia(MediaType type) =>
        new() { File = new File { FileName = type + ".png", FilePath = "media" }, MediaType = type };

    private async Task<Application> RegisterApp(string name)
    {
        var file = new File { FileName = name + ".apk", FilePath = "apps" };
        // The package file is registered before the application that points to it. The video and
        // image make the two media that GetApplication later returns.
        await _files.RegisterFile(file);
        var application = new Application { Title = name, ApplicationFile = new ApplicationFile { File = file } };
        await _files.RegisterApplication(application, NewMedia(MediaType.video), NewMedia(MediaType.image));
        return application;
    }

    [Fact]
    public async Task AddedDeviceIsReadBack()
    {
        var id = await AddDevice("Q1");

        Assert.Equal(id, Assert.Single(await _devices.GetAllDevices()).Id);
        Assert.Equal("Q1", (await _devices.GetDevice(id)).Serial);
        Assert.Equal(new[] { "Q1" }, await _devices.GetAllSerialNo());
        // Only the add raises an event, and the reads raise none.
        Assert.Equal((id, DbChangeStatus.Added), Assert.Single(_events));
    }

    [Fact]
    public async Task SerialAndIpLookUpEachOther()
    {
        await AddDevice("Q1", "127.0.0.3");

        Assert.Equal("127.0.0.3", await _devices.GetDeviceIpFromSerial("Q1"));
        Assert.Equal("Q1", await _devices.GetDeviceSerialFromIp("127.0.0.3"));
        // An unknown serial or IP yields null rather than an exception.
        Assert.Null(await _devices.GetDeviceIpFromSerial("unknown"));
        Assert.Null(await _devices.GetDeviceSerialFromIp("127.0.0.4"));
    }

    [Fact]
    public async Task ConnectionsAreStoredDroppedAndClearedByANewProvider()
    {
        var id = await AddDevice("Q1");

        await _devices.UpdateSignalRConnectionId("Q1", "conn-1");
        var device = await _devices.GetDevice(id);
        Assert.True(device.IsConnected);
        Assert.Equal(DeviceStatusEnum.Online, device.DeviceStatus);
        Assert.Equal("conn-1", await _devices.GetSignalRConnectionId("Q1"));

        await _devices.ClientDisconnected("conn-1");
        device = await _devices.GetDevice(id);
        Assert.False(device.IsConnected);
        Assert.Equal(DeviceStatusEnum.Offline, device.DeviceStatus);

        await _devices.UpdateSignalRConnectionId("Q1", "conn-2");
        // This extra provider is thrown away. Its constructor alone clears every stored connection
        // id, which the asserts then read through the original provider.
        _ = new MsSqlDeviceControlDataProvider(_services.GetRequiredService<IServiceScopeFactory>(),
            _services.GetRequiredService<DatabaseChangesHandler>());
        Assert.Null(await _devices.GetSignalRConnectionId("Q1"));
        Assert.False((await _devices.GetDevice(id)).IsConnected);
        Assert.Equal(new[] { DbChangeStatus.Added, DbChangeStatus.Modified, DbChangeStatus.Modified, DbChangeStatus.Modified },
            _events.Select(e => e.Status));
    }

    [Fact]
    public async Task PingedDeviceWithoutConnectionIsListed()
    {
        var id = await AddDevice("Q1");
        await AddDevice("Q2");

        // DevicePing is not awaited. An unknown serial is ignored without throwing.
        _devices.DevicePing("Q1");
        _devices.DevicePing("unknown");

        // Q2 was never pinged, so only the pinged Q1 counts as lacking a connection id.
        Assert.Equal(new[] { "Q1" }, await _devices.GetDevicesWithoutClientId());
        Assert.Equal((id, DbChangeStatus.Modified), _events.Last());
    }

    [Fact]
    public async Task StatusAndBatteryAreStored()
    {
        var id = await AddDevice("Q1");

        await _devices.ChangeDeviceStatus("Q1", DeviceStatusEnum.Streaming);
        await _devices.AdjustBatteryLevel("Q1", 42);

        var device = await _devices.GetDevice(id);
        Assert.Equal(DeviceStatusEnum.Streaming, device.DeviceStatus);
        Assert.Equal(42, device.BatteryLevel);
        // xUnit's ThrowsAsync needs the exact type, so an unknown serial throws a plain Exception.
        await Assert.ThrowsAsync<Exception>(() => _devices.ChangeDeviceStatus("unknown", DeviceStatusEnum.Streaming));
    }

    [Fact]
    public async Task ApplicationAddedToDeviceIsRequiredWithItsFiles()
    {
        var id = await AddDevice("Q1");
        var application = await RegisterApp("Drone");

        await _files.AddApplicationToDevice("Q1", application.Id);

        var package = Assert.Single(await _devices.GetRequiredPackages("Q1"));
        Assert.Equal(application.Id, package.Id);
        Assert.Equal("Drone.apk", package.ApplicationFile.File.FileName);
        // Counting media with a loaded File shows that required packages come back with their
        // media files as well.
        Assert.Equal(2, package.ApplicationMedia.Count(m => m.File != null));
        // An unknown serial gives null, while a known device with nothing required gives an empty
        // list.
        Assert.Null(await _devices.GetRequiredPackages("unknown"));
        // Assigning raises Modified for the device first and then for the application.
        Assert.Equal(new[] { (id, DbChangeStatus.Modified), (application.Id, DbChangeStatus.Modified) }, _events.TakeLast(2));

        // Assigning the same application again adds no second entry.
        await _files.AddApplicationToDevice("Q1", application.Id);
        Assert.Single(await _devices.GetRequiredPackages("Q1"));
    }

    [Fact]
    public async Task InstallationIsRegisteredOnce()
    {
        var id = await AddDevice("Q1");
        var application = await RegisterApp("Drone");
        await _devices.UpdateSignalRConnectionId("Q1", "conn-1");
        await _devices.ChangeDeviceStatus("Q1", DeviceStatusEnum.Installing);
        // Cleared so only the events of the installation calls are counted.
        _events.Clear();

        await _devices.RegisterInstallation("conn-1", application.ApplicationFile.File.Id);
        // The repeated call must record nothing new: one installed device, one pair of events and
        // a status moved from Installing to Online.
        await _devices.RegisterInstallation("conn-1", application.ApplicationFile.File.Id);

        var installed = Assert.Single(await _files.GetAllApplication(includeInstalledDevices: true)).InstalledOnDevices;
        Assert.Equal(id, Assert.Single(installed).Id);
        Assert.Equal(DeviceStatusEnum.Online, (await _devices.GetDevice(id)).DeviceStatus);
        Assert.Equal(new[] { (id, DbChangeStatus.Modified), (application.Id, DbChangeStatus.Modified) }, _events);
    }

    [Fact]
    public async Task DeletedDeviceIsStamped()
    {
        var id = await AddDevice("Q1");

        await _devices.DeleteDeviceRecord(id);

        // Deletion is soft: the record stays readable and gets a DeletedOn stamp.
        Assert.NotEqual(DateTime.MinValue, (await _devices.GetDevice(id)).DeletedOn);
        Assert.Equal((id, DbChangeStatus.Deleted), _events.Last());
    }

    [Fact]
    public async Task RegisteredFileGetsItsIdInThePath()
    {
        var id = await _files.RegisterFile(new File { FileName = "a.apk", FilePath = "uploads" });

        // For example, FilePath "uploads" gives "uploads\" followed by the new id.
        Assert.Equal($"uploads\\{id}", _files.GetFilePath(id));
        Assert.Equal("a.apk", (await _files.GetFile(id)).FileName);
    }

    [Fact]
    public async Task DeletedFileIsStamped()
    {
        var id = await _files.RegisterFile(new File { FilePath = "uploads" });

        await _files.DeleteFile(id);
        // Deleting an unknown id must not throw.
        await _files.DeleteFile(Guid.NewGuid());

        Assert.NotEqual(DateTime.MinValue, (await _files.GetFile(id)).DeletedOn);
    }

    [Fact]
    public async Task ApplicationsAreRegisteredWithMediaAndThumbnail()
    {
        var single = await RegisterApp("Drone");
        var listed = new Application
        {
            Title = "Toilet",
            ApplicationFile = new ApplicationFile { File = new File { FileName = "toilet.apk", FilePath = "apps" } }
        };
        // This overload takes a list of media plus a separate image, giving three media with one
        // image. Its package file was never registered beforehand, yet GetApplicationPackageName
        // still finds it.
        await _files.RegisterApplication(listed, new List<Media> { NewMedia(MediaType.video), NewMedia(MediaType.video) },
            NewMedia(MediaType.image));

        Assert.Equal(2, (await _files.GetApplication(single.Id)).ApplicationMedia.Count);
        var media = (await _files.GetApplication(listed.Id)).ApplicationMedia;
        Assert.Equal(3, media.Count);
        Assert.Single(media, m => m.MediaType == MediaType.image);
        // Both sides are sorted because the list lookup does not fix an order.
        Assert.Equal(new[] { single.Id, listed.Id }.Order(),
            (await _files.GetApplication(new List<Guid> { single.Id, listed.Id })).Select(a => a.Id).Order());
        Assert.Equal("toilet.apk", await _files.GetApplicationPackageName(listed.Id));
        // Registering files raises no events, so only the two application adds appear.
        Assert.Equal(new[] { (single.Id, DbChangeStatus.Added), (listed.Id, DbChangeStatus.Added) }, _events);
    }

    [Fact]
    public async Task AllApplicationsLoadTheDeviceListsTheFlagsAskFor()
    {
        await AddDevice("Q1");
        var application = await RegisterApp("Drone");
        await _files.AddApplicationToDevice("Q1", application.Id);
        await _devices.UpdateSignalRConnectionId("Q1", "conn-1");
        await _devices.RegisterInstallation("conn-1", application.ApplicationFile.File.Id);

        // The default call loads the package file but neither device list. includeDevices loads
        // Devices, and includeInstalledDevices loads both lists.
        var plain = Assert.Single(await _files.GetAllApplication());
        Assert.NotNull(plain.ApplicationFile.File);
        Assert.Empty(plain.Devices);
        Assert.Empty(plain.InstalledOnDevices);
        var required = Assert.Single(await _files.GetAllApplication(includeDevices: true));
        Assert.Single(required.Devices);
        Assert.Empty(required.InstalledOnDevices);
        var installed = Assert.Single(await _files.GetAllApplication(includeInstalledDevices: true));
        Assert.Single(installed.Devices);
        Assert.Single(installed.InstalledOnDevices);
    }

    [Fact]
    public async Task DeletedApplicationStampsItsFilesAndLeavesItsDevices()
    {
        await AddDevice("Q1");
        var application = await RegisterApp("Drone");
        await _files.AddApplicationToDevice("Q1", application.Id);

        await _files.DeleteApplicationRecord(application.Id);

        // The deleted application stays readable, with its package file and each media file
        // stamped.
        var deleted = await _files.GetApplication(application.Id);
        Assert.All(deleted.ApplicationMedia.Select(m => m.File!).Append(deleted.ApplicationFile.File),
            f => Assert.NotEqual(DateTime.MinValue, f.DeletedOn));
        // Q1 still exists, so it gets an empty list instead of null.
        Assert.Empty(await _devices.GetRequiredPackages("Q1"));
        Assert.Equal((application.Id, DbChangeStatus.Deleted), _events.Last());
    }
}

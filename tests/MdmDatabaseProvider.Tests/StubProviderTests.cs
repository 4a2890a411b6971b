/*
 * Runs the stub providers without any database. They start from seeded devices and applications
 * and keep in memory the changes made through the interface calls. The test walks the same flow a
 * host uses: register, assign, connect, install, change status and delete.
 */
using Mdm.DatabaseProvider;
using Mdm.Models;
using Microsoft.Extensions.DependencyInjection;

namespace MdmDatabaseProvider.Tests;

public class StubProviderTests
{
    [Fact]
    public async Task StubsAnswerEveryInterfaceCall()
    {
        var services = new ServiceCollection()
            .AddSingleton<IFileControlDataProvider, StubFileControlDataProvider>()
            .AddSingleton<IDeviceControlDataProvider, StubDeviceControlDataProvider>()
            .BuildServiceProvider();
        var files = services.GetRequiredService<IFileControlDataProvider>();
        var devices = services.GetRequiredService<IDeviceControlDataProvider>();

        // The seed holds nine devices, and each one requires three packages.
        Assert.Equal(9, (await devices.GetAllDevices()).Count);
        foreach (var serial in await devices.GetAllSerialNo())
        {
            Assert.Equal(3, (await devices.GetRequiredPackages(serial)).Count);
        }

        var fileId = await files.RegisterFile(new File { FileName = "new.apk", FilePath = "apps" });
        var application = new Application
        {
            Id = Guid.NewGuid(), Title = "New", ApplicationFile = new ApplicationFile { File = await files.GetFile(fileId) }
        };
        await files.RegisterApplication(application, new Media { MediaType = MediaType.video }, new Media { MediaType = MediaType.image });
        await files.AddApplicationToDevice("TestHeadset1", application.Id);
        Assert.Equal(2, (await files.GetApplication(application.Id)).ApplicationMedia.Count);
        // Application does not override Equals, so Contains matches only this same instance, kept
        // by reference.
        Assert.Contains(application, await devices.GetRequiredPackages("TestHeadset1"));

        var installing = (await devices.GetAllDevices()).Single(d => d.Serial == "TestHeadset1");
        await devices.ChangeDeviceStatus("TestHeadset1", DeviceStatusEnum.Installing);
        await devices.UpdateSignalRConnectionId("TestHeadset1", "conn-1");
        await devices.RegisterInstallation("conn-1", fileId);
        // The second registration must not add a duplicate. One installed package and a status
        // moved from Installing to Online are expected.
        await devices.RegisterInstallation("conn-1", fileId);
        installing = await devices.GetDevice(installing.Id);
        Assert.Equal(application, Assert.Single(installing.InstalledPackages));
        Assert.Equal(DeviceStatusEnum.Online, installing.DeviceStatus);

        var streaming = (await devices.GetAllDevices()).Single(d => d.Serial == "TestHeadset2");
        await devices.ChangeDeviceStatus("TestHeadset2", DeviceStatusEnum.Streaming);
        // Deleting keeps the Streaming status and only sets DeletedOn.
        await devices.DeleteDeviceRecord(streaming.Id);
        streaming = await devices.GetDevice(streaming.Id);
        Assert.Equal(DeviceStatusEnum.Streaming, streaming.DeviceStatus);
        Assert.NotEqual(DateTime.MinValue, streaming.DeletedOn);

        // Deleting a file also only stamps it, so GetFile still returns it.
        await files.DeleteFile(fileId);
        Assert.NotEqual(DateTime.MinValue, (await files.GetFile(fileId)).DeletedOn);
    }
}

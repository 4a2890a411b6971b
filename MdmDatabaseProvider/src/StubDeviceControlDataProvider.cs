/*
 * In-memory device store that stands in for the database-backed device provider. The constructor
 * first pulls the application list from the injected file provider, then builds nine fixed
 * headsets. Every headset is given that same application list as its Packages. Later calls look
 * devices up by serial, id, IP or SignalR connection id and change their fields in place, so state
 * lasts only as long as this object.
 */
using Microsoft.Extensions.DependencyInjection;
using Mdm.Models;

namespace Mdm.DatabaseProvider;

public class StubDeviceControlDataProvider : IDeviceControlDataProvider
{
    /// <summary>
    /// Read only by the constructor, to load the applications every device requires.
    /// </summary>
    private readonly IFileControlDataProvider _fileControlDataProvider;
    public List<Device> Devices { get; set; } = new();
    public List<Application> AndroidPackages { get; set; } = new();
    
    /// <summary>
    /// Packages must be loaded before the devices are built, because each device is given
    /// AndroidPackages as its Packages.
    /// </summary>
    public StubDeviceControlDataProvider(IFileControlDataProvider fileControlDataProvider)
    {
        _fileControlDataProvider = fileControlDataProvider;
        CreateTestAndroidPackages();
        CreateTestDevices();
    }

    private void CreateTestDevices()
    {
        // Of the nine headsets only this first one starts with IsConnected true.
        Devices.Add(new Device() {
            Id = Guid.NewGuid(),
            Ip = "192.168.1.100",
            Serial = "2G0YC1ZG0801Q1",
            DeviceType = DeviceType.Quest3,
            IsConnected = true,
            Packages = AndroidPackages,
            
        });
        
        Devices.Add(new Device() {
            Id = Guid.NewGuid(),
            Ip = "192.168.1.101",
            Serial = "2G0YC1ZG0803SK",
            DeviceType = DeviceType.Quest3,
            Packages = AndroidPackages
        });
        
        Devices.Add(new Device() {
            Id = Guid.NewGuid(),
            Ip = "192.168.1.102",
            Serial = "2G0YC1ZFB400WR",
            DeviceType = DeviceType.Quest3,
            Packages = AndroidPackages
        });
        
        Devices.Add(new Device() {
            Id = Guid.NewGuid(),
            Ip = "192.168.1.103",
            Serial = "2G0YC1ZG0900LL",
            DeviceType = DeviceType.Quest3,
            Packages = AndroidPackages
        });
        
        Devices.Add(new Device() {
            Id = Guid.NewGuid(),
            Ip = "192.168.1.104",
            Serial = "2G0YC1ZG0D00B5",
            DeviceType = DeviceType.Quest3,
            Packages = AndroidPackages
        });
        
        Devices.Add(new Device() {
            Id = Guid.NewGuid(),
            Ip = "192.168.1.105",
            Serial = "TestHeadset1",
            DeviceType = DeviceType.Quest3,
            Packages = AndroidPackages
        });
        
        Devices.Add(new Device() {
            Id = Guid.NewGuid(),
            Ip = "192.168.1.106",
            Serial = "TestHeadset2",
            DeviceType = DeviceType.Quest3,
            Packages = AndroidPackages
        });
        
        Devices.Add(new Device() {
            Id = Guid.NewGuid(),
            Ip = "192.168.1.107",
            Serial = "TestHeadset3",
            DeviceType = DeviceType.Quest3,
            Packages = AndroidPackages
        });
        
        Devices.Add(new Device() {
            Id = Guid.NewGuid(),
            Ip = "192.168.1.108",
            Serial = "TestHeadset4",
            DeviceType = DeviceType.Quest3,
            Packages = AndroidPackages
        });
        
    }

    /// <summary>
    /// Blocks on each call and repeats until the provider returns at least one application. A
    /// provider whose list stays empty keeps the constructor in this loop.
    /// </summary>
    private void CreateTestAndroidPackages()
    {
        while (AndroidPackages.Count() == 0)
        {
            AndroidPackages = _fileControlDataProvider.GetAllApplication().Result;
        }
        
    }

    public void DevicePing(string serial)
    {
        // Not used in Mock
    }

    public Task<string> GetDeviceIpFromSerial(string serial)
    {
        // First throws InvalidOperationException when no device has this serial. The same holds
        // for every lookup below that uses First.
        return Task.FromResult(Devices.Where(a => a.Serial == serial).Select(a => a.Ip).First());
    }

    public Task<List<Device>> GetAllDevices()
    {
        // Returns the live list, so changes the caller makes to it also change this store.
        return Task.FromResult(Devices);
    }

    public Task<Device> GetDevice(Guid id)
    {
        return Task.FromResult(
            Devices.First(d => d.Id == id));
    }

    public Task<string> GetDeviceSerialFromIp(string ip)
    {
        return Task.FromResult(Devices.Where(a => a.Ip == ip).Select(a => a.Serial).First());
    }

    /// <summary>
    /// ToList copies the device's Packages, so the caller can change the result without touching
    /// the package list the devices hold.
    /// </summary>
    public Task<List<Application>> GetRequiredPackages(string serial)
    {
        
        var device = Devices.Where(a => a.Serial == serial).First();
        List<Application> requirePackages = device.Packages.ToList();
        
        return Task.FromResult(requirePackages);
    }

    public Task ChangeDeviceStatus(string serial, DeviceStatusEnum statusEnum)
    {
        // Finds the device by serial and overwrites its status in place.
        Devices.Where(a => a.Serial == serial).First().DeviceStatus = statusEnum;
        return Task.CompletedTask;
    }

    public Task DeleteDeviceRecord(Guid id)
    {
        // Soft delete: the device only gets DeletedOn set and stays in Devices, so GetAllDevices
        // still returns it; an unknown id is ignored.
        var d = Devices.FirstOrDefault(a => a.Id == id);
        if (d != null) d.DeletedOn = DateTime.Now;
        return Task.CompletedTask;
    }

    public Task<string> GetSignalRConnectionId(string serial)
    {
        // Gives null for a device that has never called UpdateSignalRConnectionId.
        return Task.FromResult(Devices
            .Where(d => d.Serial == serial)
            .Select(d => d.SignalRConnectionId)
            .First());
    }

    /// <summary>
    /// Only logs the level; nothing is stored on the device.
    /// </summary>
    public Task AdjustBatteryLevel(string serial, int batteryLevel)
    {
        Console.WriteLine($"Headset: {serial} has battery level {batteryLevel}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Both setting the connection id and marking the device connected are needed for later lookups
    /// by connection id and for GetDevicesWithoutClientId.
    /// </summary>
    public Task UpdateSignalRConnectionId(string serial, string signalRConnectionId)
    {
        var d = Devices.Where(a => a.Serial == serial).First();
        d.SignalRConnectionId = signalRConnectionId;
        d.IsConnected = true;
        
        Console.WriteLine("Headset " + serial + " has connected with id: " + signalRConnectionId);
        
        return Task.CompletedTask;
    }

    public Task RegisterInstallation(string connectionId, Guid appId)
    {
        // As the database provider: the device by its connection id, the application by the id of its file.
        var d = Devices.FirstOrDefault(a => a.SignalRConnectionId == connectionId);
        // Matches on the id of the package's File, not on Application.Id.
        var application = AndroidPackages.FirstOrDefault(a => a.ApplicationFile?.File?.Id == appId);
        // An unknown connection id, an unknown file id, or an application already in
        // InstalledPackages all return without any change.
        if (d == null || application == null || d.InstalledPackages.Contains(application)) return Task.CompletedTask;
        d.InstalledPackages.Add(application);
        d.DeviceStatus = DeviceStatusEnum.Online;
        return Task.CompletedTask;
    }

    public Task ClientDisconnected(string signalRConnectionId)
    {
        // Looks the device up by the connection id stored by UpdateSignalRConnectionId; an unknown
        // id is ignored.
        var d = Devices.Where(a => a.SignalRConnectionId == signalRConnectionId).FirstOrDefault();

        if (d == null) return Task.CompletedTask;
        
        // The connection id stays on the device; only the flags change.
        d.IsConnected = false;
        d.DeviceStatus = DeviceStatusEnum.Offline;
        
        return Task.CompletedTask;
    }

    public Task<Guid> AddDeviceToDB(Device device)
    {
        // Any Packages the caller set are replaced by the shared AndroidPackages list.
        device.Packages = AndroidPackages;
        Devices.Add(device);
        
        // No id is generated here: the caller's Id comes back, so a device sent with Guid.Empty
        // returns Guid.Empty.
        return Task.FromResult(device.Id);
    }

    public Task<List<string>> GetDevicesWithoutClientId()
    {
        // A string connection id defaults to null. Right after construction only the first headset
        // is connected without one, so the result is that headset's serial alone.
        var devices = Devices.Where(a => a.SignalRConnectionId == default && a.IsConnected);
        var serials = devices.Select(a => a.Serial).ToList();
        
        return Task.FromResult(serials);
    }
    
    public Task<List<string>> GetAllSerialNo()
    {
        var all = Devices
            .Select(a => a.Serial)
            .ToList();
        
        return Task.FromResult(all);
    }

    
}

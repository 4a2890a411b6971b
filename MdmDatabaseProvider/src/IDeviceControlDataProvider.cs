/*
 * Contract for device records, covering status, battery, installation and connection-state updates
 * alongside the lookups; every member returns a task except the synchronous DevicePing.
 */
using Mdm.Models;

namespace Mdm.DatabaseProvider;

/// <summary>
/// Device lookups keyed by serial, IP, id or SignalR connection id.
/// </summary>
public interface IDeviceControlDataProvider
{
    void DevicePing(string serial);
    Task<string> GetDeviceIpFromSerial(string serial);
    Task<List<Device>> GetAllDevices();
    Task<List<string>> GetAllSerialNo();
    
    Task<Device> GetDevice(Guid id);
    Task<string> GetDeviceSerialFromIp(string ip);
    Task<Guid> AddDeviceToDB(Device device);
    Task<List<Application>> GetRequiredPackages(string serial);
    Task ChangeDeviceStatus(string serial, DeviceStatusEnum statusEnum);
    Task DeleteDeviceRecord(Guid id);
    Task AdjustBatteryLevel(string serial, int batteryLevel);
    Task<string> GetSignalRConnectionId(string serial);
    Task UpdateSignalRConnectionId(string serial, string signalRConnectionId);
    /// <summary>
    /// Takes a SignalR connection id, not a serial; the stub matches appId against each
    /// application's file id rather than the application's own id.
    /// </summary>
    Task RegisterInstallation(string connectionId, Guid appId);
    Task ClientDisconnected(string signalRConnectionId);
    Task<List<string>> GetDevicesWithoutClientId();
}

/*
 * Reads and writes device records through Entity Framework Core. Each public method creates its
 * own service scope, resolves a fresh PlatformDbContext, and works synchronously before returning
 * an already-completed Task. Methods that change a Device or Application report it to the shared
 * DatabaseChangesHandler after SaveChanges succeeds, so subscribers see saved state. The
 * constructor marks every device offline and drops its connection id, so connection state only
 * reflects connections made after construction. Most lookups go by serial, while connection events
 * go by SignalR connection id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Mdm.DatabaseProvider.Data;
using Mdm.Models;


namespace Mdm.DatabaseProvider
{

    public class MsSqlDeviceControlDataProvider : IDeviceControlDataProvider
    {
        /// <summary>
        /// Lets each call build a short-lived context instead of holding one for the object's
        /// lifetime.
        /// </summary>
        private readonly IServiceScopeFactory serviceScopeFactory;
        private readonly DatabaseChangesHandler _databaseChangesHandler;


        public MsSqlDeviceControlDataProvider(IServiceScopeFactory serviceScopeFactory, DatabaseChangesHandler databaseChangesHandler)
        {
            _databaseChangesHandler = databaseChangesHandler;
            this.serviceScopeFactory = serviceScopeFactory;
            // Writes to the database during construction, so an unreachable database makes the
            // constructor throw.
            ClearConnections();
        }
       

        /// <summary>
        /// Finds the device by its current connection id and the application whose file id equals
        /// appId. appId is therefore a File id, not an Application id. It links them once, marks
        /// the device Online and raises Modified for both.
        /// </summary>
        public Task RegisterInstallation(string connectionId, Guid appId)
        {
            {
                using var scope = serviceScopeFactory.CreateScope();
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                var device = deviceContext.Devices.Include(d=>d.InstalledPackages).FirstOrDefault(d=>d.SignalRConnectionId == connectionId);
                var application = deviceContext.Applications.Include(a=>a.ApplicationFile).ThenInclude(a=>a.File).FirstOrDefault(a=>a.ApplicationFile.File.Id == appId);
                
               if (device == null || application == null) return Task.CompletedTask;
                // Both entities come from one context, so EF's identity resolution makes an
                // already-linked application the same instance, and Contains detects it.
                if (device.InstalledPackages.Contains(application)) return Task.CompletedTask;
                device.InstalledPackages?.Add(application);
                device.DeviceStatus = DeviceStatusEnum.Online;
                deviceContext.Update(device);
                deviceContext.SaveChanges();
                
                // Events are raised only after a successful save, because SaveChanges throws on
                // failure before reaching here.
                _databaseChangesHandler.CreateEvent(device, DatabaseChangesHandler.DbChangeStatus.Modified);
                _databaseChangesHandler.CreateEvent(application, DatabaseChangesHandler.DbChangeStatus.Modified);

                return Task.CompletedTask;
            }
        }
      
       
        /// <summary>
        /// Clears the connected flag and sets Offline, but leaves SignalRConnectionId in place.
        /// GetSignalRConnectionId still returns the old id afterwards.
        /// </summary>
        public Task ClientDisconnected(string signalRConnectionId)
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                var device = deviceContext.Devices.FirstOrDefault(d => d.SignalRConnectionId == signalRConnectionId);
                if (device == null) return Task.CompletedTask;
                device.IsConnected = false;
                device.DeviceStatus = DeviceStatusEnum.Offline;
                deviceContext.Update(device);
                deviceContext.SaveChanges();
                _databaseChangesHandler.CreateEvent(device, DatabaseChangesHandler.DbChangeStatus.Modified);
                return Task.CompletedTask;
            }
        }
        /// <summary>
        /// Soft delete: the row stays and only DeletedOn is stamped with local time. Packages is
        /// loaded, so subscribers receive the device with that list filled.
        /// </summary>
        public Task DeleteDeviceRecord(Guid id)
        {
            using var scope = serviceScopeFactory.CreateScope();
            var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            var device = deviceContext.Devices.Include(d=>d.Packages).FirstOrDefault(d => d.Id == id);
            if (device == null) return Task.CompletedTask;
            device.DeletedOn = DateTime.Now;
            deviceContext.Devices.Update(device);
            deviceContext.SaveChanges();
            _databaseChangesHandler.CreateEvent(device, DatabaseChangesHandler.DbChangeStatus.Deleted);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Loads and tracks every device row, then writes all resets in one SaveChanges. No change
        /// events are raised for this reset.
        /// </summary>
        private void ClearConnections()
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                foreach (var device in deviceContext.Devices)
                {
                    device.IsConnected = false;
                    device.DeviceStatus = DeviceStatusEnum.Offline;
                    device.SignalRConnectionId = null;
                    deviceContext.Update(device);
                }

                deviceContext.SaveChanges();
            }
        }

        /// <summary>
        /// A ping marks the device connected; an unknown serial is ignored.
        /// </summary>
        public void DevicePing(string serial)
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                var device = deviceContext.Devices.FirstOrDefault(d => d.Serial == serial);
                if (device == null) return;
                // Only IsConnected changes; DeviceStatus keeps its previous value.
                device.IsConnected = true;
                deviceContext.Update(device);
                deviceContext.SaveChanges();
                _databaseChangesHandler.CreateEvent(device, DatabaseChangesHandler.DbChangeStatus.Modified);
            }
        }

        public Task<string?> GetDeviceIpFromSerial(string serial)
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                // Projects only the Ip column, giving null when no device has that serial.
                return Task.FromResult(deviceContext.Devices.Where(a=>a.Serial == serial).Select(a=>a.Ip).FirstOrDefault());
            }
        }

        /// <summary>
        /// Only Packages is loaded. The scope and its context are disposed on return, so edits to
        /// the returned entities are not saved by this context.
        /// </summary>
        public Task<List<Device>?> GetAllDevices()
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                return Task.FromResult( deviceContext.Devices.Include(d=>d.Packages).ToList());
            }
        }
        public Task<Device?> GetDevice(Guid id)
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                return Task.FromResult( deviceContext.Devices.Include(d=>d.Packages).Where(d=>d.Id == id).FirstOrDefault());
            }
        }

        public Task<string?> GetDeviceSerialFromIp(string ip)
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                // If several devices share an IP, the query does not fix which serial comes first.
                // Null is returned when none match.
                return Task.FromResult(deviceContext.Devices.Where(d => d.Ip == ip)?.Select(d=>d.Serial).FirstOrDefault() );
            }
        }

        /// <summary>
        /// Id is read after SaveChanges, so any key the save assigns is included in the result.
        /// </summary>
        public Task<Guid> AddDeviceToDB(Device device)
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                deviceContext.Add(device);
                deviceContext.SaveChanges();
                _databaseChangesHandler.CreateEvent(device, DatabaseChangesHandler.DbChangeStatus.Added);
                return Task.FromResult(device.Id);
            }
        }

        public Task ChangeDeviceStatus(string serial, DeviceStatusEnum statusEnum)
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                var device = deviceContext.Devices.FirstOrDefault(d => d.Serial == serial);
                // An unknown serial gives a faulted Task instead of a thrown exception, so callers
                // only see the error when they await or inspect the task.
                if (device == null) return Task.FromException(new Exception("[Database provider]: "+serial+" does not exist in the DB, unable to change status."));
                device.DeviceStatus = statusEnum;
                deviceContext.Update(device);
                deviceContext.SaveChanges();
                _databaseChangesHandler.CreateEvent(device, DatabaseChangesHandler.DbChangeStatus.Modified);
            }

            return Task.CompletedTask;
        }

      
        
        /// <summary>
        /// Returns serials of devices flagged connected that have no connection id. For example,
        /// after ClearConnections nulls every id, a DevicePing sets IsConnected true without
        /// setting an id, so that device's serial appears here.
        /// </summary>
        public Task<List<string?>> GetDevicesWithoutClientId()
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                var devices = deviceContext.Devices.Where(a => a.SignalRConnectionId == null && a.IsConnected);
                var serials = devices.Select(a => a.Serial).ToList();
                return Task.FromResult(serials);
            }
        }

        /// <summary>
        /// Loads the device's Packages with each package's file and its media files. This is a
        /// different collection from InstalledPackages, which RegisterInstallation fills. An
        /// unknown serial gives null rather than an empty list.
        /// </summary>
        public Task<List<Application>?> GetRequiredPackages(string serial)
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                var device = deviceContext.Devices?.Include(d => d.Packages)
                                                    .ThenInclude(p => p.ApplicationFile.File)
                                                    .Include(d => d.Packages)
                                                    .ThenInclude(p => p.ApplicationMedia)
                                                    .ThenInclude(am => am.File)
                                                    .Where(d => d.Serial == serial).FirstOrDefault();
                if(device == null) return Task.FromResult<List<Application>?>(null);
                var packages = device.Packages?.ToList();
                return Task.FromResult(packages);
            }
        }

        public Task<string?> GetSignalRConnectionId(string serial)
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                return Task.FromResult(deviceContext.Devices?.Where(d => d.Serial == serial)
                    ?.Select(d=>d.SignalRConnectionId).FirstOrDefault());
            }
        }

        /// <summary>
        /// Sets the id, the connected flag and Online status together in one save, then raises
        /// Modified.
        /// </summary>
        public Task UpdateSignalRConnectionId(string serial, string signalRConnectionId)
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                var device = deviceContext.Devices.Where(d => d.Serial == serial).FirstOrDefault();
                if(device == null) return Task.CompletedTask;
                device.SignalRConnectionId = signalRConnectionId;
                device.IsConnected = true;
                device.DeviceStatus = DeviceStatusEnum.Online;
                deviceContext.Update(device);
                deviceContext.SaveChanges();
                _databaseChangesHandler.CreateEvent(device, DatabaseChangesHandler.DbChangeStatus.Modified);
            }
            return Task.CompletedTask;
        }

        public Task<List<string>> GetAllSerialNo()
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
                var serials = deviceContext.Devices?.Select(d => d.Serial).ToList();
                return Task.FromResult(serials);
            }
        }

        /// <summary>
        /// Stores the level as given, with no range check. No change event is raised, so
        /// subscribers are not told of battery updates.
        /// </summary>
        public Task AdjustBatteryLevel(string serial, int batteryLevel)
        {
            using var scope = serviceScopeFactory.CreateScope();
            {
                var deviceContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();

                var device = deviceContext.Devices.Where(d => d.Serial == serial)
                    .FirstOrDefault();
                if (device == null) return Task.CompletedTask;
                device.BatteryLevel = batteryLevel;
                deviceContext.Update(device);
                deviceContext.SaveChanges();
                
            }
            return Task.CompletedTask;
        }
        
    }
}

/*
 * Turns a changed Device or Application into an event that carries the entity, the name of the
 * type argument it was passed as, and whether it was added, modified or deleted. Other entity
 * types raise nothing.
 */
using Mdm.Dto;
using Mdm.Models;


namespace Mdm.DatabaseProvider;

public class DatabaseChangesHandler
{
    public EventHandler<ChangeEventArgs<Device>>? OnDeviceChange;
    public EventHandler<ChangeEventArgs<Application>>? OnApplicationChange;

    /// <summary>
    /// TypeName comes from the compile-time type argument, not the runtime type, so
    /// CreateEvent&lt;object&gt;(device, ...) reports "System.Object". A null entity matches
    /// neither pattern and raises nothing. With no subscribers, ?.Invoke skips the call.
    /// </summary>
    public void CreateEvent<T>(T entity, DbChangeStatus status)
    {
        if (entity is Device device)
        {
            ChangeEventArgs<Device> changeEventArgs = new ChangeEventArgs<Device>(device, typeof(T).FullName, status);
            OnDeviceChange?.Invoke(this, changeEventArgs);
        }
        if (entity is Application application)
        {
            var changeEventArgs = new ChangeEventArgs<Application>(application, typeof(T).FullName, status);
            OnApplicationChange?.Invoke(this, changeEventArgs);
        }

    }

    public class ChangeEventArgs<T>: EventArgs
    {
        public string TypeName { get; set; }
        public T Entity { get; set; }
        public DbChangeStatus Status { get; set; }

        public ChangeEventArgs(T entity, string typeName, DbChangeStatus status)
        {
            Entity = entity;
            TypeName = typeName;
            Status = status;
        }
    }
    public enum DbChangeStatus
    {
        Added,
        Modified,
        Deleted
    }
}

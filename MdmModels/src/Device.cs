/*
 * Describes a managed headset with its connection, status, battery and package lists, and inherits
 * creation and deletion timestamps; two enums classify its hardware type and state.
 */
using System;
using System.Collections.Generic;

namespace Mdm.Models
{
    public class Device : BaseModel
    {
        public Guid Id { get; set; }

        public string Serial { get; set; }

        public string Ip { get; set; }

        public string SignalRConnectionId { get; set; }

        public bool IsConnected { get; set; }

        public DeviceType DeviceType { get; set; }

        public DeviceStatusEnum DeviceStatus { get; set; }

        public int BatteryLevel { get; set; }

        /// <summary>
        /// Both package lists start empty, so a new Device never holds a null list.
        /// </summary>
        public List<Application> Packages { get; set; } = new List<Application>();

        /// <summary>
        /// Virtual, so derived types can override it.
        /// </summary>
        public virtual List<Application> InstalledPackages { get; set; } = new List<Application>();
    }

    /// <summary>
    /// Represents the type of the device.
    /// </summary>
    public enum DeviceType
    {
        Unknown = 0,

        Quest1 = 1,

        Quest2 = 2,

        Quest3 = 3,

        Pico = 4
    }

    public enum DeviceStatusEnum
    {
        /// <summary>
        /// This is the zero value, so a new Device reports Online until its status is set.
        /// </summary>
        Online = 0,

        Offline = 1,

        Streaming = 2,

        Installing = 3
    }
}

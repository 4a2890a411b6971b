/*
 * Holds one application record: its text fields, its package file, its media and two device lists
 * that start empty.
 */
using System;
using System.Collections.Generic;

namespace Mdm.Models
{
    public class Application
    {
        public Guid Id { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Category { get; set; }

        public ApplicationFile ApplicationFile { get; set; }

        public List<Media> ApplicationMedia { get; set; } = new List<Media>();

        /// <summary>
        /// Devices the application was added to through AddApplicationToDevice.
        /// </summary>
        public List<Device> Devices { get; set; } = new List<Device>();

        /// <summary>
        /// Devices that reported an installation through RegisterInstallation.
        /// </summary>
        public List<Device> InstalledOnDevices { get; set; } = new List<Device>();
    }
}

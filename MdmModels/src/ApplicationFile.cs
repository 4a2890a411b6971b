/*
 * Associates a stored file with a version string defaulting to 0.0.0.
 */
using System;

namespace Mdm.Models
{
    public class ApplicationFile
    {
        public Guid Id { get; set; }
        public File File { get; set; }
        public string Version { get; set; } = "0.0.0";
    }
}

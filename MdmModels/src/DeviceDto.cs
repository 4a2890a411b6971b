/*
 * Carries only a device's Guid identifier.
 */
using System;

namespace Mdm.Dto
{
    public class DeviceDto
    {
        public Guid Id { get; set; }
    }
}

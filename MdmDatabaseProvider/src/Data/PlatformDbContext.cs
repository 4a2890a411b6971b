/*
 * Entity Framework Core context that adds the device-management tables to the ASP.NET Core
 * Identity schema for PlatformUser accounts. Each DbSet starts as null! because the base DbContext
 * sets those properties when it is constructed.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Mdm.Dto;
using Mdm.Models;

namespace Mdm.DatabaseProvider.Data;

public class PlatformDbContext : IdentityDbContext<PlatformUser>
{
    public DbSet<ApplicationFile> ApplicationFiles { get; set; } = null!;
    public DbSet<Application> Applications { get; set; } = null!;
    public DbSet<Media> Media { get; set; } = null!;
    public DbSet<Device> Devices { get; set; } = null!;
    public DbSet<DeviceDto> DeviceDto { get; set; } = null!;
    public DbSet<File> Files { get; set; } = null!;
    
    
    public PlatformDbContext(DbContextOptions<PlatformDbContext> options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.Entity<Application>(f =>
        {
            // Application has two separate many-to-many links to Device, one pairing Devices with
            // Device.Packages and one pairing InstalledOnDevices with Device.InstalledPackages, so
            // EF Core keeps a join table for each.
            f.HasMany(a => a.Devices)
                .WithMany(d => d.Packages);
            f.HasMany(a => a.InstalledOnDevices)
                .WithMany(d => d.InstalledPackages);
        });
        
        // The base call maps the Identity users, roles and their links alongside these entities.
        base.OnModelCreating(builder);
    }
}

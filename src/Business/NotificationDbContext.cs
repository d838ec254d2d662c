/*
 * EF Core context over the notifications and last-seen tables. The dynamic metadata is stored as
 * PostgreSQL jsonb: Newtonsoft writes it as a JSON string and reads it back as an ExpandoObject.
 */
using System.Dynamic;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using GALREVAN.NotificationService.Entities;

namespace GALREVAN.NotificationService.Business
{
    public class NotificationDbContext : DbContext
    {
        public NotificationDbContext(DbContextOptions<NotificationDbContext> options) : base(options)
        {
        }

        public DbSet<NotificationEntity> Notifications { get; set; }
        public DbSet<NotificationUserLastSeenEntity> NotificationUserLastSeens { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<NotificationEntity>().Property<object>(nameof(NotificationEntity.MetadataContent))
                .HasColumnType("jsonb")
                .HasConversion(v => JsonConvert.SerializeObject((object)v), v => JsonConvert.DeserializeObject<ExpandoObject>(v));
            // The composite key is in this order, so Find calls must pass the application id
            // first, then the user id.
            modelBuilder.Entity<NotificationUserLastSeenEntity>().HasKey(e => new { e.ApplicationId, e.UserId });
        }
    }
}

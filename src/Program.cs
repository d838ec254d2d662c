/*
 * Configures and starts the notification web service: a PostgreSQL-backed EF Core context, the
 * business services, CAP messaging over an in-process transport, SignalR, and versioned
 * controllers.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Services.CAP;
using GALREVAN.NotificationService.Apis.SignalRHubs;
using GALREVAN.NotificationService.Business;
using GALREVAN.NotificationService.Business.ModelFactories;

var builder = WebApplication.CreateBuilder(args);
var connectionString = builder.Configuration.GetConnectionString("Notification");

builder.Services.AddDbContext<NotificationDbContext>(o => o.UseNpgsql(connectionString));
// Scoped to match the scoped context it wraps.
builder.Services.AddScoped<INotificationService, NotificationService>();
builder.Services.AddSingleton<INotificationModelFactory, NotificationModelFactory>();
builder.Services.AddSingleton<IHttpRequestHelper, HttpRequestHelper>();
builder.Services.AddSingleton<IUserNotificationBoastcaster, UserNotificationBoastcaster>();
builder.Services.AddCap(o =>
{
    o.UsePostgreSql(connectionString);
    o.RegisterExtension(new InProcessBroker());
});
builder.Services.AddSignalR();
builder.Services.AddControllers();
// Reads the API version from a URL segment, as in v1/notifications.
builder.Services.AddApiVersioning(o => o.ApiVersionReader = new UrlSegmentApiVersionReader()).AddMvc();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // Runs inside a scope because the context is scoped. EnsureCreated builds the schema only when
    // the database has none, and it never alters existing tables.
    scope.ServiceProvider.GetRequiredService<NotificationDbContext>().Database.EnsureCreated();
}

app.MapControllers();
app.MapHub<NotificationHub>("/hubs/notification");
app.Run();

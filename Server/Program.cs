// The local server's start: the hub, the database, the cloud client and the background services.
using Microsoft.EntityFrameworkCore;
using Milavo.Offline.Services.Background;
using Milavo.Offline.Services.CloudClient;
using Milavo.Offline.Services.Common.Contexts;
using Milavo.Offline.Services.Common.Repositories;
using Milavo.Offline.Services.SignalR;
using Milavo.Offline.Shared.Communication;

var builder = WebApplication.CreateBuilder(args);
// Binds only to the loopback address, at the tenant port, which is the same port the client
// example reports when it cannot connect.
builder.WebHost.UseUrls($"http://127.0.0.1:{TenantTools.TenantPort}");

// The relative file name puts the SQLite database in the process's working directory.
builder.Services.AddDbContext<MainDbContext>(o => o.UseSqlite("Data Source=milavo.db"));
builder.Services.AddScoped<IAccountRepository, AccountRepository>();
builder.Services.AddScoped<IUserRepository, UserRepository>();
builder.Services.AddScoped<ICourseRepository, CourseRepository>();
builder.Services.AddScoped<ITakenExamsRepository, TakenExamsRepository>();
builder.Services.AddScoped<ICompletedUnitsRepository, CompletedUnitsRepository>();
builder.Services.AddScoped<IUserTaskRepository, UserTaskRepository>();
// The cloud address comes from the CloudApi setting when it is present; otherwise the tenant's API
// host is used.
builder.Services.AddHttpClient<IAPIService, APIService>(c =>
    c.BaseAddress = new Uri(builder.Configuration["CloudApi"] ?? TenantTools.TenantAPIHost));
builder.Services.AddSingleton<NotificationService>();
builder.Services.AddAutoMapper([typeof(AutoMapperProfile)]);
// A null limit removes SignalR's cap on the size of incoming hub messages.
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = null);
builder.Services.AddBackgroundServices();

var app = builder.Build();
// The context is scoped, so it is resolved from a scope made here. EnsureCreated builds the schema
// before the first request and leaves an existing database as it is.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<MainDbContext>().Database.EnsureCreated();

app.UseRouting();
app.AddHubs();
app.Run();

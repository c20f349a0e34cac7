/*
 * Hosts the Worker as a Windows service named DravoMex, with options bound from the AppSettings
 * section.
 */
using DravoMex;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "DravoMex");
builder.Services.Configure<AppSettings>(builder.Configuration.GetSection("AppSettings"));
builder.Services.AddHostedService<Worker>();
builder.Build().Run();

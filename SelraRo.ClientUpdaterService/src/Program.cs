/*
 * Hosts ClientUpdateWorker as a background service, able to run as a Windows service, until the
 * host shuts down.
 */
using SelraRo.ClientUpdaterService;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder(args);

builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "SelraRo Client Update Service";
});

builder.Services.AddHostedService<ClientUpdateWorker>();

var host = builder.Build();
await host.RunAsync();

/*
 * Hosts ExampleBot: a singleton manager with TimeoutException as a retry type and a host tag, the
 * scoped bot, its hosted worker, and the controllers with the API helper.
 */
using BotWorker;
using BotWorker.Abstractions.IServices;
using BotWorker.Extents;
using Example;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSingleton<IManagerBotService>(
    new ManagerBotService([typeof(TimeoutException)], new() { ["host"] = "example" }));
builder.Services.AddScoped<ExampleBot>();
builder.Services.AddHostedService<BotWorker<ExampleBot>>();
builder.Services.AddControllers();
builder.Services.AddHttpClient().RegisterBotApiHelper();

var app = builder.Build();
app.MapControllers();
app.Run();

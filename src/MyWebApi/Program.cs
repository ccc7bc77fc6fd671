/*
 * Builds the web host with controllers and three singletons: one shared database pool, the mail
 * sender and the integer encryptor. Unhandled errors are routed to /Error.
 */
#nullable disable
using Daldavik.Services;
using MyWebApi.IServices;
using MyWebApi.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddSingleton<IServicePool<IDBService>, DBServicePool>();
builder.Services.AddSingleton<EmailSender>();
builder.Services.AddSingleton<IntEncryptorService>();

var app = builder.Build();

app.UseExceptionHandler("/Error");
app.MapControllers();

app.Run();

/*
 * Entry point. A first argument of --session-run or --mcp-jalnoro hands off to another entry point
 * and returns its exit code. Otherwise it hosts the chat engine and four background workers as the
 * Windows service jalnoRoService.
 */
using JalnoRo.Core.Chat;
using JalnoRo.Service;

if (args.Length > 0 && args[0] == "--session-run")
    return JalnoRo.Core.Setup.SessionRunner.Main(args);
if (args.Length > 0 && args[0] == "--mcp-jalnoro")
    return JalnoRo.Core.Mcp.BuiltinMcp.Main();

JalnoRo.Core.Mcp.McpManager.IsInstaller = true;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "jalnoRoService");
builder.Services.AddSingleton<ChatEngine>();
builder.Services.AddHostedService<RelayWorker>();
builder.Services.AddHostedService<UpdateWorker>();
builder.Services.AddHostedService<CardWorker>();
builder.Services.AddHostedService<MediaToolsWorker>();
builder.Build().Run();
return 0;

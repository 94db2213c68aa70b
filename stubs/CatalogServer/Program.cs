// Stand-in catalog server: dotnet run --project stubs/CatalogServer -- <release folder> <version> [url]
WebApplication app = await CatalogServer.StartAsync(
    Path.GetFullPath(args.Length > 0 ? args[0] : "stubs/release"),
    args.Length > 1 ? args[1] : "1.0.0",
    args.Length > 2 ? args[2] : "http://127.0.0.1:0");
await app.WaitForShutdownAsync();

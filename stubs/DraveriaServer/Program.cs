// Stand-in for the Draveria server (sign-in API and a bare workspace page), for local runs and tests; not the real service.
// Usage: dotnet run --project stubs/DraveriaServer -- --urls http://127.0.0.1:5080

await DraveriaServer.StandIn.RunAsync(args);

// Starts the stand-in for the VibeLink web service (see VibeLinkStubService.cs) on this machine:
// dotnet run --project stubs/VibeLinkService [-- http://127.0.0.1:5080]
var url = args.FirstOrDefault() ?? "http://127.0.0.1:5080";
var serviceSecret = Environment.GetEnvironmentVariable("VIBELINK_SERVICE_SECRET") ?? "YOUR_SERVICE_SECRET";
await VibeLinkStubService.Create(url, serviceSecret).RunAsync();

// Entry point of the backend stand-in: `dotnet ApiServer.dll --port 5080 --owner-email ... --owner-password ...`.
using NorvaDex.Stubs.ApiServer;

StubServer.Build(args).Run();

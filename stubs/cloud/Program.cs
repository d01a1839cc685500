// Starts the cloud stand-in (see CloudStandIn.cs) on 127.0.0.1 until Ctrl+C.
// Arguments: --port N (or MELRETO_CLOUD_STANDIN_PORT; default 54321, 0 picks a free port),
// --releases DIR (folder that holds release.json and preview/release.json), --confirm-email.
using Melreto.Stubs.Cloud;

var port = int.TryParse(Environment.GetEnvironmentVariable("MELRETO_CLOUD_STANDIN_PORT"), out var configuredPort) ? configuredPort : 54321;
string? releaseFolder = null;
var confirmEmail = false;
for (var index = 0; index < args.Length; index++)
{
    switch (args[index])
    {
        case "--port" when index + 1 < args.Length && int.TryParse(args[index + 1], out var value):
            port = value;
            index++;
            break;
        case "--releases" when index + 1 < args.Length:
            releaseFolder = args[++index];
            break;
        case "--confirm-email":
            confirmEmail = true;
            break;
        default:
            Console.Error.WriteLine($"Unknown argument: {args[index]}");
            Console.Error.WriteLine("Usage: melreto-cloud-standin [--port N] [--releases DIR] [--confirm-email]");
            return 1;
    }
}

await using var standIn = await CloudStandIn.StartAsync(new CloudStandInOptions { Port = port, ReleaseFolder = releaseFolder, ConfirmEmail = confirmEmail });
Console.WriteLine($"Cloud stand-in listening on {standIn.BaseUri}");
await standIn.WaitForShutdownAsync();
return 0;

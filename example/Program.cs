// Host program: brings TransferModule up through the Pri2 stand-in, lets the engine stand-in
// validate with the RIP unit id of the first argument and fetch each bitmap id after it, then
// brings the module down.
using System;
using System.IO;
using Ixvera.Dvcprx.Transfer;
using Ixvera.Dvcprx.Transfer.Stubs;

using TransferModule module = new TransferModule();
module.BringUp();

string dataIpAddress = Environment.GetEnvironmentVariable("SIMULATE_ENGINE") == "NONE"
    ? Environment.GetEnvironmentVariable("COS_DATA_ADDRESS")
    : "127.0.0.1";
Engine engine = new Engine(args[0], dataIpAddress);
if (!engine.Validate())
{
    Console.Error.WriteLine($"Validation refused for RIP unit id {args[0]}");
    module.BringDown();
    return 1;
}
engine.ConnectDataSocket();
for (int i = 1; i < args.Length; i++)
{
    byte[] data = engine.Fetch(int.Parse(args[i]), out BitmapInfo info);
    Console.WriteLine($"bitmap {info.BitmapId.Id}: engineId {info.EngineId}, type {info.Type}, compressed {info.Compressed}, " +
        $"size {info.SizeX}x{info.SizeY}, resolution {info.ResolutionX}x{info.ResolutionY}, transferSize {info.TransferSize}; received {data.Length} bytes");
    File.WriteAllBytes($"{args[i]}.received", data);
}
module.BringDown();
return 0;

// The game's part of Combat Core's example: loads the mod and runs a scenario (see README.md).
Console.WriteLine("usage: dotnet run --project example -- SCENARIO");

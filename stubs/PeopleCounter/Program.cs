// Starts one stand-in camera (see PeopleCounterCamera.cs) until Enter is pressed or the process
// is stopped:
//   dotnet run --project stubs/PeopleCounter -- <ip> <user> <password> <host name> [events file]
// The events file holds one event a line: a local time "yyyy-MM-dd HH:mm:ss", a tab, and
// enter, exit or pass.
using System.Globalization;
using PeopleCounter;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: PeopleCounter <ip> <user> <password> <host name> [events file]");
    return 2;
}

var events = new List<FlowEvent>();
if (args.Length > 4)
{
    foreach (var line in File.ReadLines(args[4]).Where(l => !string.IsNullOrWhiteSpace(l)))
    {
        var parts = line.Split('\t');
        events.Add(new FlowEvent(
            DateTime.ParseExact(parts[0].Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            Enum.Parse<FlowKind>(parts[1].Trim(), ignoreCase: true)));
    }
}

using var camera = new PeopleCounterCamera(args[0], args[1], args[2], args[3], events);
camera.Start();
Console.WriteLine($"Camera {args[3]} listening on http://{args[0]}:80/ with {events.Count} events.");
if (Console.IsInputRedirected)
    await Task.Delay(Timeout.Infinite);
else
    Console.ReadLine();
return 0;

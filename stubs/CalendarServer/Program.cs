// Stand-in for the three calendar services: dotnet run --project stubs/CalendarServer -- DATA.json [URL...]
// (default URLs: http://127.0.0.1:5080 for Graph and Google, https://localhost:5443 for EWS).
using CalendarServer;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: CalendarServer DATA.json [URL...]");
    return 2;
}
var urls = args.Length > 1 ? args[1..] : ["http://127.0.0.1:5080", "https://localhost:5443"];
CalendarServerApp.Build(args[0], urls).Run();
return 0;

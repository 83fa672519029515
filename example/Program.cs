// The example host: `dotnet run --project example -- <game root>` loads the plug-ins and then
// runs one command a line from standard input (see README.md, or type `help`).
using Example;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Example <game root>");
    return 2;
}
var host = new Host(args[0], Console.Out);
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim() is "quit" or "exit") break;
    host.Execute(line);
}
return 0;

// Stand-in for TikFinity (see EventServer.cs): each line typed is sent as one text frame to
// every connected client, until the end of the input.
using TikFinity;

Uri url = new Uri(args.Length > 0 ? args[0] : "ws://localhost:21213/");
using (EventServer server = new EventServer(url, Console.WriteLine))
{
    Console.WriteLine("TikFinity stand-in on " + url + ": each line typed is sent as one text frame.");
    string line;
    while ((line = Console.ReadLine()) != null) Console.WriteLine("sent to " + server.Send(line) + " client(s)");
}

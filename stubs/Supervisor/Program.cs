// Stand-in for the management server: the console of SupervisorServer. Each line typed is a request,
// "<feature> <action> [request JSON]"; each response is printed decoded.
using System;
using System.Configuration;

namespace Supervisor
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var settings = ConfigurationManager.AppSettings;
            using (SupervisorServer server = new SupervisorServer(settings["Host"], int.Parse(settings["Port"]), settings["User"], settings["Password"], settings["Folder"]))
            {
                server.ResponseReceived += Print;
                server.Start();
                Console.WriteLine("Supervisor listening at {0}. Type: <feature> <action> [request JSON]", server.BaseUrl);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length < 2)
                    {
                        if (words.Length > 0)
                        {
                            Console.WriteLine("Type: <feature> <action> [request JSON]");
                        }
                        continue;
                    }
                    string uuid = server.Send(words[0], words[1], words.Length > 2 ? words[2] : "{}");
                    Console.WriteLine("sent {0} {1} as {2}", words[0], words[1], uuid);
                }
            }
            return 0;
        }

        private static void Print(SupervisorResponse response)
        {
            Console.WriteLine("response {0}: status {1}, completeCount {2}", response.Uuid, response.Status, response.CompleteCount);
            Console.WriteLine("  result: {0}", response.ResultJson);
            Console.WriteLine("  extended: {0}", response.ExtendedResponse);
        }
    }
}

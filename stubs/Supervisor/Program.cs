// Stand-in for the management server: the console of SupervisorServer. Each line typed is a request,
// "<feature> <action> [request JSON]"; each response is printed decoded. "offer <file>" offers a file for Upload
// and prints the transferUUID to put in the Upload request.
using System;
using System.Configuration;
using System.IO;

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
                Console.WriteLine("Supervisor listening at {0}, keeping received files in {1}. Type: <feature> <action> [request JSON], or offer <file>", server.BaseUrl, Path.GetFullPath(server.Folder));
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length > 1 && words[0] == "offer")
                    {
                        string file = line.Trim().Substring(5).Trim();
                        if (File.Exists(file))
                        {
                            Console.WriteLine("offered {0} for Upload as transferUUID {1}", Path.GetFullPath(file), server.Offer(file));
                        }
                        else
                        {
                            Console.WriteLine("no file {0}", file);
                        }
                        continue;
                    }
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

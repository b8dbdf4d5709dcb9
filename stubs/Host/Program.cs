// The start: plays Android's part for the app. It creates App, runs OnCreate, starts the launcher
// activity, then reads one command a line from standard input and prints the screen after each.
using System;
using System.IO;

namespace Babel.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var data = Path.Combine(Path.GetTempPath(), "babel-data");
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--data") data = args[i + 1];

            var session = new HostSession(data);
            Console.WriteLine(session.Start());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("> " + line);
                Console.WriteLine(session.Execute(line));
            }
            session.Stop();
            return 0;
        }
    }
}

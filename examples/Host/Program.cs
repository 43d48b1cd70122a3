// The host's part, for trying the plug-in: hands each line of standard input to GarveLio.PluginEntry
// on a thread of its own and prints every answer on a line of its own.
using System;
using System.Collections.Generic;
using System.Threading;
using GarveLio;

namespace Host
{
    class Program
    {
        static readonly object Output = new object();

        static void Print(string word, string text)
        {
            lock (Output)
            {
                Console.WriteLine(word + ": " + text);
            }
        }

        static void Main()
        {
            PluginEntry plugin = new PluginEntry();
            List<Thread> running = new List<Thread>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                string request = line;
                Thread thread = new Thread(() =>
                {
                    if (request.StartsWith("<EventReaction"))
                    {
                        Print("event", plugin.HandleEvent(request));
                    }
                    else
                    {
                        Print("final", plugin.HandleAppRequest(request, response => { Print("intermediate", response); return true; }, null));
                    }
                });
                thread.Start();
                running.Add(thread);
                // A quick request is answered before the next line is read; a stream goes on beside
                // the later lines.
                thread.Join(1000);
            }
            foreach (Thread thread in running)
            {
                thread.Join();
            }
        }
    }
}

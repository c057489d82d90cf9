using System;
using System.IO;

namespace Example
{
    /// <summary>
    /// The start: loads the plug-in through Host, then runs the commands read from the file named
    /// as the argument, or from standard input, echoing each before what it prints.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            var host = new Host(Console.Out);
            for (string line; (line = input.ReadLine()) != null;)
            {
                Console.Out.WriteLine("> " + line);
                try
                {
                    if (!host.Run(line)) break;
                }
                catch (Exception e)
                {
                    // A failed command is reported and the run goes on, as a console would.
                    Console.Out.WriteLine("error: " + e);
                }
            }
            return 0;
        }
    }
}

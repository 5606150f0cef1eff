// Starts the example host: commands, one a line, from the file named on the command line, else
// from standard input.
using System.Collections.Generic;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host();
            host.Run(args.Length > 0 ? File.ReadLines(args[0]) : Lines(System.Console.In));
        }

        static IEnumerable<string> Lines(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
                yield return line;
        }
    }
}

using System;
using System.IO;
using System.Text;

namespace Example
{
    /// <summary>
    /// Loads the host's data beside the program, then runs the requests of the script given as the
    /// argument, or of standard input, one a line: &lt;page name&gt; &lt;action&gt; [key=value ...].
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            Portal.LoadHostData(Path.Combine(AppContext.BaseDirectory, "host.json"));
            var portal = new Portal();
            TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                Console.WriteLine("> " + line);
                try
                {
                    Console.WriteLine(portal.Run(line));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("! " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }
    }
}

using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tallavel.Messaging
{
    /// <summary>
    /// A command forwarded over a pipe as plain text: the command on the first line, then one
    /// argument a line.
    /// </summary>
    public class PipeMessage
    {
        public string Command { get; set; }

        public string[] Arguments { get; set; }

        public void WriteTo(Stream stream)
        {
            using (var writer = new StreamWriter(stream))
            {
                writer.WriteLine(Command);
                foreach (string argument in Arguments)
                {
                    writer.WriteLine(argument);
                }
            }
        }

        public static PipeMessage ReadFrom(Stream stream)
        {
            var lines = new List<string>();
            using (var reader = new StreamReader(stream))
            {
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    lines.Add(line);
                }
            }
            return new PipeMessage { Command = lines.FirstOrDefault(), Arguments = lines.Skip(1).ToArray() };
        }
    }
}

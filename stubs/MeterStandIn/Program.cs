// Stand-in for the MC603 heat meter, a device we don't have: it answers KMP requests over a serial link.
// Requests come in on stdin and answers go out on stdout; socat joins it to a pseudo-terminal (see start.sh).
// Its state comes from meter.json beside it, or from the file named by the first argument. It exits when stdin closes.
using System;
using System.IO;
using System.Text.Json;

namespace MeterStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "meter.json");
            MeterData data;
            try
            {
                JsonSerializerOptions options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };
                data = JsonSerializer.Deserialize<MeterData>(File.ReadAllText(path), options);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("MeterStandIn: cannot read " + path + ": " + e.Message);
                return 1;
            }
            Meter meter = new Meter(data);
            Link link = new Link();
            using Stream input = Console.OpenStandardInput();
            using Stream output = Console.OpenStandardOutput();
            byte[] buffer = new byte[256];
            while (true)
            {
                int count;
                try
                {
                    count = input.Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    return 0;
                }
                if (count <= 0)
                {
                    return 0;
                }
                for (int i = 0; i < count; i++)
                {
                    byte[] frame = link.Feed(buffer[i]);
                    if (frame == null)
                    {
                        continue;
                    }
                    byte[] answer = meter.Answer(frame);
                    if (answer == null)
                    {
                        continue;
                    }
                    try
                    {
                        output.Write(answer, 0, answer.Length);
                        output.Flush();
                    }
                    catch (IOException)
                    {
                        return 0;
                    }
                }
            }
        }
    }
}

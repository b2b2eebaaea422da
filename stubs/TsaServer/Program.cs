// Stand-in for an RFC 3161 timestamp authority: dotnet run --project stubs/TsaServer -- PORT [LOGIN PASSWORD]
using System;
using System.Threading;

namespace TsaServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 1 && args.Length != 3)
            {
                Console.Error.WriteLine("usage: TsaServer PORT [LOGIN PASSWORD]");
                Environment.Exit(1);
            }
            using (TsaServer server = new TsaServer(int.Parse(args[0]), args.Length == 3 ? args[1] : null, args.Length == 3 ? args[2] : null))
            {
                Console.WriteLine("TSA stand-in listening on " + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}

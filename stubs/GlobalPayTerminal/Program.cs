// Stand-in for the GlobalPay card terminal, not a real device: starts the terminal on 127.0.0.1.
// Usage: GlobalPayTerminal.exe [--port N] [--no-sequence] [--lose-reply]
using System;
using System.Linq;
using System.Threading;

namespace GlobalPayTerminal
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var portOption = Array.IndexOf(args, "--port");
            var port = portOption >= 0 ? int.Parse(args[portOption + 1]) : 2050;
            var terminal = new Terminal(port)
            {
                NoSequence = args.Contains("--no-sequence"),
                LoseReply = args.Contains("--lose-reply"),
                Log = Console.Out
            };
            terminal.Start();
            Console.WriteLine($"GlobalPay terminal stand-in {Terminal.TerminalId} listening on 127.0.0.1:{port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

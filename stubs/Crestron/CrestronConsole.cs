// Stand-in for the Crestron host SDK: the processor console. It holds values and does no product logic.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        /// <summary>What the stand-in processor answers to a console command; null answers nothing.</summary>
        public static Func<string, string> Processor;

        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            reply = Processor?.Invoke(command) ?? string.Empty;
            return Processor != null;
        }
    }
}

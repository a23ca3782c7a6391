// Stand-in for Crestron SimplSharp's console (Crestron.SimplSharp), which no registry serves:
// the host's console is this process's standard output.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }
    }
}

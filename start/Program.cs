using System;

namespace Zennenex.Start
{
    /// <summary>
    /// The console start: does what the main program does before its window opens, then reads one
    /// command per line from standard input until quit or the end of input.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var shell = new Shell(Console.Out);
            shell.Start();
            Console.Out.WriteLine("ready");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!shell.Execute(line))
                {
                    break;
                }
            }
            shell.Stop();
            return 0;
        }
    }
}

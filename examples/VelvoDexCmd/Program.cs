using System;

namespace VelvoDexCmd
{
    /// <summary>
    /// The example host: prints VelvoDex's progress and runs one command of VelvoDex.Program.
    /// Usage: mono VelvoDexCmd.exe displayID command [filename]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            VelvoDex.Program.mProgressBarReset = () => Console.WriteLine("[progress reset]");
            VelvoDex.Program.mSetProgressBarMax = max => Console.WriteLine("[progress 0/{0}]", max);
            VelvoDex.Program.mUpdateProgressBar = () => Console.WriteLine("[progress +1]");
            VelvoDex.Program.mProgressBarDone = () => Console.WriteLine("[progress done]");
            VelvoDex.Program.mUpdateProgressText = text => Console.WriteLine("[{0}]", text);
            return VelvoDex.Program.ProcessCommand(args, null);
        }
    }
}

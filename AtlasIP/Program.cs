/*
 * The start of AtlasIP.exe as far as this part goes: "--stop-core PID TICKS" runs the graceful stop
 * helper that CoreShutdown.RequestGraceful launches, and its result becomes the exit code.
 */
internal static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 3 && args[0] == "--stop-core")
            return CoreShutdown.RunSignalHelper(int.Parse(args[1]), long.Parse(args[2]));
        return 0;
    }
}

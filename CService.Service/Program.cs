/*
 * Starts the service only when the first argument is /service in any letter case; otherwise the
 * process exits at once.
 */
using CService.Service;

internal class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 1) return;
        if (!string.Equals(args[0], "/service", StringComparison.OrdinalIgnoreCase)) return;
        var starter = new Starter();
        starter.Start();
    }
}

// Stand-in for the awk program that LPRCore embeds as LPRCore.LPR.Importer.nawk.exe: it hands its
// arguments, standard input and standard output on to Debian's original-awk and returns its exit
// code. The child inherits this process's standard streams.
using System.Diagnostics;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        var start = new ProcessStartInfo("original-awk", string.Join(" ", args.Select(Quote))) { UseShellExecute = false };
        using (Process awk = Process.Start(start))
        {
            awk.WaitForExit();
            return awk.ExitCode;
        }
    }

    static string Quote(string arg)
    {
        return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}

// Stand-in for the awk program that LPRCore embeds as LPRCore.LPR.Importer.nawk.exe: it hands its
// arguments, standard input and standard output on to Debian's original-awk and returns its exit
// code. The child inherits this process's standard streams. It runs in the C locale, because the
// embedded awk works on bytes and original-awk stops at bytes invalid in a UTF-8 locale.
using System.Diagnostics;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        var start = new ProcessStartInfo("original-awk", string.Join(" ", args.Select(Quote))) { UseShellExecute = false };
        start.EnvironmentVariables["LC_ALL"] = "C";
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

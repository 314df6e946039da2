// Stand-in for LPA Prolog's IntServer (the .NET interface of its Prolog engine): each goal is handed
// to a SWI-Prolog child process (swipl running intserver.pl beside this assembly). Replies take
// IntServer's form: the status letter (T success, F failure, E error), padding up to index 8, then
// what the goal wrote (or the error text).
using System.Diagnostics;
using System.Text;

public class IntServer
{
    public static IntServer Instance { get; } = new IntServer();

    private Process _prolog;

    /// <summary>Starts the engine once; the arguments (LPA's command line and memory size) are not used.</summary>
    public void loadProlog(string commandLine, int memory)
    {
        if (_prolog is { HasExited: false })
        {
            return;
        }
        var utf8 = new UTF8Encoding(false);
        var start = new ProcessStartInfo("swipl")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = utf8,
            StandardOutputEncoding = utf8,
            UseShellExecute = false,
        };
        start.ArgumentList.Add("-q");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "intserver.pl"));
        _prolog = Process.Start(start);
    }

    public void haltProlog()
    {
        if (_prolog is { HasExited: false })
        {
            _prolog.StandardInput.Close();
            _prolog.WaitForExit(5000);
        }
        _prolog = null;
    }

    public string initGoal(string goal) => Request("i" + goal.Replace('\r', ' ').Replace('\n', ' '));

    public string callGoal() => Request("c");

    public void exitGoal() => Request("x");

    private string Request(string line)
    {
        if (_prolog is not { HasExited: false })
        {
            return "E       Prolog is not loaded";
        }
        _prolog.StandardInput.Write(line + "\n");
        _prolog.StandardInput.Flush();
        var output = new StringBuilder();
        int c;
        while ((c = _prolog.StandardOutput.Read()) != 1)
        {
            if (c < 0)
            {
                return "E       Prolog stopped";
            }
            output.Append((char)c);
        }
        string status = _prolog.StandardOutput.ReadLine();
        return status.PadRight(8) + output;
    }
}

using System.Diagnostics;
using System.Text;

namespace scarecrow_tests
{
    // The built agent started as its users start it: its program, with the shipped config.
    // Only one agent serves the pipe at a time, so the tests run one after another.
    public sealed class Agent_process : IDisposable
    {
        public readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public Agent_process() : this(new Dictionary<string, string>())
        {
        }

        internal Agent_process(Dictionary<string, string> environment)
        {
            var start_info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "scarecrow_agent"),
                Path.Combine(AppContext.BaseDirectory, "scarecrow_conf.xml"))
            {
                RedirectStandardOutput = true
            };
            foreach (var variable in environment)
            {
                start_info.Environment[variable.Key] = variable.Value;
            }
            process = Process.Start(start_info);
            process.OutputDataReceived += (sender, line) => { lock (output) { output.AppendLine(line.Data); } };
            process.BeginOutputReadLine();
            wait_for_log("IPC server waiting for connections");
        }

        public string log
        {
            get { lock (output) { return output.ToString(); } }
        }

        // waits until the agent has logged the text, and returns the line that holds it
        public string wait_for_log(string text)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (waited.Elapsed < TimeSpan.FromSeconds(20))
            {
                string line = log.Split('\n').FirstOrDefault(l => l.Contains(text));
                if (line != null)
                    return line.Trim();
                Thread.Sleep(50);
            }
            throw new TimeoutException($"The agent did not log \"{text}\". It logged:\n{log}");
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }
    }
}

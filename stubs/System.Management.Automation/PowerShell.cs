// Stand-in for Windows PowerShell with the Exchange snap-in. Only the members that EmsSession
// calls are here; Invoke hands the added scripts to PowerShell 7 (pwsh on PATH). Exchange and
// its snap-in are not rebuilt.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management.Automation.Runspaces;
using System.Text;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private readonly List<String> _scripts = new List<String>();

        private PowerShell()
        {
            Commands = new PSCommand(_scripts);
        }

        public Runspace Runspace { get; } = new Runspace();
        public PSCommand Commands { get; }
        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddScript(String script)
        {
            _scripts.Add(script);
            return this;
        }

        /// <summary>
        /// Runs the scripts added since the last Commands.Clear(), in order, in one pwsh process
        /// and returns one PSObject per line that it writes to standard output. What it writes
        /// to standard error, such as the errors of the Exchange commands, is dropped.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            String script = String.Join(Environment.NewLine, _scripts);
            ProcessStartInfo startInfo = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -EncodedCommand " +
                Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            startInfo.EnvironmentVariables["NO_COLOR"] = "1";

            Collection<PSObject> return_value = new Collection<PSObject>();

            using (Process process = Process.Start(startInfo))
            {
                process.StandardError.ReadToEndAsync();
                String line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    return_value.Add(new PSObject(line));
                process.WaitForExit();
            }

            return return_value;
        }

        public void Dispose()
        {
        }
    }

    public class PSCommand
    {
        private readonly List<String> _scripts;

        internal PSCommand(List<String> scripts)
        {
            _scripts = scripts;
        }

        public void Clear()
        {
            _scripts.Clear();
        }
    }

    public class PSDataStreams
    {
        /// <summary>
        /// Nothing to clear: Invoke keeps no streams.
        /// </summary>
        public void ClearStreams()
        {
        }
    }

    public class PSObject
    {
        private readonly Object _baseObject;

        public PSObject(Object baseObject)
        {
            _baseObject = baseObject;
        }

        public override String ToString()
        {
            return _baseObject.ToString();
        }
    }

    public sealed class PSCredential
    {
    }

    public class PSSnapInException : Exception
    {
    }
}

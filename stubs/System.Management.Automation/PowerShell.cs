// Stand-in for Windows PowerShell with the Exchange snap-in. Only the members that EmsSession
// calls are here; Invoke hands the added scripts to PowerShell 7 (pwsh on PATH). Exchange and
// its snap-in are not rebuilt.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private readonly List<String> _scripts = new List<String>();
        private Boolean _lastScriptTakesArguments;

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
            _lastScriptTakesArguments = false;
            return this;
        }

        /// <summary>
        /// Passes the value to the last added script as its next $args entry: the script runs as a
        /// dot-sourced script block, and the value follows it as a single-quoted string.
        /// </summary>
        public PowerShell AddArgument(Object value)
        {
            Int32 last = _scripts.Count - 1;
            if (!_lastScriptTakesArguments)
                _scripts[last] = ". {" + _scripts[last] + Environment.NewLine + "}";
            _lastScriptTakesArguments = true;
            _scripts[last] += " '" + Regex.Replace(value.ToString(), "['\u2018-\u201B]", "$0$0") + "'";
            return this;
        }

        /// <summary>
        /// Runs the scripts added since the last Commands.Clear(), in order, in one pwsh process
        /// and returns one PSObject per line that it writes to standard output. Errors that let
        /// the scripts go on, such as those of the Exchange commands, are dropped; one that stops
        /// them, such as a throw, is thrown as a RuntimeException with what pwsh wrote to
        /// standard error.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            String script = String.Join(Environment.NewLine, _scripts) + Environment.NewLine + "exit 0";
            ProcessStartInfo startInfo = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -OutputFormat Text -EncodedCommand " +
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
                Threading.Tasks.Task<String> error = process.StandardError.ReadToEndAsync();
                String line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    return_value.Add(new PSObject(line));
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new RuntimeException(error.Result.Trim());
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

    public class RuntimeException : Exception
    {
        public RuntimeException(String message) : base(message)
        {
        }
    }
}

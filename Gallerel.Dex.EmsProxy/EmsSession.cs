/*
 * Loads the Exchange management snap-in into a single PowerShell instance, runs the Exchange
 * remote script and connects to the given host, then lets callers run scripts on that same
 * instance. Every invocation is followed by clearing its streams and command list, so each call
 * starts from an empty pipeline.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;


namespace Gallerel.Dex.EmsProxy
{
    public class EmsSession : IDisposable
    {
        /** The EMS is a Powershell interface sometimes warpped in custom DSLs.  Using the API in proxy form, here we store the connection. */
        private readonly PowerShell _ps;

        /**
         * This method initializes a Exchange Remote Powershell Session
         */
        public EmsSession(String remoteHost)
        {
            // if remoteUsername = null, Windows Auth is used
            PSCredential userPass = null;

            var conn = new WSManConnectionInfo(new Uri($"https://{remoteHost}/powershell?serializationLevel=Full"),
                                               "http://schemas.microsoft.com/powershell/Microsoft.Exchange", userPass);

            _ps = PowerShell.Create();
            PSSnapInException snapException;

            // A snap-in problem comes back through the out parameter; throwing it stops
            // construction before any script runs.
            _ps.Runspace.RunspaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapException);

            if (null != snapException)
                throw snapException;

            _ps.AddScript(". $env:ExchangeInstallPath\\bin\\RemoteExchange.ps1");
            // The host reaches the script as $args[0], not as part of the script text.
            _ps.AddScript("Connect-ExchangeServer -ServerFqdn $args[0]").AddArgument(remoteHost);
            _ps.Invoke();
            // Without this reset the connect scripts would run again with the first user script.
            _ps.Streams.ClearStreams();
            _ps.Commands.Clear();
        }

        ~EmsSession()
        {
            _ps.Dispose();
        }

        /// <summary>
        /// Frees the shell now rather than at finalization.
        /// </summary>
        public void Dispose()
        {
            _ps.Dispose();
            // Skips the finalizer so _ps is not disposed twice.
            GC.SuppressFinalize(this);
        }

        public Collection<PSObject> RunUserScript(String userScript)
        {
            try
            {
                _ps.AddScript(userScript);
                Collection<PSObject> result = _ps.Invoke();
                _ps.Streams.ClearStreams();
                _ps.Commands.Clear();
                return result;
            }
            catch (Exception)
            {
                // Resetting on failure too keeps a failed script from being queued ahead of the
                // next call's script.
                _ps.Streams.ClearStreams();
                _ps.Commands.Clear();
                throw;
            }
        }
    }
}

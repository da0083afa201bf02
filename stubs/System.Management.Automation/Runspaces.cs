// Stand-in for Windows PowerShell with the Exchange snap-in: the runspace types that EmsSession
// names. Nothing connects to a remote host and no snap-in is loaded.
namespace System.Management.Automation.Runspaces
{
    public class Runspace
    {
        public RunspaceConfiguration RunspaceConfiguration { get; } = new RunspaceConfiguration();
    }

    public class RunspaceConfiguration
    {
        /// <summary>
        /// Takes the snap-in's name and reports no exception: the Exchange snap-in is not rebuilt.
        /// </summary>
        public void AddPSSnapIn(String name, out PSSnapInException warning)
        {
            warning = null;
        }
    }

    public sealed class WSManConnectionInfo
    {
        public WSManConnectionInfo(Uri uri, String shellUri, PSCredential credential)
        {
        }
    }
}

/*
 * Calls run in a fixed order: the agent is registered first because its returned Id and its
 * account and device numbers key the command lookup, every saved report and the final count, and
 * the command and its schedule are saved before GetCommands is asked.
 */
using System;
using System.Linq;
using Gallerel.Dex.DexAudit.ServiceLibrary;
using Gallerel.Dex.EmsProxy;

namespace Gallerel.Dex.Example
{
    /// <summary>
    /// Registers an agent, saves an admin command with a global schedule, runs the agent's
    /// commands through EmsSession, saves each output as a report and prints the active mailbox
    /// count. Usage: Example CONNECTION_STRING
    /// </summary>
    public class Program
    {
        public static void Main(String[] args)
        {
            // The connection string is args[0], so running with no arguments throws
            // IndexOutOfRangeException before anything is written.
            SqlAdapter adapter = new SqlAdapter(args[0]);

            Logging.Log("Registering the agent.");
            Agent agent = adapter.RegisterAgent(new Agent
            {
                CoreAccount = new CoreAccount { AccountNumber = 1, AccountName = "Example Account" },
                CoreDevice = new CoreDevice { DeviceNumber = 1, DeviceName = "ab-mail01.local", IpAddress = "127.0.0.1" }
            });

            Logging.Log("Saving the command GetActiveMailboxCount with its global schedule.");
            // The script builds one object whose ActiveMailboxCount is 6 * 7 = 42 and renders it
            // as a single XML string, which becomes the report text.
            adapter.SaveAdminCommand(new AdminCommand { Name = "GetActiveMailboxCount", Script = "[pscustomobject]@{ ActiveMailboxCount = 6 * 7 } | ConvertTo-Xml -As String" });
            // The window runs from midnight today to 23:00, at one run per 3600 seconds, so once
            // an hour.
            adapter.SaveAdminSchedule(new AdminSchedule { CommandName = "GetActiveMailboxCount", StartTime = DateTime.Today, EndTime = DateTime.Today.AddHours(23), FrequencySeconds = 3600, Enabled = true });

            EmsSession session = new EmsSession("localhost");
            foreach (Command command in adapter.GetCommands(agent))
            {
                Logging.Log("Running " + command.Name + ".");
                // Each output object is turned into text and joined with newlines, so a script
                // that emits several objects still yields one report.
                String output = String.Join(Environment.NewLine, session.RunUserScript(command.Script).Select(line => line.ToString()));
                adapter.SaveReport(new Report { AgentId = agent.Id, CommandName = command.Name, CommandOutput = output });
            }

            Logging.Log("Active mailboxes: " + adapter.ReportActiveMailboxCount(agent.CoreAccount.AccountNumber, agent.CoreDevice.DeviceNumber));
        }
    }
}

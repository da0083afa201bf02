/*
 * Integration tests for SqlAdapter, run against a TDS server that serves a DexAudit database.
 * Every test talks to the same database through the adapter's save, list, delete and lookup calls.
 * The helpers register an agent with derived names and write a fixed global schedule. Several
 * tests check rules that cross tables: account and device names are read back through joins, and
 * GetCommands combines scopes, overrides and reports.
 */
using System;
using System.Linq;
using Gallerel.Dex.DexAudit.ServiceLibrary;
using Stubs.SqlServer;
using Xunit;

namespace Gallerel.Dex.Tests
{
    /// <summary>
    /// SqlAdapter against the SQL Server stand-in, started once on a free port. Each test uses
    /// names and numbers of its own.
    /// </summary>
    public class SqlAdapterTests
    {
        /// <summary>
        /// A static initializer, so the server starts once per test run however many tests use it;
        /// Start(0) picks a free port and returns it. The 300 and 3600 passed in come back as the
        /// agent master configuration below.
        /// </summary>
        private static readonly Int32 _port = new TdsServer(new DexAuditDatabase(300, 3600)).Start(0);
        /// <summary>
        /// xUnit creates a new class instance per test, so each test gets its own adapter on the
        /// shared port.
        /// </summary>
        private readonly SqlAdapter _adapter = new SqlAdapter("Data Source=127.0.0.1," + _port + ";User ID=dexaudit;Password=dexaudit");

        /// <summary>
        /// Registers an agent whose account is named "Account &lt;account&gt;" and whose device is
        /// named "ab-host&lt;device&gt;.local"; later tests assert on these derived names.
        /// </summary>
        private Agent _register(Int32 account, Int32 device, String ipAddress)
        {
            return _adapter.RegisterAgent(new Agent
            {
                CoreAccount = new CoreAccount { AccountNumber = account, AccountName = "Account " + account },
                CoreDevice = new CoreDevice { DeviceNumber = device, DeviceName = "ab-host" + device + ".local", IpAddress = ipAddress }
            });
        }

        /// <summary>
        /// Saves a global schedule running from 02:30 to 23:00 every 3600 seconds; only the time of
        /// day in the 1900-01-01 dates is meant, as GetCommands later shows.
        /// </summary>
        private void _schedule(String commandName, Boolean enabled)
        {
            _adapter.SaveAdminSchedule(new AdminSchedule { CommandName = commandName, StartTime = new DateTime(1900, 1, 1, 2, 30, 0), EndTime = new DateTime(1900, 1, 1, 23, 0, 0), FrequencySeconds = 3600, Enabled = enabled });
        }

        [Fact]
        public void AdminCommandsAreSavedListedAndDeleted()
        {
            String longScript = "Get-Mailbox" + new String(' ', 5000) + "| Measure-Object";
            _adapter.SaveAdminCommand(new AdminCommand { Name = "cmd-admin", Script = "Get-Date", IsDisabled = false });
            // Saving again under the same name replaces the first command. The script of over 5000
            // characters checks that it is stored without truncation.
            _adapter.SaveAdminCommand(new AdminCommand { Name = "cmd-admin", Script = longScript, IsDisabled = true });

            AdminCommand command = _adapter.GetAdminCommand("cmd-admin");
            Assert.Equal(longScript, command.Script);
            Assert.True(command.IsDisabled);
            // LastModified is set by the save, so it must fall within a minute of now.
            Assert.True(DateTime.Now - command.LastModified < TimeSpan.FromMinutes(1));
            Assert.Single(_adapter.GetAdminCommands(), c => c.Name == "cmd-admin" && c.Script == longScript);

            _adapter.DeleteAdminCommand("cmd-admin");
            Assert.DoesNotContain(_adapter.GetAdminCommands(), c => c.Name == "cmd-admin");
            // After deletion, a single lookup throws rather than returning null.
            Assert.Throws<CommandNotFoundException>(() => _adapter.GetAdminCommand("cmd-admin"));
        }

        [Fact]
        public void GlobalScheduleIsSavedAndRead()
        {
            Assert.Throws<ScheduleNotFoundException>(() => _adapter.GetAdminSchedule("cmd-schedule"));
            _schedule("cmd-schedule", true);

            AdminSchedule schedule = _adapter.GetAdminSchedule("cmd-schedule");
            Assert.Equal(new DateTime(1900, 1, 1, 2, 30, 0), schedule.StartTime);
            Assert.Equal(new DateTime(1900, 1, 1, 23, 0, 0), schedule.EndTime);
            Assert.Equal(3600, schedule.FrequencySeconds);
            Assert.True(schedule.Enabled);
        }

        [Fact]
        public void ScopesByAccountAndByDeviceAreSavedListedByFlagAndDeleted()
        {
            // The flag is part of each scope's key. The account entry saved with true is listed
            // only under true, and delete must pass the same flag to remove it.
            _register(101, 1011, "192.0.2.1");
            _adapter.SaveAdminCommandScopeCoreAccount("cmd-scope", 101, true);
            _adapter.SaveAdminCommandScopeCoreDevice("cmd-scope", 1011, false);

            Assert.Equal("Account 101", _adapter.GetAdminCommandScopeCoreAccounts("cmd-scope", true).Single().AccountName);
            Assert.Empty(_adapter.GetAdminCommandScopeCoreAccounts("cmd-scope", false));
            Assert.Equal(1011, _adapter.GetAdminCommandScopeCoreDevices("cmd-scope", false).Single().DeviceNumber);

            _adapter.DeleteAdminCommandScopeCoreAccount("cmd-scope", 101, true);
            _adapter.DeleteAdminCommandScopeCoreDevice("cmd-scope", 1011, false);
            Assert.Empty(_adapter.GetAdminCommandScopeCoreAccounts("cmd-scope", true));
            Assert.Empty(_adapter.GetAdminCommandScopeCoreDevices("cmd-scope", false));
        }

        [Fact]
        public void OverridesByAccountAndByDeviceAreSavedListedAndDeleted()
        {
            _register(102, 1021, "192.0.2.2");
            // Only the account number is given. The name "Account 102" asserted below must come
            // from the registration.
            _adapter.SaveAdminScheduleOverrideCoreAccount(new AdminScheduleOverrideCoreAccount { CommandName = "cmd-override", CoreAccount = new CoreAccount { AccountNumber = 102 }, StartTime = new DateTime(1900, 1, 1, 1, 0, 0), EndTime = new DateTime(1900, 1, 1, 2, 0, 0), FrequencySeconds = 60 });
            _adapter.SaveAdminScheduleOverrideCoreDevice(new AdminScheduleOverrideCoreDevice { CommandName = "cmd-override", CoreDevice = new CoreDevice { DeviceNumber = 1021 }, StartTime = new DateTime(1900, 1, 1, 3, 0, 0), EndTime = new DateTime(1900, 1, 1, 4, 0, 0), FrequencySeconds = 120 });

            AdminScheduleOverrideCoreAccount account = _adapter.GetAdminScheduleOverrideCoreAccounts("cmd-override").Single();
            Assert.Equal(102, account.CoreAccount.AccountNumber);
            Assert.Equal("Account 102", account.CoreAccount.AccountName);
            Assert.Equal(60, account.FrequencySeconds);
            AdminScheduleOverrideCoreDevice device = _adapter.GetAdminScheduleOverrideCoreDevices("cmd-override").Single();
            Assert.Equal("ab-host1021.local", device.CoreDevice.DeviceName);
            Assert.Equal(new DateTime(1900, 1, 1, 3, 0, 0), device.StartTime);

            _adapter.DeleteAdminScheduleOverrideCoreAccount("cmd-override", 102);
            _adapter.DeleteAdminScheduleOverrideCoreDevice("cmd-override", 1021);
            Assert.Empty(_adapter.GetAdminScheduleOverrideCoreAccounts("cmd-override"));
            Assert.Empty(_adapter.GetAdminScheduleOverrideCoreDevices("cmd-override"));
        }

        [Fact]
        public void CoreInventoryListsAccountsAndDevices()
        {
            _register(103, 1031, "192.0.2.3");
            _register(103, 1032, "192.0.2.4");

            Assert.Contains(_adapter.GetCoreAccounts(), a => a.AccountNumber == 103 && a.AccountName == "Account 103");
            Assert.Contains(_adapter.GetCoreDevices(), d => d.DeviceNumber == 1032 && d.DeviceName == "ab-host1032.local");
            // Assert.Equal compares sequences in order, so the devices must come back in the order
            // 1031, 1032.
            Assert.Equal(new[] { 1031, 1032 }, _adapter.GetCoreDevicesByCoreAccount(103).Select(d => d.DeviceNumber));
        }

        [Fact]
        public void RegisterAgentIsReadBackByIpAddress()
        {
            Assert.Throws<AgentNotRegisteredException>(() => _adapter.GetAgentByIpAddress("192.0.2.5"));

            Agent agent = _register(104, 1041, "192.0.2.5");
            // Registering the same IP address again keeps the agent Id, and later lookups by that
            // address return the newer device.
            Agent again = _register(104, 1042, "192.0.2.5");

            Assert.True(agent.Id > 0);
            Assert.Equal(agent.Id, again.Id);
            Assert.Equal("Account 104", again.CoreAccount.AccountName);
            Assert.Equal(1042, _adapter.GetAgentByIpAddress("192.0.2.5").CoreDevice.DeviceNumber);
            Assert.Equal("192.0.2.5", again.CoreDevice.IpAddress);
        }

        [Fact]
        public void AgentMasterConfigurationHasTheStartsValues()
        {
            AgentMasterConfiguration configuration = _adapter.GetAgentMasterConfiguration();

            // These values are the ones passed to DexAuditDatabase when the server starts.
            Assert.Equal(300, configuration.AgentCheckInFrequencySeconds);
            Assert.Equal(3600, configuration.StaleAgentTimeSeconds);
        }

        [Fact]
        public void GetCommandsKeepsInScopeCommandsWithTheirOverridesAndLastRun()
        {
            // Three commands get the same global schedule. cmd-disabled is disabled and has no
            // scope. cmd-out-of-scope has only an account entry with false. cmd-run has that same
            // account entry plus a device entry with true. Only cmd-run is expected back.
            Agent agent = _register(105, 1051, "192.0.2.6");
            foreach (String name in new[] { "cmd-run", "cmd-disabled", "cmd-out-of-scope" })
            {
                _adapter.SaveAdminCommand(new AdminCommand { Name = name, Script = "Get-Date", IsDisabled = name == "cmd-disabled" });
                _schedule(name, true);
            }
            _adapter.SaveAdminCommandScopeCoreAccount("cmd-run", 105, false);
            _adapter.SaveAdminCommandScopeCoreDevice("cmd-run", 1051, true);
            _adapter.SaveAdminCommandScopeCoreAccount("cmd-out-of-scope", 105, false);
            // cmd-run gets two overrides: the account runs 01:00 every 60 seconds and the device
            // runs 05:15 every 900 seconds. The assertions below expect the device override to win
            // over both the account override and the global 02:30 every 3600 seconds.
            _adapter.SaveAdminScheduleOverrideCoreAccount(new AdminScheduleOverrideCoreAccount { CommandName = "cmd-run", CoreAccount = new CoreAccount { AccountNumber = 105 }, StartTime = new DateTime(1900, 1, 1, 1, 0, 0), EndTime = new DateTime(1900, 1, 1, 2, 0, 0), FrequencySeconds = 60 });
            _adapter.SaveAdminScheduleOverrideCoreDevice(new AdminScheduleOverrideCoreDevice { CommandName = "cmd-run", CoreDevice = new CoreDevice { DeviceNumber = 1051 }, StartTime = new DateTime(1900, 1, 1, 5, 15, 0), EndTime = new DateTime(1900, 1, 1, 6, 0, 0), FrequencySeconds = 900 });

            Command command = _adapter.GetCommands(agent).Single();
            Assert.Equal("cmd-run", command.Name);
            // 05:15 is 5.25 hours, placed on today's date in place of 1900-01-01.
            Assert.Equal(DateTime.Today.AddHours(5.25), command.StartTime);
            Assert.Equal(900, command.FrequencyInSeconds);
            // With no report saved yet, the last run time is DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, command.LastRunTime);

            // A report for this agent and command sets the last run time to about now.
            _adapter.SaveReport(new Report { AgentId = agent.Id, CommandName = "cmd-run", CommandOutput = "done" });
            Assert.True(DateTime.Now - _adapter.GetCommands(agent).Single().LastRunTime < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void ReportActiveMailboxCountReadsThePropertyOfTheLastReport()
        {
            Agent agent = _register(106, 1061, "192.0.2.7");
            // The lookup is by account and device number and throws when no report exists.
            Assert.Throws<MissingReportException>(() => _adapter.ReportActiveMailboxCount(106, 1061));

            _adapter.SaveReport(new Report { AgentId = agent.Id, CommandName = "GetActiveMailboxCount", CommandOutput = "<Objects><Object><Property Name=\"Count\">41</Property></Object></Objects>" });
            // Two reports are saved. The count comes from the Count property in the later one's
            // XML output, so 42 and not 41.
            _adapter.SaveReport(new Report { AgentId = agent.Id, CommandName = "GetActiveMailboxCount", CommandOutput = "<Objects><Object><Property Name=\"Count\">42</Property></Object></Objects>" });

            Assert.Equal(42, _adapter.ReportActiveMailboxCount(106, 1061));
        }
    }
}

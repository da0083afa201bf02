// Stand-in for SQL Server with the DexAudit database: its tables, kept in memory, and the stored
// procedures that SqlAdapter calls, with the parameters that it sends and the columns that it reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Stubs.SqlServer
{
    public class DexAuditDatabase
    {
        private class Schedule
        {
            public DateTime StartTime, EndTime;
            public Int32 Frequency;
            public Boolean GloballyEnabled;
        }

        private class AdminCommand
        {
            public String Script;
            public Boolean Disabled;
            public DateTime LastModified;
        }

        private class Agent
        {
            public Int32 AgentId, AccountNumber, DeviceNumber;
            public String IpAddress;
            public DateTime LastModified;
        }

        private class Report
        {
            public Int32 AgentId;
            public String CommandName, CommandOutput;
            public DateTime LastModified;
        }

        private readonly Int32 _agentCheckInFrequencySeconds;
        private readonly Int32 _staleAgentTimeSeconds;
        private readonly Dictionary<String, AdminCommand> _commands = new Dictionary<String, AdminCommand>();
        private readonly Dictionary<String, Schedule> _schedules = new Dictionary<String, Schedule>();
        // Keyed by (command name, account or device number).
        private readonly Dictionary<Tuple<String, Int32>, Boolean> _accountScopes = new Dictionary<Tuple<String, Int32>, Boolean>();
        private readonly Dictionary<Tuple<String, Int32>, Boolean> _deviceScopes = new Dictionary<Tuple<String, Int32>, Boolean>();
        private readonly Dictionary<Tuple<String, Int32>, Schedule> _accountOverrides = new Dictionary<Tuple<String, Int32>, Schedule>();
        private readonly Dictionary<Tuple<String, Int32>, Schedule> _deviceOverrides = new Dictionary<Tuple<String, Int32>, Schedule>();
        // The CORE inventory: account number to name, device number to name and account.
        private readonly SortedDictionary<Int32, String> _accounts = new SortedDictionary<Int32, String>();
        private readonly SortedDictionary<Int32, Tuple<String, Int32>> _devices = new SortedDictionary<Int32, Tuple<String, Int32>>();
        private readonly List<Agent> _agents = new List<Agent>();
        private readonly List<Report> _reports = new List<Report>();

        /// <summary>
        /// The two values are the agent master configuration.
        /// </summary>
        public DexAuditDatabase(Int32 agentCheckInFrequencySeconds, Int32 staleAgentTimeSeconds)
        {
            _agentCheckInFrequencySeconds = agentCheckInFrequencySeconds;
            _staleAgentTimeSeconds = staleAgentTimeSeconds;
        }

        /// <summary>
        /// Runs one stored procedure. Returns its result set, or null for a procedure that
        /// returns none.
        /// </summary>
        public ResultSet Execute(String procedure, Dictionary<String, Object> p)
        {
            // Locking on the instance makes every procedure from every connection run one at a
            // time and without transactions, unlike SQL Server, which runs sessions concurrently.
            lock (this)
            {
                ResultSet return_value;
                switch (procedure)
                {
                    case "SaveAdminCommand":
                        _commands[(String)p["@CommandName"]] = new AdminCommand { Script = (String)p["@CommandScript"], Disabled = (Boolean)p["@CommandDisabled"], LastModified = DateTime.Now };
                        return null;
                    case "GetAdminCommand":
                        return_value = new ResultSet("Script", "_lmod", "_disabled");
                        AdminCommand command;
                        if (_commands.TryGetValue((String)p["@CommandName"], out command))
                            return_value.Add(command.Script, command.LastModified, command.Disabled);
                        return return_value;
                    case "GetAdminCommands":
                        return_value = new ResultSet("Name", "Script", "_lmod", "_disabled");
                        foreach (var pair in _commands.OrderBy(pair => pair.Key))
                            return_value.Add(pair.Key, pair.Value.Script, pair.Value.LastModified, pair.Value.Disabled);
                        return return_value;
                    case "DeleteAdminCommand":
                        String name = (String)p["@CommandName"];
                        _commands.Remove(name);
                        _schedules.Remove(name);
                        _removeCommand(_accountScopes, name);
                        _removeCommand(_deviceScopes, name);
                        _removeCommand(_accountOverrides, name);
                        _removeCommand(_deviceOverrides, name);
                        return null;

                    case "SaveAdminSchedule":
                        _schedules[(String)p["@CommandName"]] = _schedule(p, (Boolean)p["@GloballyEnabled"]);
                        return null;
                    case "GetAdminSchedule":
                        return_value = new ResultSet("StartTime", "EndTime", "Frequency", "GloballyEnabled");
                        Schedule schedule;
                        if (_schedules.TryGetValue((String)p["@CommandName"], out schedule))
                            return_value.Add(schedule.StartTime, schedule.EndTime, schedule.Frequency, schedule.GloballyEnabled);
                        return return_value;

                    case "SaveAdminCommandScopeCoreAccount":
                        _accountScopes[_key(p, "@CoreAccount")] = (Boolean)p["@AccountEnabled"];
                        return null;
                    case "SaveAdminCommandScopeCoreDevice":
                        _deviceScopes[_key(p, "@CoreDevice")] = (Boolean)p["@DeviceEnabled"];
                        return null;
                    case "DeleteAdminCommandScopeCoreAccount":
                        _removeScope(_accountScopes, _key(p, "@CoreAccount"), (Boolean)p["@AccountEnabled"]);
                        return null;
                    case "DeleteAdminCommandScopeCoreDevice":
                        _removeScope(_deviceScopes, _key(p, "@CoreDevice"), (Boolean)p["@DeviceEnabled"]);
                        return null;
                    case "GetAdminCommandScopeCoreAccounts":
                        return_value = new ResultSet("AccountName", "AccountNumber");
                        foreach (var scope in _forCommand(_accountScopes, (String)p["@CommandName"]).Where(scope => scope.Value == (Boolean)p["@AccountEnabled"]))
                            return_value.Add(_accountName(scope.Key.Item2), scope.Key.Item2);
                        return return_value;
                    case "GetAdminCommandScopeCoreDevices":
                        return_value = new ResultSet("DeviceName", "DeviceNumber");
                        foreach (var scope in _forCommand(_deviceScopes, (String)p["@CommandName"]).Where(scope => scope.Value == (Boolean)p["@DeviceEnabled"]))
                            return_value.Add(_deviceName(scope.Key.Item2), scope.Key.Item2);
                        return return_value;

                    case "SaveAdminScheduleOverrideCoreAccount":
                        _accountOverrides[_key(p, "@CoreAccount")] = _schedule(p, true);
                        return null;
                    case "SaveAdminScheduleOverrideCoreDevice":
                        _deviceOverrides[_key(p, "@CoreDevice")] = _schedule(p, true);
                        return null;
                    case "DeleteAdminScheduleOverrideCoreAccount":
                        _accountOverrides.Remove(_key(p, "@CoreAccount"));
                        return null;
                    case "DeleteAdminScheduleOverrideCoreDevice":
                        _deviceOverrides.Remove(_key(p, "@CoreDevice"));
                        return null;
                    case "GetAdminScheduleOverrideCoreAccounts":
                        return_value = new ResultSet("CoreAccount", "AccountName", "StartTime", "EndTime", "Frequency");
                        foreach (var item in _forCommand(_accountOverrides, (String)p["@CommandName"]))
                            return_value.Add(item.Key.Item2, _accountName(item.Key.Item2), item.Value.StartTime, item.Value.EndTime, item.Value.Frequency);
                        return return_value;
                    case "GetAdminScheduleOverrideCoreDevices":
                        return_value = new ResultSet("CoreDevice", "DeviceName", "StartTime", "EndTime", "Frequency");
                        foreach (var item in _forCommand(_deviceOverrides, (String)p["@CommandName"]))
                            return_value.Add(item.Key.Item2, _deviceName(item.Key.Item2), item.Value.StartTime, item.Value.EndTime, item.Value.Frequency);
                        return return_value;

                    case "RegisterAgent":
                        Int32 accountNumber = (Int32)p["@CoreAccountNumber"], deviceNumber = (Int32)p["@CoreDeviceNumber"];
                        _accounts[accountNumber] = (String)p["@CoreAccountName"];
                        _devices[deviceNumber] = Tuple.Create((String)p["@CoreDeviceName"], accountNumber);
                        Agent agent = _agents.FirstOrDefault(a => a.IpAddress == (String)p["@IpAddress"]);
                        if (agent == null)
                            _agents.Add(agent = new Agent { AgentId = _agents.Select(a => a.AgentId).DefaultIfEmpty(0).Max() + 1, IpAddress = (String)p["@IpAddress"] });
                        agent.AccountNumber = accountNumber;
                        agent.DeviceNumber = deviceNumber;
                        agent.LastModified = DateTime.Now;
                        return null;
                    case "GetAgentByIpAddress":
                        return_value = new ResultSet("AgentId", "AccountName", "AccountNumber", "DeviceName", "DeviceNumber", "IpAddress", "_lmod");
                        foreach (Agent a in _agents.Where(a => a.IpAddress == (String)p["@IpAddress"]))
                            return_value.Add(a.AgentId, _accountName(a.AccountNumber), a.AccountNumber, _deviceName(a.DeviceNumber), a.DeviceNumber, a.IpAddress, a.LastModified);
                        return return_value;

                    case "GetCoreAccounts":
                        return_value = new ResultSet("AccountNumber", "AccountName");
                        foreach (var account in _accounts)
                            return_value.Add(account.Key, account.Value);
                        return return_value;
                    case "GetCoreDevices":
                    case "GetCoreDevicesByCoreAccount":
                        return_value = new ResultSet("DeviceNumber", "DeviceName");
                        foreach (var device in _devices.Where(d => !p.ContainsKey("@CoreAccount") || d.Value.Item2 == (Int32)p["@CoreAccount"]))
                            return_value.Add(device.Key, device.Value.Item1);
                        return return_value;

                    case "GetAgentMasterConfiguration":
                        return_value = new ResultSet("AgentCheckInFrequencySeconds", "StaleAgentTimeSeconds");
                        return_value.Add(_agentCheckInFrequencySeconds, _staleAgentTimeSeconds);
                        return return_value;

                    case "SaveReport":
                        _reports.Add(new Report { AgentId = (Int32)p["@AgentId"], CommandName = (String)p["@CommandName"], CommandOutput = (String)p["@CommandOutput"], LastModified = DateTime.Now });
                        return null;
                    case "GetCommands":
                        return _getCommands((Int32)p["@AgentId"]);
                    case "GetAgentLastReportByCommandName":
                        return_value = new ResultSet("CommandOutput", "_lmod");
                        Report last = _reports.Where(r => r.CommandName == (String)p["@CommandName"] && _agents.Any(a => a.AgentId == r.AgentId && a.AccountNumber == (Int32)p["@CoreAccount"] && a.DeviceNumber == (Int32)p["@CoreDevice"]))
                            .LastOrDefault();
                        if (last != null)
                            return_value.Add(last.CommandOutput, last.LastModified);
                        return return_value;

                    default:
                        throw new SqlError(2812, "Could not find stored procedure '" + procedure + "'.");
                }
            }
        }

        /// <summary>
        /// Runs the batch that ReportActiveMailboxCount sends: calls the EXEC'd procedure with the
        /// batch's parameters and applies the XPath of CommandOutput.query('...') to each
        /// CommandOutput, its text nodes joined, under the alias that follows. Parses no other T-SQL.
        /// </summary>
        public ResultSet ExecuteBatch(String batch, Dictionary<String, Object> parameters)
        {
            Match exec = Regex.Match(batch, @"EXEC\s+(\w+)((?:\s*,?\s*@\w+\s*=\s*(?:@\w+|N'[^']*'))*)", RegexOptions.IgnoreCase);
            Match query = Regex.Match(batch, @"CommandOutput\.query\('([^']*)'\)\s+(\w+)", RegexOptions.IgnoreCase);
            if (!exec.Success || !query.Success)
                throw new SqlError(102, "The stand-in runs only an EXEC whose CommandOutput is queried.");

            Dictionary<String, Object> arguments = new Dictionary<String, Object>(StringComparer.OrdinalIgnoreCase);
            // Argument values may be only another parameter or an N'...' literal. SQL Server also
            // accepts numeric and other constants in EXEC, which this pattern does not match.
            foreach (Match argument in Regex.Matches(exec.Groups[2].Value, @"(@\w+)\s*=\s*(?:(@\w+)|N'([^']*)')"))
                arguments[argument.Groups[1].Value] = argument.Groups[2].Success ? parameters[argument.Groups[2].Value] : argument.Groups[3].Value;

            ResultSet return_value = new ResultSet(query.Groups[2].Value);
            foreach (Object[] row in Execute(exec.Groups[1].Value, arguments).Rows)
            {
                XmlDocument document = new XmlDocument();
                try
                {
                    document.LoadXml((String)row[0]);
                }
                catch (XmlException e)
                {
                    throw new SqlError(9400, "XML parsing: " + e.Message);
                }
                // SQL Server's query() returns an xml fragment, while this stub returns only the
                // concatenated text of the selected nodes, so element markup never appears in the
                // column.
                return_value.Add(String.Concat(document.SelectNodes(query.Groups[1].Value).Cast<XmlNode>().Select(node => node.InnerText)));
            }
            return return_value;
        }

        /// <summary>
        /// Each command that is not disabled, has a global schedule and is in scope for the agent:
        /// the device's scope row decides, else the account's, else GloballyEnabled. Times come from
        /// the device's override, else the account's, else the global schedule.
        /// </summary>
        private ResultSet _getCommands(Int32 agentId)
        {
            ResultSet return_value = new ResultSet("Name", "Script", "StartTime", "EndTime", "Frequency", "LastRunTime");
            foreach (Agent agent in _agents.Where(a => a.AgentId == agentId))
            {
                foreach (var command in _commands.Where(c => !c.Value.Disabled && _schedules.ContainsKey(c.Key)))
                {
                    var account = Tuple.Create(command.Key, agent.AccountNumber);
                    var device = Tuple.Create(command.Key, agent.DeviceNumber);
                    Boolean enabled;
                    if (!_deviceScopes.TryGetValue(device, out enabled) && !_accountScopes.TryGetValue(account, out enabled))
                        enabled = _schedules[command.Key].GloballyEnabled;
                    if (!enabled)
                        continue;

                    Schedule schedule;
                    if (!_deviceOverrides.TryGetValue(device, out schedule) && !_accountOverrides.TryGetValue(account, out schedule))
                        schedule = _schedules[command.Key];
                    Object lastRunTime = _reports.Where(r => r.AgentId == agentId && r.CommandName == command.Key).Select(r => (Object)r.LastModified).LastOrDefault();
                    return_value.Add(command.Key, command.Value.Script, schedule.StartTime, schedule.EndTime, schedule.Frequency, lastRunTime);
                }
            }
            return return_value;
        }

        private static Schedule _schedule(Dictionary<String, Object> p, Boolean globallyEnabled)
        {
            return new Schedule { StartTime = (DateTime)p["@StartTime"], EndTime = (DateTime)p["@EndTime"], Frequency = (Int32)p["@Frequency"], GloballyEnabled = globallyEnabled };
        }

        private static Tuple<String, Int32> _key(Dictionary<String, Object> p, String number)
        {
            return Tuple.Create((String)p["@CommandName"], (Int32)p[number]);
        }

        /// <summary>
        /// The rows of a (command name, account or device number) table for one command, by number.
        /// </summary>
        private static List<KeyValuePair<Tuple<String, Int32>, T>> _forCommand<T>(Dictionary<Tuple<String, Int32>, T> table, String commandName)
        {
            return table.Where(item => item.Key.Item1 == commandName).OrderBy(item => item.Key.Item2).ToList();
        }

        private static void _removeScope(Dictionary<Tuple<String, Int32>, Boolean> scopes, Tuple<String, Int32> key, Boolean enabled)
        {
            Boolean current;
            if (scopes.TryGetValue(key, out current) && current == enabled)
                scopes.Remove(key);
        }

        private static void _removeCommand<T>(Dictionary<Tuple<String, Int32>, T> table, String commandName)
        {
            foreach (var item in _forCommand(table, commandName))
                table.Remove(item.Key);
        }

        private String _accountName(Int32 accountNumber)
        {
            String return_value;
            return _accounts.TryGetValue(accountNumber, out return_value) ? return_value : null;
        }

        private String _deviceName(Int32 deviceNumber)
        {
            Tuple<String, Int32> return_value;
            return _devices.TryGetValue(deviceNumber, out return_value) ? return_value.Item1 : null;
        }
    }
}

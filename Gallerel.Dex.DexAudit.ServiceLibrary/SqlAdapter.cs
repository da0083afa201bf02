/*
 * Maps the library's data classes to stored procedures in a SQL Server database, with one public
 * method per procedure and one SqlConnection owned by the instance and shared by all of them.
 * Writes go through _executeQuery and most reads through _fillDataTable; both open the connection
 * just before running and close it afterwards, also on error, so every call expects it closed on
 * entry and two overlapping calls on one instance would both try to open it. Single-row lookups
 * throw a DexAuditException subclass when no row comes back, while list reads return an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace Gallerel.Dex.DexAudit.ServiceLibrary
{
    public class SqlAdapter
    {
        /// <summary>
        /// Shared by every method; each call opens and closes it itself, so it stays closed between
        /// calls.
        /// </summary>
        private SqlConnection _connection = new SqlConnection();
        /// <summary>
        /// Timeout in seconds, applied only by _fillDataTable and only when above zero; zero, the
        /// constructor default, keeps the command's own default. _executeQuery and GetCommands do
        /// not apply it.
        /// </summary>
        public int CommandTimeout { get; set; }

        /// <summary>
        /// Reads and writes the shared connection's string directly; SqlConnection refuses a new
        /// string while it is open, so set it only between calls.
        /// </summary>
        public string ConnectionString
        {
            get { return this._connection.ConnectionString; }
            set { this._connection.ConnectionString = value; }
        }

        /// <summary>
        /// Only stores the settings; no connection is opened until a method runs.
        /// </summary>
        public SqlAdapter(string connectionString, int commandTimeout = 0)
        {
            this.ConnectionString = connectionString;
            this.CommandTimeout = commandTimeout;
        }

        /// <summary>
        /// Removes the named command; any database error reaches the caller after the connection is
        /// closed.
        /// </summary>
        public void DeleteAdminCommand(string commandName)
        {
            SqlCommand cmd = new SqlCommand("DeleteAdminCommand", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@CommandName", commandName);

            _executeQuery(cmd);
        }

        /// <summary>
        /// Builds the agent from the first matching row only, filling account, device and the _lmod
        /// time. With no row it throws AgentNotRegisteredException. A DBNull in a numeric or date
        /// column makes Convert throw InvalidCastException, while DBNull text columns become empty
        /// strings.
        /// </summary>
        public Agent GetAgentByIpAddress(String ipAddress)
        {
            SqlCommand cmd = new SqlCommand("GetAgentByIpAddress", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@IpAddress", ipAddress));

            DataTable dt = this._fillDataTable(cmd);

            if (dt.Rows.Count > 0)
            {
                return new Agent
                {
                    Id = Convert.ToInt32(dt.Rows[0]["AgentId"]),
                    CoreAccount = new CoreAccount
                    {
                        AccountName = dt.Rows[0]["AccountName"].ToString(),
                        AccountNumber = Convert.ToInt32(dt.Rows[0]["AccountNumber"])
                    },
                    CoreDevice = new CoreDevice
                    {
                        DeviceName = dt.Rows[0]["DeviceName"].ToString(),
                        DeviceNumber = Convert.ToInt32(dt.Rows[0]["DeviceNumber"]),
                        IpAddress = dt.Rows[0]["IpAddress"].ToString()
                    },
                    LastModified = Convert.ToDateTime(dt.Rows[0]["_lmod"])
                };
            }
            else
            {
                throw new AgentNotRegisteredException();
            }
        }

        /// <summary>
        /// Reads both settings from the first row; with no row, Rows[0] throws
        /// IndexOutOfRangeException rather than a DexAuditException.
        /// </summary>
        public AgentMasterConfiguration GetAgentMasterConfiguration()
        {
            SqlCommand cmd = new SqlCommand("GetAgentMasterConfiguration", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;

            DataTable dt = this._fillDataTable(cmd);

            return new AgentMasterConfiguration
            {
                AgentCheckInFrequencySeconds = Convert.ToInt32(dt.Rows[0]["AgentCheckInFrequencySeconds"]),
                StaleAgentTimeSeconds = Convert.ToInt32(dt.Rows[0]["StaleAgentTimeSeconds"])
            };
        }

        /// <summary>
        /// Returns the commands for one agent through a data reader instead of _fillDataTable, so
        /// CommandTimeout is not applied. The agent must be non-null because its Id is read before
        /// any database call.
        /// </summary>
        public List<Command> GetCommands(Agent agent)
        {
            SqlCommand cmd = new SqlCommand("GetCommands",this._connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@AgentId", agent.Id);

            List<Command> return_value = new List<Command>();

            try
            {
                this._connection.Open();

                SqlDataReader rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    Command c = new Command
                    {
                        Name = rdr["Name"].ToString(),
                        Script = rdr["Script"].ToString(),
                        // set Start and End times to today's date with the time specified.
                        StartTime = Convert.ToDateTime(rdr["StartTime"]),
                        EndTime = Convert.ToDateTime(rdr["EndTime"]),
                        FrequencyInSeconds = Convert.ToInt32(rdr["Frequency"])
                    };

                    // Only the time of day survives: a stored StartTime at 22:30 becomes today at
                    // 22:30 local time, whatever its stored date. EndTime moves the same way, so a
                    // stored window from 22:00 to 02:00 ends up with EndTime before StartTime on
                    // the same day.
                    c.StartTime = DateTime.Today.AddTicks(c.StartTime.TimeOfDay.Ticks);
                    c.EndTime = DateTime.Today.AddTicks(c.EndTime.TimeOfDay.Ticks);
                    // A NULL LastRunTime becomes DateTime.MinValue instead of failing the
                    // conversion, so a command never run compares as earlier than any real time.
                    c.LastRunTime = (rdr["LastRunTime"].GetType() == typeof(System.DBNull)) ? DateTime.MinValue : Convert.ToDateTime(rdr["LastRunTime"]);

                    return_value.Add(c);
                }

                // Closing the connection also ends the reader.
                this._connection.Close();
            }
            catch (System.Data.SqlClient.SqlException)
            {
                // A database error stops here: the method returns the rows read before it,
                // possibly none, so the caller sees the same result as a short or empty list.
                this._connection.Close();
            }
            catch (Exception)
            {
                // Any other error, such as a null StartTime or Frequency, still reaches the
                // caller, but the shared connection is closed first.
                this._connection.Close();
                throw;
            }

            return return_value;
        }

        /// <summary>
        /// Sends the agent's details, then reads the agent back by IP address, so the returned
        /// object carries the id and _lmod as stored rather than the values passed in. If no row
        /// then matches that address, AgentNotRegisteredException is thrown.
        /// </summary>
        public Agent RegisterAgent(Agent agent)
        {
            SqlCommand cmd = new SqlCommand("RegisterAgent", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;

            // CoreAccount and CoreDevice must both be non-null, or a NullReferenceException occurs
            // before the database is reached.
            cmd.Parameters.AddWithValue("@AgentId", agent.Id);
            cmd.Parameters.AddWithValue("@CoreAccountNumber", agent.CoreAccount.AccountNumber);
            cmd.Parameters.AddWithValue("@CoreAccountName", agent.CoreAccount.AccountName);
            cmd.Parameters.AddWithValue("@CoreDeviceName", agent.CoreDevice.DeviceName);
            cmd.Parameters.AddWithValue("@CoreDeviceNumber", agent.CoreDevice.DeviceNumber);
            cmd.Parameters.AddWithValue("@IpAddress", agent.CoreDevice.IpAddress);


            this._executeQuery(cmd);

            return this.GetAgentByIpAddress(agent.CoreDevice.IpAddress);
        }

        /// <summary>
        /// Sends name, script and disabled flag only; LastModified is not sent, and GetAdminCommand
        /// reads it back from _lmod.
        /// </summary>
        public void SaveAdminCommand(AdminCommand command)
        {
            SqlCommand cmd = new SqlCommand("SaveAdminCommand", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@CommandName", command.Name);
            cmd.Parameters.AddWithValue("@CommandScript", command.Script);
            cmd.Parameters.AddWithValue("@CommandDisabled", command.IsDisabled);

            _executeQuery(cmd);
        }

        public void SaveAdminSchedule(AdminSchedule adminSchedule)
        {
            SqlCommand cmd = new SqlCommand("SaveAdminSchedule", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@CommandName",adminSchedule.CommandName);
            cmd.Parameters.AddWithValue("@StartTime",adminSchedule.StartTime);
            cmd.Parameters.AddWithValue("@EndTime", adminSchedule.EndTime);
            cmd.Parameters.AddWithValue("@Frequency", adminSchedule.FrequencySeconds);
            cmd.Parameters.AddWithValue("@GloballyEnabled", adminSchedule.Enabled);

            _executeQuery(cmd);
        }

        /// <summary>
        /// Only agent id, command name and output are passed; Report.Id is not sent.
        /// </summary>
        public void SaveReport(Report report)
        {
            SqlCommand cmd = new SqlCommand("SaveReport", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@AgentId", report.AgentId);
            cmd.Parameters.AddWithValue("@CommandName", report.CommandName);
            cmd.Parameters.AddWithValue("@CommandOutput", report.CommandOutput);

            _executeQuery(cmd);
        }

        public void DeleteAdminCommandScopeCoreAccount(string commandName, int coreAccount,bool enabled)
        {
            SqlCommand cmd = new SqlCommand("DeleteAdminCommandScopeCoreAccount", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@CommandName", commandName);
            cmd.Parameters.AddWithValue("@CoreAccount", coreAccount);
            cmd.Parameters.AddWithValue("@AccountEnabled", enabled);

            _executeQuery(cmd);
        }

        public void DeleteAdminCommandScopeCoreDevice(string commandName, int coreDevice, bool enabled)
        {
            SqlCommand cmd = new SqlCommand("DeleteAdminCommandScopeCoreDevice", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@CommandName", commandName);
            cmd.Parameters.AddWithValue("@CoreDevice", coreDevice);
            cmd.Parameters.AddWithValue("@DeviceEnabled", enabled);

            _executeQuery(cmd);
        }

        /// <summary>
        /// Removes one account's schedule for the command, keyed by command name and account
        /// number.
        /// </summary>
        public void DeleteAdminScheduleOverrideCoreAccount(string commandName, int coreAccount)
        {
            SqlCommand cmd = new SqlCommand("DeleteAdminScheduleOverrideCoreAccount", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@CommandName", commandName);
            cmd.Parameters.AddWithValue("@CoreAccount", coreAccount);

            _executeQuery(cmd);
        }

        /// <summary>
        /// Device counterpart, keyed by command name and device number.
        /// </summary>
        public void DeleteAdminScheduleOverrideCoreDevice(string commandName, int coreDevice)
        {
            SqlCommand cmd = new SqlCommand("DeleteAdminScheduleOverrideCoreDevice", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@CommandName", commandName);
            cmd.Parameters.AddWithValue("@CoreDevice", coreDevice);

            _executeQuery(cmd);
        }

        /// <summary>
        /// Builds the command from the first row, taking Name from the argument rather than the
        /// row. With no row it throws CommandNotFoundException naming the command; a DBNull _lmod
        /// or _disabled makes Convert throw InvalidCastException.
        /// </summary>
        public AdminCommand GetAdminCommand(string commandName)
        {
            SqlCommand cmd = new SqlCommand("GetAdminCommand", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@CommandName", commandName);

            DataTable dt = _fillDataTable(cmd);

            if (dt.Rows.Count > 0)
            {
                return new AdminCommand
                {
                    Name = commandName,
                    Script = dt.Rows[0]["Script"].ToString(),
                    LastModified = Convert.ToDateTime(dt.Rows[0]["_lmod"]),
                    IsDisabled = Convert.ToBoolean(dt.Rows[0]["_disabled"])
                };
            }
            else
            {
                throw new CommandNotFoundException("Command not found: " + commandName);
            }
        }

        /// <summary>
        /// One AdminCommand per row in result order; no rows give an empty list.
        /// </summary>
        public List<AdminCommand> GetAdminCommands()
        {
            SqlCommand cmd = new SqlCommand("GetAdminCommands", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;

            DataTable dt = _fillDataTable(cmd);

            List<AdminCommand> return_value = new List<AdminCommand>();

            foreach (DataRow row in dt.Rows)
            {
                return_value.Add(new AdminCommand
                {
                    Name = row["Name"].ToString(),
                    Script = row["Script"].ToString(),
                    LastModified = Convert.ToDateTime(row["_lmod"]),
                    IsDisabled = Convert.ToBoolean(row["_disabled"])
                });
            }

            return return_value;
        }
            
        /// <summary>
        /// Lists the accounts recorded for the command under the given enabled flag; an empty
        /// result gives an empty list.
        /// </summary>
        public List<CoreAccount> GetAdminCommandScopeCoreAccounts(string commandName, Boolean enabled)
        {
            SqlCommand cmd = new SqlCommand("GetAdminCommandScopeCoreAccounts", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@CommandName", commandName);
            cmd.Parameters.AddWithValue("@AccountEnabled", enabled);

            DataTable dt = _fillDataTable(cmd);

            List<CoreAccount> return_value = new List<CoreAccount>();

            foreach (DataRow row in dt.Rows)
            {
                return_value.Add(new CoreAccount
                {
                    AccountName = row["AccountName"].ToString(),
                    AccountNumber = Convert.ToInt32(row["AccountNumber"])
                });
            }

            return return_value;
        }

        /// <summary>
        /// Lists the devices recorded for the command under the given flag; IpAddress is left null.
        /// </summary>
        public List<CoreDevice> GetAdminCommandScopeCoreDevices(string commandName, bool enabled)
        {
            SqlCommand cmd = new SqlCommand("GetAdminCommandScopeCoreDevices", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@CommandName", commandName);
            cmd.Parameters.AddWithValue("@DeviceEnabled", enabled);

            DataTable dt = _fillDataTable(cmd);

            List<CoreDevice> return_value = new List<CoreDevice>();

            foreach (DataRow row in dt.Rows)
            {
                return_value.Add(new CoreDevice
                {
                    DeviceName = row["DeviceName"].ToString(),
                    DeviceNumber = Convert.ToInt32(row["DeviceNumber"])
                });
            }

            return return_value;
        }

        /// <summary>
        /// Reads the first schedule row and keeps its full date and time values, unlike
        /// GetCommands. With no row it throws ScheduleNotFoundException naming the command.
        /// </summary>
        public AdminSchedule GetAdminSchedule(string commandName)
        {
            SqlCommand cmd = new SqlCommand("GetAdminSchedule", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@CommandName", commandName);

            DataTable dt = this._fillDataTable(cmd);

            if(dt.Rows.Count > 0)
            {
                return new AdminSchedule
                {
                    CommandName = commandName,
                    StartTime = Convert.ToDateTime(dt.Rows[0]["StartTime"]),
                    EndTime = Convert.ToDateTime(dt.Rows[0]["EndTime"]),
                    FrequencySeconds = Convert.ToInt32(dt.Rows[0]["Frequency"]),
                    Enabled = Convert.ToBoolean(dt.Rows[0]["GloballyEnabled"])
                };
            }
            else
            {
                throw new ScheduleNotFoundException("Schedule not found for command: " + commandName);
            }
        }

        /// <summary>
        /// Builds one entry per row; the account number comes from the CoreAccount column and
        /// CommandName from the argument. No rows give an empty list.
        /// </summary>
        public List<AdminScheduleOverrideCoreAccount> GetAdminScheduleOverrideCoreAccounts(string commandName)
        {
            SqlCommand cmd = new SqlCommand("GetAdminScheduleOverrideCoreAccounts", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@CommandName", commandName);

            DataTable dt = _fillDataTable(cmd);

            List<AdminScheduleOverrideCoreAccount> return_value = new List<AdminScheduleOverrideCoreAccount>();

            foreach(DataRow row in dt.Rows)
            {
                return_value.Add(new AdminScheduleOverrideCoreAccount
                {
                    CommandName = commandName,
                    CoreAccount = new CoreAccount { 
                            AccountNumber = Convert.ToInt32(row["CoreAccount"]), 
                            AccountName = row["AccountName"].ToString()
                    },
                    StartTime = Convert.ToDateTime(row["StartTime"]),
                    EndTime = Convert.ToDateTime(row["EndTime"]),
                    FrequencySeconds = Convert.ToInt32(row["Frequency"])    
                });
            }

            return return_value;
        }

        /// <summary>
        /// Device counterpart, with the number from the CoreDevice column; IpAddress is left null.
        /// </summary>
        public List<AdminScheduleOverrideCoreDevice> GetAdminScheduleOverrideCoreDevices(string commandName)
        {
            SqlCommand cmd = new SqlCommand("GetAdminScheduleOverrideCoreDevices", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@CommandName", commandName);

            DataTable dt = _fillDataTable(cmd);

            List<AdminScheduleOverrideCoreDevice> return_value = new List<AdminScheduleOverrideCoreDevice>();

            foreach (DataRow row in dt.Rows)
            {
                return_value.Add(new AdminScheduleOverrideCoreDevice
                {
                    CommandName = commandName,
                    CoreDevice = new CoreDevice { 
                            DeviceNumber = Convert.ToInt32(row["CoreDevice"]), 
                            DeviceName = row["DeviceName"].ToString()
                    },
                    StartTime = Convert.ToDateTime(row["StartTime"]),
                    EndTime = Convert.ToDateTime(row["EndTime"]),
                    FrequencySeconds = Convert.ToInt32(row["Frequency"])
                });
            }

            return return_value;
        }

        public void SaveAdminCommandScopeCoreAccount(string commandName, int accountNumber, bool enabled)
        {

            SqlCommand cmd = new SqlCommand("SaveAdminCommandScopeCoreAccount", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@CommandName", commandName);
            cmd.Parameters.AddWithValue("@CoreAccount", accountNumber);
            cmd.Parameters.AddWithValue("@AccountEnabled", enabled);

            _executeQuery(cmd);
        }

        public void SaveAdminCommandScopeCoreDevice(string commandName, int deviceNumber, bool enabled)
        {

            SqlCommand cmd = new SqlCommand("SaveAdminCommandScopeCoreDevice", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@CommandName", commandName);
            cmd.Parameters.AddWithValue("@CoreDevice", deviceNumber);
            cmd.Parameters.AddWithValue("@DeviceEnabled", enabled);

            _executeQuery(cmd);
        }

        /// <summary>
        /// Only CoreAccount.AccountNumber is sent, so CoreAccount must be non-null and its name is
        /// ignored.
        /// </summary>
        public void SaveAdminScheduleOverrideCoreAccount(AdminScheduleOverrideCoreAccount scheduleOverride)
        {
            SqlCommand cmd = new SqlCommand("SaveAdminScheduleOverrideCoreAccount", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@CommandName", scheduleOverride.CommandName);
            cmd.Parameters.AddWithValue("@CoreAccount", scheduleOverride.CoreAccount.AccountNumber);
            cmd.Parameters.AddWithValue("@StartTime", scheduleOverride.StartTime);
            cmd.Parameters.AddWithValue("@EndTime", scheduleOverride.EndTime);
            cmd.Parameters.AddWithValue("@Frequency", scheduleOverride.FrequencySeconds);

            _executeQuery(cmd);
        }

        /// <summary>
        /// Only CoreDevice.DeviceNumber is sent, so CoreDevice must be non-null and its name is
        /// ignored.
        /// </summary>
        public void SaveAdminScheduleOverrideCoreDevice(AdminScheduleOverrideCoreDevice scheduleOverride)
        {
            SqlCommand cmd = new SqlCommand("SaveAdminScheduleOverrideCoreDevice", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@CommandName", scheduleOverride.CommandName);
            cmd.Parameters.AddWithValue("@CoreDevice", scheduleOverride.CoreDevice.DeviceNumber);
            cmd.Parameters.AddWithValue("@StartTime", scheduleOverride.StartTime);
            cmd.Parameters.AddWithValue("@EndTime", scheduleOverride.EndTime);
            cmd.Parameters.AddWithValue("@Frequency", scheduleOverride.FrequencySeconds);

            _executeQuery(cmd);
        }

        /// <summary>
        /// Lists every core account; no rows give an empty list.
        /// </summary>
        public List<CoreAccount> GetCoreAccounts()
        {
            SqlCommand cmd = new SqlCommand("GetCoreAccounts", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;

            DataTable dt = _fillDataTable(cmd);

            List<CoreAccount> return_value = new List<CoreAccount>();

            foreach(DataRow row in dt.Rows)
            {
                return_value.Add(new CoreAccount
                {
                    AccountNumber = Convert.ToInt32(row["AccountNumber"]),
                    AccountName = row["AccountName"].ToString()
                });
            }

            return return_value;
        }

        /// <summary>
        /// Lists every core device, with IpAddress left null.
        /// </summary>
        public List<CoreDevice> GetCoreDevices()
        {
            SqlCommand cmd = new SqlCommand("GetCoreDevices", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;

            DataTable dt = _fillDataTable(cmd);

            List<CoreDevice> return_value = new List<CoreDevice>();

            foreach(DataRow row in dt.Rows)
            {
                return_value.Add(new CoreDevice
                {
                    DeviceNumber = Convert.ToInt32(row["DeviceNumber"]),
                    DeviceName = row["DeviceName"].ToString()
                });
            }

            return return_value;
        }

        /// <summary>
        /// Lists the devices of one account number, with IpAddress left null.
        /// </summary>
        public List<CoreDevice> GetCoreDevicesByCoreAccount(int accountNumber)
        {
            SqlCommand cmd = new SqlCommand("GetCoreDevicesByCoreAccount", this._connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@CoreAccount", accountNumber);

            DataTable dt = _fillDataTable(cmd);

            List<CoreDevice> return_value = new List<CoreDevice>();

            foreach(DataRow row in dt.Rows)
            {
                return_value.Add(new CoreDevice
                {
                    DeviceNumber = Convert.ToInt32(row["DeviceNumber"]),
                    DeviceName = row["DeviceName"].ToString()
                });
            }

            return return_value;
        }

        /// <summary>
        /// Returns the active mailbox count for one account and device from the report that
        /// GetAgentLastReportByCommandName returns for the GetActiveMailboxCount command. A text
        /// batch, not a single procedure call, stores that procedure's rows in a table variable,
        /// then selects the text of every Property element in each stored XML output.
        /// </summary>
        public Int32 ReportActiveMailboxCount(Int32 coreAccount, Int32 coreDevice)
        {
            String sql = @"DECLARE @tempTable table(CommandOutput xml, _lmod datetime);

				  INSERT INTO @tempTable
					  EXEC GetAgentLastReportByCommandName
						  @CoreAccount = @CoreAccountX,
						  @CoreDevice = @CoreDeviceX,
						  @CommandName = N'GetActiveMailboxCount';

				  SELECT CommandOutput.query('//Property/text()') ActiveMailboxCount FROM @tempTable; ";

            // No CommandType is set, so the batch runs as text; @CoreAccountX and @CoreDeviceX are
            // its own parameters, handed on to the procedure's @CoreAccount and @CoreDevice.
            SqlCommand cmd = new SqlCommand(sql, this._connection);

            cmd.Parameters.AddWithValue("@CoreAccountX", coreAccount);
            cmd.Parameters.AddWithValue("@CoreDeviceX", coreDevice);

            DataTable dt = _fillDataTable(cmd);

            // Only the first row is used. Its value must parse as an Int32, such as "42", or
            // Convert.ToInt32 throws instead; only an empty result gives MissingReportException.
            if (dt.Rows.Count > 0)
            {
                return Convert.ToInt32(dt.Rows[0]["ActiveMailboxCount"]);
            }
            else
            {
                throw new MissingReportException("ReportActiveMailboxCount not found for CORE account " + coreAccount.ToString() + ", device " + coreDevice.ToString() + ".");
            }
        }

        /// <summary>
        /// Opens the shared connection, runs the command, closes it and returns the affected-row
        /// count, which every caller here discards. On any error the connection is closed before
        /// rethrowing, so the next call finds it closed. CommandTimeout is not applied.
        /// </summary>
        private int _executeQuery(SqlCommand cmd)
        {
            int return_value = 0;

            try
            {
                this._connection.Open();
                return_value = cmd.ExecuteNonQuery();

                this._connection.Close();

                return return_value;
            }
            catch (Exception)
            {
                this._connection.Close();
                throw;
            }

        }

        /// <summary>
        /// Fills a new table from the command. The connection is opened here rather than left to
        /// Fill, and closed again on success or error so the next call can open it.
        /// </summary>
        private DataTable _fillDataTable(SqlCommand cmd)
        {
            try
            {
                DataTable dt = new DataTable();

                SqlDataAdapter sda = new SqlDataAdapter(cmd);
                // SelectCommand is cmd itself. With CommandTimeout 120 the command waits up to 120
                // seconds; with 0 it keeps SqlCommand's default of 30 seconds.
                sda.SelectCommand.CommandTimeout = (CommandTimeout > 0) ? CommandTimeout : sda.SelectCommand.CommandTimeout; 

                this._connection.Open();
                sda.Fill(dt);
                this._connection.Close();

                return dt;
            }
            catch (Exception)
            {
                this._connection.Close();
                throw;
            }
        }
    }
}

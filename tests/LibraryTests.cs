/*
 * Tests for the shared helpers, the log writer and the Exchange management session.
 * ExtensionsTests covers the object serialization round trip, selected-item filtering on a web
 * list and device-name shortening. LoggingTests checks that one log call writes the same line to
 * the console and to a fixed log file, and that it fails when the file cannot be opened.
 * EmsSessionTests runs scripts through a local session and checks both the thrown error and the
 * returned output.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using System.Web.UI.WebControls;
using Gallerel.Dex.DexAudit.ServiceLibrary;
using Gallerel.Dex.EmsProxy;
using Xunit;

namespace Gallerel.Dex.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void SerializeObjectThenDeserializeObjectGivesAnEqualObject()
        {
            AdminSchedule schedule = new AdminSchedule { CommandName = "count", StartTime = new DateTime(2020, 1, 2, 3, 4, 5), EndTime = new DateTime(2020, 1, 2, 6, 0, 0), FrequencySeconds = 60, Enabled = true };

            AdminSchedule copy = (AdminSchedule)schedule.SerializeObject().DeserializeObject(typeof(AdminSchedule));

            // Comparing the serialized forms checks that every serialized property survives the
            // round trip, not just the two asserted below.
            Assert.Equal(schedule.SerializeObject(), copy.SerializeObject());
            Assert.Equal("count", copy.CommandName);
            Assert.Equal(schedule.StartTime, copy.StartTime);
        }

        [Fact]
        public void GetSelectedItemsReturnsOnlyTheSelectedItems()
        {
            ListItemCollection items = new ListItemCollection();
            items.Add(new ListItem("a") { Selected = true });
            items.Add(new ListItem("b"));
            items.Add(new ListItem("c") { Selected = true });

            Assert.Equal(new[] { "a", "c" }, items.GetSelectedItems().Select(item => item.Text));
        }

        [Theory]
        [InlineData("ab-host01.local", "host01")]
        [InlineData("host01", "host01")]
        [InlineData("ab-averyveryverylonghostname.local", "averyveryver")]
        [InlineData("host01.my-domain.local", "host01")]
        [InlineData("averyverylonghost-01.local", "01")]
        public void ToShortDeviceNameKeepsThePartBetweenDashAndDotUnderTheCap(String deviceName, String expected)
        {
            Assert.Equal(expected, deviceName.ToShortDeviceName());
        }
    }

    public class LoggingTests
    {
        [Fact]
        public void LogWritesTheTimestampedMessageToConsoleAndLogFile()
        {
            String logFile = @"C:\Program Files\Gallerel\DexAudit\DexAudit.log";
            // The file is deleted first so that ReadAllText below sees only this call's line.
            File.Delete(logFile);
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            // Console output is redirected so the written line can be compared with the file; the
            // finally block restores the real writer even if Log throws.
            Console.SetOut(captured);
            try
            {
                Logging.Log("agent checked in");
            }
            finally
            {
                Console.SetOut(console);
            }

            // The expected line is a timestamp, " UTC: ", the message and a CRLF.
            Assert.Matches(@"^.+ UTC: agent checked in\r\n$", captured.ToString());
            Assert.Equal(captured.ToString(), File.ReadAllText(logFile));

            // A folder where the log file should be: the file cannot be opened.
            File.Delete(logFile);
            Directory.CreateDirectory(logFile);
            try
            {
                // Log runs in a task so that its exception comes back wrapped in an
                // AggregateException from Wait. If the call were still running after ten seconds,
                // Wait would return false without throwing and the assertion would fail.
                Task log = Task.Run(() => Logging.Log("agent checked in"));
                Assert.Throws<AggregateException>(() => log.Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                Directory.Delete(logFile);
            }
        }
    }

    public class EmsSessionTests
    {
        [Fact]
        public void RunUserScriptReturnsTheScriptsOutput()
        {
            EmsSession session = new EmsSession("localhost");
            // A script that throws surfaces as a RuntimeException from RunUserScript.
            Assert.Throws<RuntimeException>(() => session.RunUserScript("throw 'no mailbox database'"));

            // Each output object is compared through ToString, so 1..3 doubled gives "2", "4",
            // "6".
            Assert.Equal(new[] { "2", "4", "6" }, session.RunUserScript("1..3 | % { $_ * 2 }").Select(line => line.ToString()));
        }
    }
}

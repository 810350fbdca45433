/*
 * Runs the host end to end through its Main. Each test points the stubs at its own folders through
 * environment variables: RAPI_DEVICE for the phone, RDO_PROFILE for the Outlook profile,
 * MONO_EVENTLOG_TYPE for the event log, plus APPDATA. Dialogs the program opens are handled by
 * onDialog, which finds the form and clicks buttons on it or closes it. Results are read back from
 * the profile's item files, from the database through the OleDb stub, from the event log files and
 * from the registry. Parallel runs are off because the tests share environment variables, the
 * current directory and the registry across the process.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Redemption;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CallArchiverHost.Tests
{
    // Each test gets its own APPDATA, phone, Outlook profile and event log, and a registry
    // without the program's keys; the program runs from the test's output folder.
    public class JobTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets a fresh folder.
        /// </summary>
        string m_dir = Path.Combine(Path.GetTempPath(), "cah-" + Guid.NewGuid().ToString("N"));
        string m_phone, m_profile, m_log;

        static JobTests()
        {
            // A fresh folder for Mono's file-based registry, made once for the whole class; each
            // test then deletes the program's key instead of making a new registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "cah-registry-" + Guid.NewGuid().ToString("N")));
        }

        public JobTests()
        {
            m_phone = Path.Combine(m_dir, "phone");
            m_profile = Path.Combine(m_dir, "profile");
            m_log = Path.Combine(m_dir, "log");
            Directory.CreateDirectory(m_phone);
            Directory.CreateDirectory(Path.Combine(m_profile, "Personal Folders"));
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(m_dir, "appdata"));
            Environment.SetEnvironmentVariable("RAPI_DEVICE", m_phone);
            Environment.SetEnvironmentVariable("RDO_PROFILE", m_profile);
            // Mono's local event log type writes entries as files under m_log, which eventLog
            // reads back.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + m_log);
            // false: a key that is not there, as in a fresh registry, is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(Program.APPREGKEY, false);
            // Relative paths, such as agent/agent.conf below, are resolved against the test
            // executable's folder.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Application.ExecutablePath));
            // A leftover agent.conf from an earlier test would hide whether this run wrote one;
            // ExpiredTrialStopsTheSync checks that none appears.
            File.Delete(Path.Combine("agent", "agent.conf"));
        }

        static void main(params string[] args)
        {
            // Main is not public, so it is found by reflection, and args is passed as its single
            // string[] argument; main() with no arguments passes an empty array.
            typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
        }

        // Runs act on the first visible form that which picks, once, while the test's next call runs.
        static void onDialog(Func<Form, bool> which, Action<Form> act)
        {
            // A Windows Forms timer ticks on the thread of the message loop, so act can touch the
            // form directly. It only ticks while a loop is running, such as that of a modal
            // dialog.
            Timer timer = new Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                // Checks every 200 ms until a matching visible form appears. Stopping before act
                // keeps act from running a second time when act itself pumps messages, for example
                // through a nested message box.
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && which(f));
                if (form == null)
                    return;
                timer.Stop();
                act(form);
            };
            timer.Start();
        }

        string eventLog()
        {
            if (!Directory.Exists(m_log))
                return "";
            // NUL characters in the log files become spaces so that Assert.Contains sees plain
            // text.
            return string.Join("\n", Directory.GetFiles(m_log, "*.log", SearchOption.AllDirectories).Select(f => File.ReadAllText(f).Replace("\0", " ")));
        }

        static void writePhone(string phone, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(phone, "phone.txt"), lines, Encoding.UTF8);
        }

        string[] items(string folder)
        {
            // Sorting by file name follows the stub's numbered save order while a folder holds
            // fewer than ten items.
            return Directory.GetFiles(Path.Combine(m_profile, "Personal Folders", folder), "*.item.txt").OrderBy(f => f).Select(File.ReadAllText).ToArray();
        }

        static int count(string select)
        {
            // The database is the one named by the program's own datasource setting. For COUNT(*)
            // the stub returns an int row count, so the cast holds.
            OleDbConnection conn = new OleDbConnection("Data Source=" + Program.ReadConfig()["datasource"]);
            conn.Open();
            OleDbCommand cmd = conn.CreateCommand();
            cmd.CommandText = select;
            return (int)cmd.ExecuteScalar();
        }

        [Fact]
        public void InstallAndUninstallListTheProgramForAutostart()
        {
            // install must leave a trial key and list the executable under the autostart key.
            // Values are compared rather than names, since AgentComms names each value after the
            // file.
            main("install");
            Assert.Equal(Register.KeyStatus.Trial, Register.IsRegistered(Register.LoadRegKey("MobileArchiver")));
            RegistryKey autostart = Registry.LocalMachine.OpenSubKey(agentcomms.AgentComms.AUTOSTARTKEY);
            Assert.Contains(Application.ExecutablePath, autostart.GetValueNames().Select(n => autostart.GetValue(n)));

            main("uninstall");
            // The autostart key itself must still exist after uninstall; only the program's value
            // is removed.
            autostart = Registry.LocalMachine.OpenSubKey(agentcomms.AgentComms.AUTOSTARTKEY);
            Assert.DoesNotContain(Application.ExecutablePath, autostart.GetValueNames().Select(n => autostart.GetValue(n)));
        }

        [Fact]
        public void SyncWithoutPhoneStopsBeforeOutlook()
        {
            // Points RAPI_DEVICE at a folder that is never created, so the RAPI stub reports no
            // device.
            Environment.SetEnvironmentVariable("RAPI_DEVICE", Path.Combine(m_dir, "nophone"));
            // Closes the splash screen if main shows one, so the run can go on.
            onDialog(f => f is SplashScreen, f => f.Close());
            main();
            Assert.Contains("Device not connected", eventLog());
            // An empty Personal Folders shows that no archive folder was created.
            Assert.Empty(Directory.GetDirectories(Path.Combine(m_profile, "Personal Folders")));
        }

        [Fact]
        public void SyncFilesEveryNewCallAndMessageOnce()
        {
            // 150 characters, so the subject must be the first 100 followed by "...".
            string body = new string('x', 150);
            // Tab-separated records as the agent stub reads them. The number line comes first. A
            // call has its type, number, name, start, end and a flag. An sms_in has its time,
            // number, name and body. An sms_sent has its time and body, then number and name
            // pairs.
            writePhone(m_phone,
                "number\t+100",
                "call\tIncoming\t+201\tAnn\t2025-12-31 10:00:00\t2025-12-31 10:05:00\tFalse",
                "call\tMissed\t+202\tBen\t2026-01-02 11:00:00\t2026-01-02 11:00:00\tFalse",
                "call\tOutgoing\t+203\tCid\t2026-01-03 09:00:00\t2026-01-03 09:01:00\tTrue",
                "sms_in\t2026-01-04 08:00:00\t+201\tAnn\t" + body,
                "sms_sent\t2026-01-04 09:00:00\tsee you\t+202\tBen\t+204\tDoe, Jo");
            onDialog(f => f is SplashScreen, f => f.Close());
            main();

            string[] inbound = items("Inbound Calls");
            // Incoming and missed calls both go to Inbound Calls, oldest first: Ann's on
            // 2025-12-31, then Ben's.
            Assert.Equal(2, inbound.Length);
            Assert.Contains("Categories: Incoming\nSubject: Incoming call from \"Ann\" <+201>", inbound[0]);
            Assert.Contains("Categories: Missed\nSubject: Missed call from \"Ben\" <+202>", inbound[1]);
            Assert.Single(items("Outbound Calls"));
            Assert.Contains("Subject: " + body.Substring(0, 100) + "...\n", items("Inbound SMS").Single());
            Assert.Contains("SentOnBehalfOfName: \"Ann\" <+201>\nSenderName: Ann\nSenderEmailAddress: +201\n", items("Inbound SMS").Single());
            string sent = items("Outbound SMS").Single();
            Assert.Contains("\"Ben\" <+202>", sent);
            Assert.Contains("\"Doe, Jo\" <+204>", sent);
            Assert.Equal(3, count("SELECT COUNT(*) FROM calllog"));
            Assert.Equal(2, count("SELECT COUNT(*) FROM smslog"));
            // to_name joins the recipients' names, each followed by a comma, with a comma inside a
            // name doubled: Ben and "Doe, Jo" give 'Ben,Doe,, Jo,'.
            Assert.Equal(1, count("SELECT COUNT(*) FROM smslog WHERE to_name='Ben,Doe,, Jo,'"));

            // Adds one inbound message dated after all the others; the second run must file only
            // that one.
            File.AppendAllText(Path.Combine(m_phone, "phone.txt"), "sms_in\t2026-01-05 08:00:00\t+205\tEve\tnew one\n");
            onDialog(f => f is SplashScreen, f => f.Close());
            main();
            Assert.Equal(2, items("Inbound SMS").Length);
            Assert.Contains("Subject: new one", items("Inbound SMS")[1]);
            // The second run logs the start of the newest call filed in the first run as its cdr
            // cut-off, so older calls are not filed again.
            Assert.Contains("cdr date " + new DateTime(2026, 1, 3, 9, 0, 0), eventLog());
            // Nothing else is filed twice: the other folders still hold 2, 1 and 1 items.
            Assert.Equal(2 + 1 + 1, items("Inbound Calls").Length + items("Outbound Calls").Length + items("Outbound SMS").Length);
            Assert.Equal(3, count("SELECT COUNT(*) FROM calllog"));
            Assert.Equal(3, count("SELECT COUNT(*) FROM smslog"));
        }

        [Fact]
        public void CutOffLogKeepsTheRecordsBeforeTheCut()
        {
            Register.TrialKey("MobileArchiver");
            Dictionary<string, string> config = Program.ReadConfig();
            // A hand-written log in the agent's format. It has the time and phone number header
            // and one complete inbound SMS record. It ends with a call record cut off after its
            // number, with no end marker.
            using (BinaryWriter log = new BinaryWriter(File.Create(config["localcalllog"]), Encoding.Unicode))
            {
                log.Write(DateTime.Now.Ticks);
                log.Write("+100");
                log.Write((byte)Program.RecordType.SMS_INBOX);
                log.Write(new DateTime(2026, 1, 4).Ticks);
                log.Write("+201");
                log.Write("Ann");
                log.Write("whole");
                log.Write((byte)Program.RecordType.CDR);
                log.Write((byte)Program.CallType.Incoming);
                log.Write("+2");
            }
            OleDbConnection conn = new OleDbConnection("Data Source=" + config["datasource"]);
            conn.Open();
            RDOSession session;
            RDOFolder inbox, sentitems, sms_inbox, sms_sentitems;
            Program.InitOutlook(config, out session, out inbox, out sentitems, out sms_inbox, out sms_sentitems);
            // handleBinaryLog is called directly, so only the log written above is read.
            Program.handleBinaryLog(config, inbox, sentitems, sms_inbox, sms_sentitems, conn);

            Assert.Single(items("Inbound SMS"));
            Assert.Empty(items("Inbound Calls"));
            Assert.Equal(1, count("SELECT COUNT(*) FROM smslog WHERE body='whole'"));
            // Reading past the cut record throws EndOfStreamException, which is logged, while the
            // SMS before it is still filed and stored.
            Assert.Contains("EndOfStreamException", eventLog());
        }

        [Fact]
        public void RegisterRefusesEmptyAndWrongKeys()
        {
            main("install");
            long key = Register.LoadRegKey("MobileArchiver");
            string shown = null;
            int messages = 0;
            bool keptOpen = true;
            // Inside the dialog, the test collects every control's text, then tries an empty key
            // and 12345. Each must raise one message box and leave the splash screen open.
            onDialog(f => f is SplashScreen, f =>
            {
                shown = string.Join("\n", f.Controls[0].Controls.Cast<Control>().Select(c => c.Text));
                Button register = f.Controls[0].Controls.OfType<Button>().First(b => b.Text == "Register");
                // 12345 fails the check digit: from the right, 5 + 4*2 + 3 + 2*2 + 1 = 21, which
                // does not end in 0.
                foreach (string entry in new string[] { "", "12345" })
                {
                    f.Controls[0].Controls.OfType<TextBox>().Single().Text = entry;
                    // Any visible form other than the splash screen is taken to be the message
                    // box.
                    onDialog(m => !(m is SplashScreen), m => { messages++; m.Close(); });
                    // PerformClick runs onRegister on this thread; the message box's modal loop
                    // lets the nested timer tick and close it.
                    register.PerformClick();
                    keptOpen &= f.Visible;
                }
                f.Close();
            });
            main("register");
            Assert.Contains(key.ToString(), shown);
            Assert.Equal(2, messages);
            Assert.True(keptOpen);
            // Both refusals must leave the stored trial key unchanged.
            Assert.Equal(key, Register.LoadRegKey("MobileArchiver"));
        }

        [Fact]
        public void ExpiredTrialStopsTheSync()
        {
            // A trial begun 31 days ago: today's number plus this key is 31, not below TRIALDAYS
            // of 30, so the key is Expired.
            Register.SaveRegKey("MobileArchiver", -(DateTime.Today.AddDays(-31).Ticks / TimeSpan.TicksPerDay));
            onDialog(f => f is SplashScreen, f => f.Close());
            main();
            // 2 is the numeric value of EventLogEntryType.Warning.
            Assert.Contains("EntryType: 2", eventLog());
            Assert.Contains("MobileArchiver has expired.", eventLog());
            // No agent.conf means the agent was never set up for a run.
            Assert.False(File.Exists(Path.Combine("agent", "agent.conf")));
        }

        [Fact]
        public void KeyStatusFollowsTrialDaysAndCheckDigit()
        {
            long today = DateTime.Today.Ticks / TimeSpan.TicksPerDay;
            // -today gives 0 days elapsed, a trial; -(today - 31) gives 31, expired; 12345 fails
            // the check digit; 0 is always expired.
            Assert.Equal(Register.KeyStatus.Trial, Register.IsRegistered(-today));
            Assert.Equal(Register.KeyStatus.Expired, Register.IsRegistered(-(today - 31)));
            Assert.Equal(Register.KeyStatus.Expired, Register.IsRegistered(12345));
            Assert.Equal(Register.KeyStatus.Expired, Register.IsRegistered(0));
        }

        [Fact]
        public void SettingsSavesAndCancelLeavesTheRegistry()
        {
            onDialog(s => s is Settings, s =>
            {
                // Controls.Find with true searches nested controls, finding the box named after
                // the maxsms entry.
                s.Controls.Find("maxsms", true)[0].Text = "10";
                s.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
            });
            main("settings");
            // Save stores the value as a string under the program's registry key, and ReadConfig
            // reads it back.
            Assert.Equal("10", Registry.LocalMachine.OpenSubKey(Program.APPREGKEY).GetValue("maxsms"));
            Assert.Equal("10", Program.ReadConfig()["maxsms"]);

            onDialog(s => s is Settings, s =>
            {
                s.Controls.Find("maxsms", true)[0].Text = "11";
                // Cancel closes without saving, so the registry must still hold 10.
                s.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(b => b.Text == "Cancel").PerformClick();
            });
            main("settings");
            Assert.Equal("10", Registry.LocalMachine.OpenSubKey(Program.APPREGKEY).GetValue("maxsms"));
        }
    }
}

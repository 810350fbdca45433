/*
 * Archives a mobile device's call records and SMS messages into a local Jet database and into mail
 * folders opened through Redemption's RDO. Main builds a settings dictionary (ReadConfig: built-in
 * defaults overlaid by registry values), checks the registration status and opens the database.
 * setAgentSettings then writes the newest archived timestamps and limits to agent.conf in the
 * local agent folder, and TalkToClient copies that folder to the device, runs the agent there and
 * copies its log back to localcalllog. InitOutlook finds or creates four folders, and
 * handleBinaryLog turns each new log record into a database row and a mail item. With a
 * command-line argument, Main performs a single setup action instead and exits.
 */
using System;
using System.Data.OleDb;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Windows.Forms;
using Microsoft.Win32;
using OpenNETCF.Desktop.Communication;
using Redemption;
using agentcomms;

namespace CallArchiverHost
{
    /// <summary>
    /// Static host program; every method takes the settings dictionary from ReadConfig rather than
    /// keeping shared state, except the two constants below.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Declaration order fixes the numeric values (Missed 0, Incoming 1, Outgoing 2), because
        /// handleBinaryLog casts a byte from the device log straight to this type.
        /// </summary>
        public enum CallType
        {
            Missed, Incoming, Outgoing
        };

        /// <summary>
        /// Record tags in the binary log, read as one byte each: EOF 0, CDR 1, SMS_INBOX 2,
        /// SMS_SENTITEMS 3. Reordering would change how handleBinaryLog parses every record.
        /// </summary>
        public enum RecordType
        {
            EOF, CDR, SMS_INBOX, SMS_SENTITEMS
        };

        /// <summary>
        /// Subkey under HKEY_LOCAL_MACHINE; ReadConfig reads overrides from it and SaveConfig
        /// writes back to it.
        /// </summary>
        public static string APPREGKEY = @"Software\MobileArchiver";
        /// <summary>
        /// SMS subjects keep at most this many characters of the body; longer bodies get "..."
        /// appended, so a 150-character body gives a 103-character subject.
        /// </summary>
        public static int MAXSUBJECT = 100;

        /// <summary>
        /// Returns defaults overlaid by every registry value, then derives the full paths and
        /// checks that the database, agent folder and agent executable exist, throwing if any
        /// required one is missing.
        /// </summary>
        public static Dictionary<string, string> ReadConfig()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            dict["appregkey"] = APPREGKEY;
            dict["appname"] = "MobileArchiver";
            dict["shop"] = "shop.example";
            dict["datasourcefilename"] = "data.mdb";
            dict["datasourcefolder"] = "%APPDATA%";
            dict["backupdatasource"] = "data.mdb";
            dict["calllog"] = "calllog.txt";
            dict["localdumps"] = "dumps";
            dict["localagentpath"] = "agent";
            dict["basedevicepath"] = @"/Program Files/MobileArchiver.agent/";
            dict["agentexe"] = "MobileArchiver.agent.exe";
            dict["inboxparent"] = @"\\Personal Folders";
            dict["inbox"] = @"Inbound Calls";
            dict["inboxsubject"] = "{0} call from \"{1}\" <{2}>";
            dict["sentitemsparent"] = @"\\Personal Folders";
            dict["sentitems"] = "Outbound Calls";
            dict["sentitemssubject"] = "{0} call to \"{1}\" <{2}>";
            dict["maxsms"] = "25";
            dict["maxcdr"] = "25";

            dict["sms_inboxparent"] = @"\\Personal Folders";
            dict["sms_inbox"] = @"Inbound SMS";
            dict["sms_inboxsubject"] = "{0}";
            dict["sms_sentitemsparent"] = @"\\Personal Folders";
            dict["sms_sentitems"] = @"Outbound SMS";
            dict["sms_sentitemssubject"] = "{0}";


            // MinValue is stored as text so that later DateTime.Parse calls yield the earliest
            // possible date, which lets every record pass the date filters on a first run with an
            // empty database.
            dict["cdr_date"] = DateTime.MinValue.ToString();
            dict["sms_inbox_date"] = DateTime.MinValue.ToString();
            dict["sms_sentitems_date"] = DateTime.MinValue.ToString();


            // Opened read-only; if the key is absent, the defaults stand unchanged.
            RegistryKey configKey = Registry.LocalMachine.OpenSubKey(APPREGKEY);
            if (configKey != null)
            {
                string[] all = configKey.GetValueNames();
                foreach (string s in all)
                    dict[s] = configKey.GetValue(s).ToString();
                configKey.Close();
            }

            // Relative paths resolve against the current directory, which Main sets to the
            // executable's folder before calling this; with the defaults this gives
            // dumps\calllog.txt.
            dict["localcalllog"] = Environment.ExpandEnvironmentVariables(Path.Combine(dict["localdumps"], dict["calllog"]));
            // Built from datasourcefolder\appname\datasourcefilename, with environment variables
            // such as the default %APPDATA% expanded after combining.
            dict["datasource"] = Environment.ExpandEnvironmentVariables(Path.Combine(dict["datasourcefolder"], Path.Combine(dict["appname"], dict["datasourcefilename"])));

            // A missing database is seeded by copying backupdatasource, resolved relative to the
            // executable's folder, into the target folder, which is created first.
            if (!File.Exists(dict["datasource"]))
            {
                if (!File.Exists(dict["backupdatasource"]))
                {
                    throw new Exception("datasource not found");
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dict["datasource"]));
                    File.Copy(dict["backupdatasource"], dict["datasource"], true);
                    // Checked again after the copy so that a failed seed still ends in the same
                    // "datasource not found" error.
                    if (!File.Exists(dict["datasource"]))
                    {
                        throw new Exception("datasource not found");
                    }
                }
            }
            //Check if agent folder exists and application file is present
            if (!Directory.Exists(dict["localagentpath"]))
                throw new Exception("agent directory not found");

            string agent = Path.Combine(dict["localagentpath"], dict["agentexe"]);
            if (!File.Exists(agent))
                throw new Exception("agent not found");
            // The dumps folder is created on demand, unlike the agent folder, which must already
            // exist.
            if (!Directory.Exists(dict["localdumps"]))
                Directory.CreateDirectory(dict["localdumps"]);

            // A non-numeric limit is replaced with "0" so the int.Parse calls in setAgentSettings
            // cannot throw; for example, maxsms "abc" becomes "0".
            try
            {
                int i = 0;
                if (!int.TryParse(dict["maxsms"], out i))
                    dict["maxsms"] = "0";
                if (!int.TryParse(dict["maxcdr"], out i))
                    dict["maxcdr"] = "0";
            }
            catch (Exception)
            {
                dict["maxsms"] = "0";
                dict["maxcdr"] = "0";
            }

            return dict;
        }

        /// <summary>
        /// Writes every dictionary entry as a string value, including derived ones such as
        /// datasource and localcalllog. If the key cannot be opened for writing, it logs an error
        /// and returns without creating the key.
        /// </summary>
        public static void SaveConfig(Dictionary<string, string> config)
        {
            RegistryKey configKey = Registry.LocalMachine.OpenSubKey(APPREGKEY, true);
            if (configKey == null)
            {
                LogException("Could not open config registry key");
                return;
            }
            foreach (KeyValuePair<string, string> entry in config)
                configKey.SetValue(entry.Key, entry.Value);
            configKey.Close();
        }

        /// <summary>
        /// The steps run in a fixed order: connect, copy the local agent folder (which already
        /// holds agent.conf) to the device, delete any old device log, start the agent, wait for
        /// the log, then copy it to localcalllog.
        /// </summary>
        public static void TalkToClient(Dictionary<string, string> config, AgentComms agent, OleDbConnection conn)
        {
            // basedevicepath ends in a slash, so the combination yields the log path inside the
            // agent's device folder.
            string calllogdev = Path.Combine(config["basedevicepath"], config["calllog"]);
            agent.ConnectSync();
            agent.copyFolderFilesToDevice(config["localagentpath"], config["basedevicepath"]);
            // Removing the previous run's log before starting the agent keeps a stale file from
            // satisfying the wait that follows.
            agent.deleteFile(calllogdev);
            agent.createProcess(Path.Combine(config["basedevicepath"], config["agentexe"]));
            agent.waitOnFile(calllogdev);
            agent.copyFileFromDevice(calllogdev, config["localcalllog"]);
        }

        /// <summary>
        /// Replaces each date watermark with the newest timestamp already stored in the database,
        /// then serialises the watermarks, key and limits to agent.conf. This must run before
        /// TalkToClient, which copies that folder to the device.
        /// </summary>
        public static void setAgentSettings(Dictionary<string, string> config, OleDbConnection conn)
        {
            OleDbCommand maxcmd = conn.CreateCommand();
            string maxstmt = "";
            Object o = null;

            maxstmt = "SELECT MAX(starttm) FROM calllog";
            maxcmd.CommandText = maxstmt;
            // MAX over an empty table returns DBNull, in which case the value from ReadConfig
            // (MinValue or a registry override) is kept.
            o = maxcmd.ExecuteScalar();
            if (o != DBNull.Value)
            {
                config["cdr_date"] = ((DateTime)o).ToString();
            }

            maxstmt = "SELECT MAX(ts) FROM smslog WHERE folder='inbox'";
            maxcmd.CommandText = maxstmt;
            o = maxcmd.ExecuteScalar();
            if (o != DBNull.Value)
            {
                config["sms_inbox_date"] = ((DateTime)o).ToString();
            }

            maxstmt = "SELECT MAX(ts) FROM smslog WHERE folder='sentitems'";
            maxcmd.CommandText = maxstmt;
            o = maxcmd.ExecuteScalar();
            if (o != DBNull.Value)
            {
                config["sms_sentitems_date"] = ((DateTime)o).ToString();
            }

            maxcmd.Dispose();

            // The file has a fixed 40-byte layout: three Int64 tick counts, one Int64 key and two
            // Int32 limits. The Unicode encoding has no effect, because no strings are written.
            using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(config["localagentpath"], "agent.conf")), Encoding.Unicode))
            {
                LogInfo(String.Format("cdr date {0}", config["cdr_date"]));
                LogInfo(String.Format("sms_inbox_date {0}", config["sms_inbox_date"]));
                LogInfo(String.Format("sms_sentitems_date {0}", config["sms_sentitems_date"]));

                // The dates round-trip through ToString and DateTime.Parse, so sub-second
                // precision is lost; DateTime.MinValue becomes 0 ticks.
                writer.Write(DateTime.Parse(config["cdr_date"]).Ticks);
                writer.Write(DateTime.Parse(config["sms_inbox_date"]).Ticks);
                writer.Write(DateTime.Parse(config["sms_sentitems_date"]).Ticks);
                // ReadConfig gives "key" no default, so this value must come from the registry;
                // otherwise the dictionary lookup throws.
                writer.Write(Int64.Parse(config["key"]));

                // Both limits are known to parse, because ReadConfig resets non-numeric values to
                // "0".
                writer.Write(int.Parse(config["maxsms"]));
                writer.Write(int.Parse(config["maxcdr"]));
            }
        }

        /// <summary>
        /// Logs on to an RDO session and returns four folders. For each, it looks up the configured
        /// subfolder under its parent path and creates it when the lookup gives null, as an
        /// inbox-type folder for incoming items or a sent-mail-type folder for outgoing ones.
        /// </summary>
        public static void InitOutlook(Dictionary<string, string> config, out RDOSession session, out RDOFolder inbox, out RDOFolder sentitems, out RDOFolder sms_inbox, out RDOFolder sms_sentitems)
        {
            session = new RDOSession();
            // Empty profile and password arguments with no dialog; the session stays open until
            // Main calls Logoff in its finally block.
            session.Logon("", "", false, null, null, null);

            RDOFolder iparent = session.GetFolderFromPath(config["inboxparent"]);
            inbox = iparent.Folders[config["inbox"]];
            if (inbox == null)
                inbox = iparent.Folders.Add(config["inbox"], rdoDefaultFolders.olFolderInbox);

            RDOFolder sparent = session.GetFolderFromPath(config["sentitemsparent"]);
            sentitems = sparent.Folders[config["sentitems"]];
            if (sentitems == null)
                sentitems = sparent.Folders.Add(config["sentitems"], rdoDefaultFolders.olFolderSentMail);

            RDOFolder sms_iparent = session.GetFolderFromPath(config["sms_inboxparent"]);
            sms_inbox = sms_iparent.Folders[config["sms_inbox"]];
            if (sms_inbox == null)
                sms_inbox = sms_iparent.Folders.Add(config["sms_inbox"], rdoDefaultFolders.olFolderInbox);

            RDOFolder sms_sparent = session.GetFolderFromPath(config["sms_sentitemsparent"]);
            sms_sentitems = sms_sparent.Folders[config["sms_sentitems"]];
            if (sms_sentitems == null)
                sms_sentitems = sms_sparent.Folders.Add(config["sms_sentitems"], rdoDefaultFolders.olFolderSentMail);
        }

        /// <summary>
        /// Parses a text log: the first line is the device's own number, and each later line is
        /// calltype, number, start, end, outgoing, roaming, then the contact name. Each line not
        /// yet stored is inserted into calllog and filed as a mail item.
        /// </summary>
        public static void handleCallLog(Dictionary<string, string> config, RDOFolder inbox, RDOFolder sentitems, OleDbConnection conn)
        {
            using (StreamReader reader = new StreamReader(config["localcalllog"], Encoding.Unicode))
            {
                string host = "";
                if (!reader.EndOfStream)
                    host = reader.ReadLine().Trim();
                int count = 0;
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();

                    string[] arr = line.Split(new char[] { ',' });

                    string calltype = arr[0].Trim(); //missed, in, out
                    string cnum = arr[1].Trim(); //remote phone number
                    string stime = arr[2].Trim(); //start time
                    string etime = arr[3].Trim(); //end time
                    string outgoing = arr[4].Trim();
                    string roaming = arr[5].Trim();
                    string cname = "";
                    // Names containing commas arrive with each comma doubled. Splitting "A,,B"
                    // gives "A", "" and "B", and each empty field adds a comma back, which
                    // rebuilds "A,B".
                    for (int i = 6; i < arr.Length; i++)
                    {
                        cname += arr[i];
                        if (arr[i].Length == 0)
                            cname += ",";
                    }
                    cname = cname.Trim();
                    // The duplicate key is the four fields joined with no separator; only lines
                    // whose key is not already in calllog are processed.
                    string hash = cnum + stime + etime + outgoing;

                    string chkstmt = "SELECT COUNT(*) FROM calllog WHERE hash=?";
                    OleDbCommand chkcmd = conn.CreateCommand();
                    chkcmd.CommandText = chkstmt;
                    chkcmd.Parameters.AddWithValue("@hash", hash);
                    // Jet returns COUNT(*) as a 32-bit integer, so the cast to int matches.
                    int c = (int)chkcmd.ExecuteScalar();
                    chkcmd.Dispose();
                    if (c == 0)
                    {
                        string stmt = string.Format("INSERT INTO calllog (hash, calltype, devicenumber, contactnumber, contactname, starttm, endtm, outgoing, roaming) VALUES ( '{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', {8} );",
                            hash, calltype, host, cnum, cname, stime, etime, outgoing, roaming);
                        OleDbCommand cmd = conn.CreateCommand();
                        cmd.CommandText = stmt;
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();

                        // The text comparison requires the exact enum name "Outgoing"; any other
                        // calltype text, including Missed and Incoming, is filed in the inbound
                        // folder.
                        if (calltype == CallType.Outgoing.ToString())
                        {
                            RDOMail mail = sentitems.Items.Add("IPM.Note");

                            mail.Categories = calltype;
                            mail.Subject = string.Format(config["sentitemssubject"], calltype, cname, cnum);

                            mail.SenderName = host;
                            mail.To = cname;
                            mail.SentOn = DateTime.Parse(stime);
                            mail.ReceivedTime = DateTime.Parse(stime);
                            mail.Sent = true;
                            mail.UnRead = true;
                            mail.Body = string.Format("Duration from {0} to {1}", stime, etime);
                            mail.Save();
                        }
                        else
                        {
                            RDOMail mail = inbox.Items.Add("IPM.Note");

                            mail.Categories = calltype;
                            mail.Subject = string.Format(config["inboxsubject"], calltype, cname, cnum);

                            mail.SenderEmailType = "SMTP";
                            mail.SenderName = cname;
                            mail.SenderEmailAddress = cnum;
                            mail.SentOnBehalfOfName = cname;
                            mail.To = host;
                            mail.SentOn = DateTime.Parse(stime);
                            mail.ReceivedTime = DateTime.Parse(stime);
                            mail.Sent = true;
                            mail.Body = string.Format("Duration from {0} to {1}", stime, etime);
                            mail.Save();
                        }

                        // Only newly stored lines are counted; duplicates are skipped silently.
                        count++;
                    }
                }
                LogInfo(String.Format("Call entries processed: {0}", count));
            }
        }

        /// <summary>
        /// Parses the agent's binary log: an Int64 tick timestamp, a length-prefixed host string,
        /// then records that each start with a RecordType byte, until an EOF byte. New records
        /// become database rows and mail items; older or duplicate ones are read and skipped.
        /// </summary>
        public static void handleBinaryLog(Dictionary<string, string> config, RDOFolder inbox, RDOFolder sentitems, RDOFolder sms_inbox, RDOFolder sms_sentitems, OleDbConnection conn)
        {
            int count = 0;
            string logFile = config["localcalllog"];
            using (BinaryReader reader = new BinaryReader(File.OpenRead(logFile), Encoding.Unicode))
            {
                DateTime ts = new DateTime(reader.ReadInt64());
                string host = reader.ReadString();

                DateTime cdr_date = DateTime.Parse(config["cdr_date"]);
                DateTime sms_inbox_date = DateTime.Parse(config["sms_inbox_date"]);
                DateTime sms_sentitems_date = DateTime.Parse(config["sms_sentitems_date"]);

                // Any exception, including running past the end of a truncated file, stops
                // processing of the remaining records. It is logged here and the count so far is
                // still reported; items already saved stay saved.
                try
                {
                    while (true)
                    {
                        // A tag byte outside 0–3 matches no branch, so the next byte is read as
                        // another tag.
                        RecordType recordtype = (RecordType)reader.ReadByte();
                        if (recordtype == RecordType.EOF)
                            break;

                        if (recordtype == RecordType.CDR)
                        {
                            CallType calltype = (CallType)reader.ReadByte();
                            string num = reader.ReadString();
                            string name = reader.ReadString();
                            // Times are tick counts, like the Ticks values the host writes to
                            // agent.conf.
                            DateTime starttm = new DateTime(reader.ReadInt64());
                            DateTime endtm = new DateTime(reader.ReadInt64());
                            bool outgoing = reader.ReadBoolean();
                            bool roaming = reader.ReadBoolean();

                            // String.Concat formats the DateTimes and the bool with ToString; for
                            // example, number "555" and outgoing true give "555", the two times,
                            // then "True".
                            string hash = String.Concat(num, starttm, endtm, outgoing);
                            string chkstmt = "SELECT COUNT(*) FROM calllog WHERE hash=?";
                            OleDbCommand chkcmd = conn.CreateCommand();
                            chkcmd.CommandText = chkstmt;
                            chkcmd.Parameters.AddWithValue("@hash", hash);
                            int c = (int)chkcmd.ExecuteScalar();
                            chkcmd.Dispose();
                            // Duplicates are checked before the date filter. A call starting
                            // exactly at the watermark passes the date test, but the hash check
                            // has already excluded it if it was stored.
                            if (c == 0)
                            {
                                //dont save call log older then the cdr date
                                if (cdr_date > starttm) continue;

                                // OLE DB binds ? placeholders by position, so the AddWithValue
                                // calls must follow the column order; the parameter names are not
                                // used for matching.
                                string stmt = "INSERT INTO calllog (hash, calltype, devicenumber, contactnumber, contactname, starttm, endtm, outgoing, roaming) VALUES ( ?, ?, ?, ?, ?, ?, ?, ?, ? );";
                                OleDbCommand cmd = conn.CreateCommand();
                                cmd.CommandText = stmt;
                                cmd.Parameters.AddWithValue("@hash", hash);
                                cmd.Parameters.AddWithValue("@calltype", calltype.ToString());
                                cmd.Parameters.AddWithValue("@devicenumber", host);
                                cmd.Parameters.AddWithValue("@contactnumber", num);
                                cmd.Parameters.AddWithValue("@contactname", name);
                                cmd.Parameters.AddWithValue("@starttm", starttm.ToString());
                                cmd.Parameters.AddWithValue("@endtm", endtm.ToString());
                                cmd.Parameters.AddWithValue("@outgoing", outgoing.ToString());
                                cmd.Parameters.AddWithValue("@roaming", roaming);
                                cmd.ExecuteNonQuery();
                                cmd.Dispose();

                                // Outgoing calls go to the sent folder, with the device's number
                                // as sender and the contact as recipient.
                                if (calltype == CallType.Outgoing)
                                {
                                    RDOMail mail = sentitems.Items.Add("IPM.Note");

                                    mail.Categories = "Outgoing";
                                    mail.Subject = string.Format(config["sentitemssubject"], calltype, name, num);

                                    mail.SenderName = host;
                                    mail.To = name;
                                    mail.SentOn = starttm;
                                    mail.ReceivedTime = starttm;
                                    mail.Sent = true;
                                    mail.UnRead = true;
                                    mail.Body = string.Format("Duration from {0} to {1}", starttm, endtm);
                                    mail.Save();
                                }
                                else
                                {
                                    RDOMail mail = inbox.Items.Add("IPM.Note");

                                    // Any calltype other than Incoming is labelled Missed,
                                    // although the subject still uses the enum name.
                                    mail.Categories = (calltype == CallType.Incoming) ? "Incoming" : "Missed";
                                    mail.Subject = string.Format(config["inboxsubject"], calltype, name, num);

                                    mail.SenderEmailType = "SMTP";
                                    mail.SenderName = name;
                                    mail.SenderEmailAddress = num;
                                    mail.SentOnBehalfOfName = name;
                                    mail.To = host;
                                    mail.SentOn = starttm;
                                    mail.ReceivedTime = starttm;
                                    mail.Sent = true;
                                    mail.UnRead = true;
                                    mail.Body = string.Format("Duration from {0} to {1}", starttm, endtm);
                                    mail.Save();
                                }

                                count++;
                            }
                        }

                        // Inbound SMS records have no hash check; the date watermark is their only
                        // filter.
                        if (recordtype == RecordType.SMS_INBOX)
                        {
                            DateTime date = new DateTime(reader.ReadInt64());
                            string from_address = reader.ReadString();
                            string from_name = reader.ReadString();
                            string body = reader.ReadString();

                            //dont save sms older then the last archived sms date
                            if (sms_inbox_date > date) continue;

                            // The item count is taken before adding so the check after Save can
                            // detect more than one new item. When that happens the exception ends
                            // the loop before this message's database row is written.
                            int count0 = sms_inbox.Items.Count;
                            RDOMail mail = sms_inbox.Items.Add("IPM.Note");
                            mail.ReceivedTime = date;
                            mail.Subject = (body.Length > MAXSUBJECT) ? body.Substring(0, MAXSUBJECT) + "..." : body;
                            mail.Recipients.AddEx(host, host, "mobile phone", "");
                            mail.SenderEmailType = "SMTP";
                            // When the sender has no separate name, the bare address is used;
                            // otherwise the form is "name" <address>.
                            if (from_name == from_address)
                            {
                                mail.SentOnBehalfOfName = from_address;
                            }
                            else
                            {
                                mail.SentOnBehalfOfName = String.Format("\"{0}\" <{1}>", from_name, from_address);
                            }
                            mail.SenderName = from_name;
                            mail.SenderEmailAddress = from_address;
                            mail.Body = body;
                            mail.Sent = true;
                            mail.SentOn = date;
                            mail.UnRead = true;
                            mail.Save();
                            if (sms_inbox.Items.Count > (count0 + 1))
                                throw new Exception("Outlook may not have been closed properly. Skipping updating.");

                            // The device's own number fills both recipient columns.
                            string stmt = "INSERT INTO smslog (folder, ts, from_address, from_name, body, to_address, to_name) VALUES ( ?, ?, ?, ?, ?, ?, ? );";
                            OleDbCommand cmd = conn.CreateCommand();
                            cmd.CommandText = stmt;
                            cmd.Parameters.AddWithValue("@folder", "inbox");
                            cmd.Parameters.AddWithValue("@ts", date.ToString());
                            cmd.Parameters.AddWithValue("@from_address", from_address);
                            cmd.Parameters.AddWithValue("@from_name", from_name);
                            cmd.Parameters.AddWithValue("@body", body);
                            cmd.Parameters.AddWithValue("@to_address", host);
                            cmd.Parameters.AddWithValue("@to_name", host);
                            cmd.ExecuteNonQuery();
                            cmd.Dispose();

                            count++;
                        }

                        // Sent SMS records carry a one-byte recipient count, so at most 255
                        // address and name pairs follow, then the body.
                        if (recordtype == RecordType.SMS_SENTITEMS)
                        {
                            DateTime date = new DateTime(reader.ReadInt64());

                            byte n = reader.ReadByte();
                            StringCollection recipient_address = new StringCollection();
                            StringCollection recipient_name = new StringCollection();
                            string recipient_address_s = "";
                            string recipient_name_s = "";
                            for (byte i = 0; i < n; i++)
                            {
                                string toaddress = reader.ReadString();
                                string toname = reader.ReadString();
                                recipient_address.Add(toaddress);
                                recipient_name.Add(toname);
                                // Each entry has its commas doubled and a comma appended, so the
                                // addresses "a,b" and "c" give "a,,b,c,".
                                recipient_address_s += toaddress.Replace(",", ",,") + ",";
                                recipient_name_s += toname.Replace(",", ",,") + ",";
                            }
                            string body = reader.ReadString();

                            //dont save sms older then the last archived sms date
                            if (sms_sentitems_date > date) continue;

                            int count0 = sms_sentitems.Items.Count;
                            RDOMail mail = sms_sentitems.Items.Add("IPM.Note");
                            mail.ReceivedTime = date;
                            mail.Subject = (body.Length > MAXSUBJECT) ? body.Substring(0, MAXSUBJECT) + "..." : body;
                            // Addresses and names are paired by index, in the order the device
                            // wrote them.
                            for (int i = 0; i < recipient_address.Count; i++)
                                mail.Recipients.AddEx(recipient_address[i], recipient_name[i], "mobile phone", "");

                            mail.SenderEmailType = "SMTP";
                            mail.SenderName = host;
                            mail.SenderEmailAddress = host;
                            mail.Body = body;
                            mail.Sent = true;
                            mail.SentOn = date;
                            mail.UnRead = true;
                            mail.Save();
                            // Same duplicate-item check as the inbox branch; it runs before the
                            // row is inserted.
                            if (sms_sentitems.Items.Count > (count0 + 1))
                                throw new Exception("Outlook may not have been closed properly. Skipping updating.");

                            string stmt = "INSERT INTO smslog (folder, ts, from_address, from_name, body, to_address, to_name) VALUES ( ?, ?, ?, ?, ?, ?, ? );";
                            OleDbCommand cmd = conn.CreateCommand();
                            cmd.CommandText = stmt;
                            cmd.Parameters.AddWithValue("@folder", "sentitems");
                            cmd.Parameters.AddWithValue("@ts", date.ToString());
                            cmd.Parameters.AddWithValue("@from_address", host);
                            cmd.Parameters.AddWithValue("@from_name", host);
                            cmd.Parameters.AddWithValue("@body", body);
                            cmd.Parameters.AddWithValue("@to_address", recipient_address_s);
                            cmd.Parameters.AddWithValue("@to_name", recipient_name_s);
                            cmd.ExecuteNonQuery();
                            cmd.Dispose();

                            count++;
                        }
                    }
                }
                catch (Exception e)
                {
                    LogException(e.ToString());
                }
                LogInfo(String.Format("Entries processed: {0}", count));
            }
        }

        /// <summary>
        /// Errors and information both go through LogString with the matching event type.
        /// </summary>
        public static void LogException(string ErrorDescription)
        {
            LogString(ErrorDescription, EventLogEntryType.Error);
        }

        public static void LogInfo(string message)
        {
            LogString(message, EventLogEntryType.Information);
        }

        /// <summary>
        /// Writes one entry to the Windows event log, registering the source on first use; the
        /// source and log share the same name.
        /// </summary>
        public static void LogString(string message, EventLogEntryType type)
        {
            string sEventName = "MobileArchiver";

            if (!EventLog.SourceExists(sEventName))
                EventLog.CreateEventSource(sEventName, sEventName);

            using (EventLog myLog = new EventLog())
            {
                myLog.Source = sEventName;
                myLog.WriteEntry(message, type);
            }
        }

        /// <summary>
        /// STAThread is needed for the COM-based RDO objects and the modal forms shown below.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            AgentComms agent = null;
            OleDbConnection conn = null;
            RDOSession rdosession = null;

            string selfpath = Application.ExecutablePath;
            // Later relative paths in the configuration depend on this working directory.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(selfpath));

            LogInfo("MobileArchiver started");

            try
            {
                Register.TrialKey("MobileArchiver");
                Dictionary<string, string> config = ReadConfig();
                // Any non-empty first argument selects a single action, compared
                // case-insensitively; an unrecognised word only initialises and releases the agent
                // connection, then exits.
                if ((args.Length > 0) && (!string.IsNullOrEmpty(args[0])))
                {
                    agent = new AgentComms();
                    agent.Init();

                    if (args[0].ToLower() == "install")
                    {
                        Register.TrialKey(config["appname"]);
                        agent.AddToAutoStart(selfpath);
                        LogInfo("MobileArchiver installed");
                    }
                    if (args[0].ToLower() == "uninstall")
                    {
                        agent.RemoveFromAutoStart(selfpath);
                        LogInfo("MobileArchiver uninstalled");
                    }
                    if (args[0].ToLower() == "register")
                    {
                        // The register action shows the registration dialog with the stored key
                        // regardless of the current status.
                        long key = Register.LoadRegKey(config["appname"]);
                        SplashScreen s = new SplashScreen();
                        s.m_appname = config["appname"];
                        s.m_regkey = key;
                        s.m_shop = config["shop"];
                        s.ShowDialog();
                        LogInfo("MobileArchiver register");
                    }
                    if (args[0].ToLower() == "settings")
                    {
                        // The settings form receives the live dictionary.
                        Settings s = new Settings();
                        s.m_config = config;
                        s.ShowDialog();
                        LogInfo("MobileArchiver Settings");
                    }

                    agent.UnInit();
                    return;
                }

                //load the registration key
                long regkey = Register.LoadRegKey(config["appname"]);
                //Check for trial or expiration of the app 
                Register.KeyStatus appstatus = Register.IsRegistered(regkey);
                if (appstatus != Register.KeyStatus.OK)
                {
                    SplashScreen s = new SplashScreen();
                    s.m_appname = config["appname"];
                    s.m_regkey = regkey;
                    s.m_shop = config["shop"];
                    s.ShowDialog();
                }

                regkey = Register.LoadRegKey(config["appname"]);
                appstatus = Register.IsRegistered(regkey);
                if (appstatus == Register.KeyStatus.Expired)
                {
                    LogString(String.Format("{0} has expired.",config["appname"]), EventLogEntryType.Warning);
                    return;
                }

                // Jet 4.0 OLE DB provider for the .mdb file resolved in ReadConfig.
                conn = new OleDbConnection(string.Format("Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0}", config["datasource"]));
                conn.Open();

                // Runs before the agent is copied, so the device receives this run's watermarks in
                // agent.conf.
                setAgentSettings(config, conn);

                agent = new AgentComms();
                agent.Init();
                // Without a connected device, the run ends here through the catch block, before
                // any mail session is opened.
                if (!agent.isDevicePresent())
                    throw new Exception("Device not connected");
                TalkToClient(config, agent, conn);

                RDOFolder inbox = null;
                RDOFolder sentitems = null;
                RDOFolder sms_inbox = null;
                RDOFolder sms_sentitems = null;
                InitOutlook(config, out rdosession, out inbox, out sentitems, out sms_inbox, out sms_sentitems);

                // Reads the file that TalkToClient copied to localcalllog, using the watermarks
                // that setAgentSettings stored in config.
                handleBinaryLog(config, inbox, sentitems, sms_inbox, sms_sentitems, conn);
            }
            catch (Exception e)
            {
                // Errors from any step are logged rather than rethrown, so the process still exits
                // normally.
                LogException(e.ToString());
            }
            finally
            {
                // Each resource is released only if it was created, so a failure at any step still
                // closes what exists.
                if (agent != null)
                {
                    agent.UnInit();
                }
                if (conn != null)
                {
                    conn.Close();
                }
                if (rdosession != null)
                {
                    rdosession.Logoff();
                    rdosession = null;
                }
            }
        }
    }
}

// Stand-in for the agent that runs on the phone. It reads agent.conf beside itself, the phone's
// number, calls and messages from phone.txt at the phone's root (RAPI_DEVICE), and writes the
// binary log that the host's handleBinaryLog reads as calllog.txt beside itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace agent
{
    static class Agent
    {
        static DateTime parse(string s)
        {
            return DateTime.ParseExact(s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // Strictly newer than since, oldest first, at most max of them.
        static List<string[]> pick(List<string[]> records, int dateField, DateTime since, int max)
        {
            List<string[]> picked = records.FindAll(r => parse(r[dateField]) > since);
            picked.Sort((a, b) => parse(a[dateField]).CompareTo(parse(b[dateField])));
            return picked.GetRange(0, Math.Min(max, picked.Count));
        }

        static void Main()
        {
            string self = AppDomain.CurrentDomain.BaseDirectory;
            long cdr, inbox, sent;
            int maxsms, maxcdr;
            using (BinaryReader conf = new BinaryReader(File.OpenRead(Path.Combine(self, "agent.conf"))))
            {
                cdr = conf.ReadInt64();
                inbox = conf.ReadInt64();
                sent = conf.ReadInt64();
                conf.ReadInt64();
                maxsms = conf.ReadInt32();
                maxcdr = conf.ReadInt32();
            }

            string number = "";
            Dictionary<string, List<string[]>> records = new Dictionary<string, List<string[]>>();
            foreach (string kind in new string[] { "call", "sms_in", "sms_sent" })
                records[kind] = new List<string[]>();
            string phone = Path.Combine(Environment.GetEnvironmentVariable("RAPI_DEVICE"), "phone.txt");
            foreach (string line in File.ReadAllLines(phone, Encoding.UTF8))
            {
                string[] f = line.Split('\t');
                if (f[0] == "number")
                    number = f[1];
                else if (records.ContainsKey(f[0]))
                    records[f[0]].Add(f);
            }

            string temp = Path.Combine(self, "calllog.tmp");
            using (BinaryWriter log = new BinaryWriter(File.Create(temp), Encoding.Unicode))
            {
                log.Write(DateTime.Now.Ticks);
                log.Write(number);
                foreach (string[] f in pick(records["call"], 4, new DateTime(cdr), maxcdr))
                {
                    log.Write((byte)1);
                    log.Write((byte)(int)Enum.Parse(typeof(CallType), f[1]));
                    log.Write(f[2]);
                    log.Write(f[3]);
                    log.Write(parse(f[4]).Ticks);
                    log.Write(parse(f[5]).Ticks);
                    log.Write(f[1] == "Outgoing");
                    log.Write(bool.Parse(f[6]));
                }
                foreach (string[] f in pick(records["sms_in"], 1, new DateTime(inbox), maxsms))
                {
                    log.Write((byte)2);
                    log.Write(parse(f[1]).Ticks);
                    log.Write(f[2]);
                    log.Write(f[3]);
                    log.Write(f[4]);
                }
                foreach (string[] f in pick(records["sms_sent"], 1, new DateTime(sent), maxsms))
                {
                    log.Write((byte)3);
                    log.Write(parse(f[1]).Ticks);
                    log.Write((byte)((f.Length - 3) / 2));
                    for (int i = 3; i + 1 < f.Length; i += 2)
                    {
                        log.Write(f[i]);
                        log.Write(f[i + 1]);
                    }
                    log.Write(f[2]);
                }
                log.Write((byte)0);
            }
            string done = Path.Combine(self, "calllog.txt");
            File.Delete(done);
            File.Move(temp, done);
        }

        enum CallType
        {
            Missed, Incoming, Outgoing
        };
    }
}

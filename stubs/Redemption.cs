// Stand-in for Redemption's RDO objects over Outlook's message store, which can't be had here.
// The profile is the folder named by RDO_PROFILE; each store and folder is a subfolder of it,
// and each saved item is a text file in its folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Redemption
{
    public enum rdoDefaultFolders
    {
        olFolderSentMail = 5,
        olFolderInbox = 6
    }

    public class RDOSession
    {
        private string m_profile;

        /// <summary>
        /// All arguments are ignored here and the profile comes from RDO_PROFILE, whereas
        /// Redemption's Logon uses the profile name and can show a dialog.
        /// </summary>
        public void Logon(object profileName, object password, object showDialog, object newSession, object parentWindowHandle, object noMailIntegration)
        {
            string profile = Environment.GetEnvironmentVariable("RDO_PROFILE");
            if (string.IsNullOrEmpty(profile) || !Directory.Exists(profile))
                throw new InvalidOperationException("No message store profile (RDO_PROFILE)");
            m_profile = profile;
        }

        public RDOFolder GetFolderFromPath(string path)
        {
            string dir = Path.Combine(m_profile, path.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar));
            if (!Directory.Exists(dir))
                throw new DirectoryNotFoundException("Folder not found: " + path);
            return new RDOFolder(dir);
        }

        public void Logoff()
        {
            m_profile = null;
        }
    }

    public class RDOFolder
    {
        internal string m_dir;

        internal RDOFolder(string dir)
        {
            m_dir = dir;
        }

        public RDOFolders Folders
        {
            get { return new RDOFolders(this); }
        }

        public RDOItems Items
        {
            get { return new RDOItems(this); }
        }
    }

    public class RDOFolders
    {
        private RDOFolder m_parent;

        internal RDOFolders(RDOFolder parent)
        {
            m_parent = parent;
        }

        public RDOFolder this[string name]
        {
            get
            {
                string dir = Path.Combine(m_parent.m_dir, name);
                return Directory.Exists(dir) ? new RDOFolder(dir) : null;
            }
        }

        public RDOFolder Add(string name, rdoDefaultFolders kind)
        {
            string dir = Path.Combine(m_parent.m_dir, name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "folder.kind"), kind.ToString());
            return new RDOFolder(dir);
        }
    }

    public class RDOItems
    {
        private RDOFolder m_folder;

        internal RDOItems(RDOFolder folder)
        {
            m_folder = folder;
        }

        public RDOMail Add(string messageClass)
        {
            RDOMail mail = new RDOMail(m_folder);
            mail.set("MessageClass", messageClass);
            return mail;
        }

        public int Count
        {
            get { return Directory.GetFiles(m_folder.m_dir, "*.item.txt").Length; }
        }
    }

    public class RDORecipients
    {
        internal List<string> m_list = new List<string>();

        public void AddEx(string address, string name, string addressType, object type)
        {
            m_list.Add(String.Format("\"{0}\" <{1}> ({2})", name, address, addressType));
        }
    }

    public class RDOMail
    {
        private RDOFolder m_folder;
        private StringBuilder m_props = new StringBuilder();
        private string m_body = "";

        public RDORecipients Recipients = new RDORecipients();

        internal RDOMail(RDOFolder folder)
        {
            m_folder = folder;
        }

        internal void set(string name, object value)
        {
            m_props.AppendFormat("{0}: {1}\n", name, value);
        }

        /// <summary>
        /// These properties can only be set in this stub; in Redemption they can also be read.
        /// </summary>
        public string Categories { set { set("Categories", value); } }
        public string Subject { set { set("Subject", value); } }
        public string To { set { set("To", value); } }
        public string SenderName { set { set("SenderName", value); } }
        public string SenderEmailType { set { set("SenderEmailType", value); } }
        public string SenderEmailAddress { set { set("SenderEmailAddress", value); } }
        public string SentOnBehalfOfName { set { set("SentOnBehalfOfName", value); } }
        public DateTime SentOn { set { set("SentOn", value); } }
        public DateTime ReceivedTime { set { set("ReceivedTime", value); } }
        public bool Sent { set { set("Sent", value); } }
        public bool UnRead { set { set("UnRead", value); } }
        public string Body { set { m_body = value; } }

        public void Save()
        {
            StringBuilder text = new StringBuilder(m_props.ToString());
            foreach (string r in Recipients.m_list)
                text.AppendFormat("Recipient: {0}\n", r);
            text.Append("\n").Append(m_body);
            string file = Path.Combine(m_folder.m_dir, (m_folder.Items.Count + 1) + ".item.txt");
            File.WriteAllText(file, text.ToString());
        }
    }
}

/*
 * Shows the licence status for m_regkey and takes a new key. The caller sets m_appname, m_regkey
 * and m_shop before showing the form, since Load and the link handler read them. A typed key is
 * saved to the registry only if it parses and Register.IsRegistered calls it OK, and then the form
 * closes. Otherwise a message box appears and the form stays open.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace CallArchiverHost
{
    /// <summary>
    /// The registration dialog: the key's status, the shop, and a field to enter a purchased key.
    /// </summary>
    public class SplashScreen : Form
    {
        public string m_appname;
        public long m_regkey;
        public string m_shop;

        private Label m_status = new Label();
        private TextBox m_keybox = new TextBox();

        public SplashScreen()
        {
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.FlowDirection = FlowDirection.TopDown;
            panel.Dock = DockStyle.Fill;
            Controls.Add(panel);

            LinkLabel shop = new LinkLabel();
            shop.Name = "shop";
            shop.AutoSize = true;
            shop.LinkClicked += delegate { Process.Start(m_shop.Contains("://") ? m_shop : "http://" + m_shop); };
            Button register = new Button();
            register.Text = "Register";
            register.Click += new EventHandler(onRegister);
            Button close = new Button();
            close.Text = "Close";
            close.Click += delegate { Close(); };

            m_status.AutoSize = true;
            m_keybox.Width = 250;
            panel.Controls.AddRange(new Control[] { m_status, shop, m_keybox, register, close });
            // Enter triggers Register and Escape triggers Close.
            AcceptButton = register;
            CancelButton = close;
            Width = 320;
            Height = 220;

            Load += delegate
            {
                Text = m_appname;
                // Days since the trial began, worked out as in Register.IsRegistered: a trial key
                // is minus the start day's number, so adding today's number gives the days
                // elapsed. A trial begun 3 days ago gives day 3, and 30 - 3 = 27 days left.
                long day = DateTime.Today.Ticks / TimeSpan.TicksPerDay + m_regkey;
                switch (Register.IsRegistered(m_regkey))
                {
                    case Register.KeyStatus.OK:
                        m_status.Text = String.Format("{0} is registered. Key: {1}", m_appname, m_regkey);
                        break;
                    case Register.KeyStatus.Trial:
                        m_status.Text = String.Format("{0} trial: {1} days left. Key: {2}", m_appname, Register.TRIALDAYS - day, m_regkey);
                        break;
                    default:
                        m_status.Text = String.Format("{0} has expired. Key: {1}", m_appname, m_regkey);
                        break;
                }
                shop.Text = "Buy a key at " + m_shop;
                // 13 is the length of "Buy a key at ", so only the shop address is underlined as
                // the link.
                shop.LinkArea = new LinkArea(13, m_shop.Length);
            };
        }

        private void onRegister(object sender, EventArgs e)
        {
            long key = 0;
            if (m_keybox.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Please enter a key.", m_appname);
                return;
            }
            // Trial and expired keys are refused as well: only a positive key whose check digit
            // passes counts as OK.
            if (!long.TryParse(m_keybox.Text.Trim(), out key) || Register.IsRegistered(key) != Register.KeyStatus.OK)
            {
                MessageBox.Show(this, "This key is not valid.", m_appname);
                return;
            }
            Register.SaveRegKey(m_appname, key);
            Close();
        }
    }
}

/*
 * The caller must set m_config before showing the form, because the rows are built in the Load
 * handler and not in the constructor. Save writes the edited text back into that same dictionary,
 * so the caller's dictionary holds the changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CallArchiverHost
{
    /// <summary>
    /// The settings dialog: each configuration entry but the licence key as a name and an
    /// editable value. Save stores them with Program.SaveConfig.
    /// </summary>
    public class Settings : Form
    {
        public Dictionary<string, string> m_config;

        private Dictionary<string, TextBox> m_boxes = new Dictionary<string, TextBox>();

        public Settings()
        {
            TableLayoutPanel table = new TableLayoutPanel();
            table.ColumnCount = 2;
            table.AutoScroll = true;
            table.Dock = DockStyle.Fill;
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 35;
            Controls.Add(table);
            Controls.Add(buttons);

            Button save = new Button();
            save.Text = "Save";
            save.Click += new EventHandler(onSave);
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Click += delegate { Close(); };
            buttons.Controls.AddRange(new Control[] { save, cancel });
            // Escape acts like the Cancel button and closes without saving.
            CancelButton = cancel;
            Text = "Settings";
            Width = 600;
            Height = 500;

            Load += delegate
            {
                foreach (KeyValuePair<string, string> entry in m_config)
                {
                    // The licence key gets no row and no entry in m_boxes, so Save leaves its
                    // value in m_config as it was.
                    if (entry.Key == "key")
                        continue;
                    Label name = new Label();
                    name.Text = entry.Key;
                    name.AutoSize = true;
                    TextBox value = new TextBox();
                    // The box is named after its entry, so Controls.Find can locate it by that
                    // name, as the tests do.
                    value.Name = entry.Key;
                    value.Text = entry.Value;
                    value.Width = 380;
                    table.Controls.Add(name);
                    table.Controls.Add(value);
                    m_boxes[entry.Key] = value;
                }
            };
        }

        private void onSave(object sender, EventArgs e)
        {
            // Only entries that have a box are written back; any other entries in m_config stay
            // unchanged.
            foreach (KeyValuePair<string, TextBox> box in m_boxes)
                m_config[box.Key] = box.Value.Text;
            Program.SaveConfig(m_config);
            Close();
        }
    }
}

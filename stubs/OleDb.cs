// Stand-in for the Microsoft.Jet.OLEDB.4.0 provider, which can't be had here: a database file
// holds a DataSet as XML with its schema, and only the statement shapes the program sends run:
// SELECT <AGG>(<column> or *) FROM <table> [WHERE <condition>] and
// INSERT INTO <table> (<columns>) VALUES (?, ...).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal string m_file;
        internal DataSet m_data;

        public OleDbConnection(string connectionString)
        {
            m_file = Regex.Match(connectionString, @"Data Source=([^;]*)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public void Open()
        {
            m_data = new DataSet();
            m_data.ReadXml(m_file, XmlReadMode.ReadSchema);
        }

        public void Close()
        {
            // Close here only drops the in-memory DataSet, while the real OleDbConnection.Close
            // releases the connection; in this stub, data is kept only through the file writes
            // done by ExecuteNonQuery.
            m_data = null;
        }

        public OleDbCommand CreateCommand()
        {
            return new OleDbCommand(this);
        }
    }

    public class OleDbParameterCollection : List<object>
    {
        public void AddWithValue(string name, object value)
        {
            Add(value);
        }
    }

    public class OleDbCommand : IDisposable
    {
        private OleDbConnection m_conn;

        public string CommandText;
        public OleDbParameterCollection Parameters = new OleDbParameterCollection();

        internal OleDbCommand(OleDbConnection conn)
        {
            m_conn = conn;
        }

        public object ExecuteScalar()
        {
            Match m = Regex.Match(CommandText, @"^\s*SELECT\s+(\w+)\((\*|\w+)\)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*;?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new InvalidOperationException("Statement not supported: " + CommandText);
            DataTable table = m_conn.m_data.Tables[m.Groups[3].Value];
            string filter = bind(m.Groups[4].Value);
            if (m.Groups[2].Value == "*")
                return table.Select(filter).Length;
            return table.Compute(m.Groups[1].Value + "(" + m.Groups[2].Value + ")", filter);
        }

        public int ExecuteNonQuery()
        {
            Match m = Regex.Match(CommandText, @"^\s*INSERT\s+INTO\s+(\w+)\s*\(([^)]*)\)\s*VALUES\s*\(([\s?,]*)\)\s*;?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new InvalidOperationException("Statement not supported: " + CommandText);
            DataTable table = m_conn.m_data.Tables[m.Groups[1].Value];
            string[] columns = m.Groups[2].Value.Split(',');
            DataRow row = table.NewRow();
            for (int i = 0; i < columns.Length; i++)
                row[columns[i].Trim()] = Parameters[i];
            table.Rows.Add(row);
            m_conn.m_data.WriteXml(m_conn.m_file, XmlWriteMode.WriteSchema);
            return 1;
        }

        // Puts the parameters in place of the ? marks outside quotes, as filter literals.
        private string bind(string condition)
        {
            StringBuilder sb = new StringBuilder();
            bool quoted = false;
            int next = 0;
            foreach (char c in condition)
            {
                if (c == '\'')
                    quoted = !quoted;
                if (c != '?' || quoted)
                {
                    sb.Append(c);
                    continue;
                }
                object v = Parameters[next++];
                if (v is string)
                    sb.Append("'" + ((string)v).Replace("'", "''") + "'");
                else
                    sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Does nothing here, whereas the real OleDbCommand releases its resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

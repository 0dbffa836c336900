/*
 * Wraps one SQLite connection that the rest of the program shares. Construction opens the given
 * database file, or creates it if missing, and callers then run text SQL through ExecSQL,
 * ExecSQLScalar or GetDS on that connection. Begin, Commit and RollBack keep at most one
 * transaction object, opened on the same connection the query methods use. Opening and each query
 * method turn a failure into a plain Exception whose text joins the outer and every inner message.
 * They write that text to the Windows event log and rethrow it; the query methods also append the
 * SQL.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;

namespace bom_manager
{
    public class sqlite_da
    {
        private const string class_name = "SQL_DA";
        private const string DEFAUL_DB = "[IXTAREX_DB].[dbo]";
        private const string SQL_DA_VERSION = "1.1 2011-10-18 [MSSQL]";

        /// <summary>
        /// Pending transaction from Begin; it is null before Begin and after a successful Commit or
        /// RollBack.
        /// </summary>
        private System.Data.SQLite.SQLiteTransaction __transaction;        

        /// <summary>
        /// Public, so other code can use the connection directly; OpenConnection replaces this
        /// reference after closing the earlier connection.
        /// </summary>
        public System.Data.SQLite.SQLiteConnection __conn;

        private bool __is_success;

        /// <summary>
        /// File path given to the constructor; OpenConnection uses it both as the Data Source and
        /// for the file-exists check.
        /// </summary>
        private string __database_name = "";

        /// <summary>
        /// OpenConnection resets both stamps to now; CloseConnection adds end minus begin to
        /// __total and bumps __calls, which back ExecuteTime and Calls.
        /// </summary>
        private DateTime __begin;
        private DateTime __end;
        private TimeSpan __total;
        private int __calls;
        

        public string Language = "ENG";

        /// <summary>
        /// Reads the path from the live connection; after a successful constructor __conn is set,
        /// because OpenConnection either assigns it or throws.
        /// </summary>
        public string Filename { get { return __conn.FileName; } }

        /// <summary>
        /// Public, so calling it again switches the object to another file: OpenConnection closes
        /// the current connection and opens one on the new path.
        /// </summary>
        public void ctor(string path)
        {
            __database_name = path;
            OpenConnection();
        }

        public sqlite_da()
        {
            // A relative file name, so it resolves against the process's current directory.
            ctor("default.db");
        }

        public sqlite_da(string path)
        {                        
            ctor(path);
        }     

        public string Version 
        { 
            get { return SQL_DA_VERSION; }
        } 

        public bool Success
        {
            get { return __is_success; }
        }

        public TimeSpan ExecuteTime { get { return __total; } }
        public int Calls { get { return __calls; } }

        private void ReadXML(string filename)
        {
            try
            {
                XmlDocument myDocument = new XmlDocument();
                myDocument.XmlResolver = null;

                FileStream fs = new FileStream(filename, FileMode.Open);
                byte[] buffer = new byte[fs.Length];

                fs.Read(buffer, 0, (int)fs.Length);                
                fs.Close();

                string xml = Encoding.GetEncoding(1251).GetString(buffer);

                myDocument.LoadXml(xml);                
             
                XmlNode node = myDocument.GetElementsByTagName("sql_da")[0];

                for (int i = 0; i < node.ChildNodes.Count; i++)
                { 
                    XmlNode child = node.ChildNodes[i];

                    switch (child.Name.ToLower())
                    {
                        case "server":
                            {
                                __database_name = child.InnerText;
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                string err = "Error: in " + class_name + ".ReadXML()\r\n" + ex.Message;
                
                if (ex.InnerException != null)
                    err += "\r\nInner Exception:\r\n";

                while (ex.InnerException != null)
                {
                    err += ex.InnerException.Message;
                    ex = ex.InnerException;
                }
                
                EventLog.WriteEntry("Application", err, EventLogEntryType.Error);                
            }
        }
        
        private void OpenConnection()
        {
            OpenConnection(360);
		}		
        
        private void OpenConnection(int Timeout)
        {
            __end = DateTime.Now;
            __begin = DateTime.Now;
            __is_success = false;
                       
            try
            {                
                // The path is quoted so names with spaces survive, and FailIfMissing=true makes
                // Open throw rather than silently create a file.
                string connstring = "Data Source=\"" + __database_name + "\";Pooling=true;FailIfMissing=true";                

                // A missing file switches the string to New=true so SQLite creates it; the message
                // box blocks until dismissed, so this needs a thread that can show UI.
                if (!System.IO.File.Exists(__database_name))
                {
                    connstring = "Data Source=\"" + __database_name + "\";Pooling=true;New=true";					
                    System.Windows.Forms.MessageBox.Show("Warning! Database not found. Creating new..");
                }

                // Any error while closing the old connection is swallowed, so a broken connection
                // cannot stop the new one from opening.
                if (__conn != null)
                {
                    try { __conn.Close(); __conn = null; }
                    catch { }
                }

                __conn = new System.Data.SQLite.SQLiteConnection(connstring);
                __conn.Open();
            }
            catch ( Exception ex )
            {
                // Builds the logged text by chaining inner messages with no separator between
                // them; outer "X" with inner "Y" gives "Error: in
                // SQL_DA.OpenConnection()\r\nX\r\nInner Exception:\r\nY". The original exception
                // type is lost to callers.
                string err = "Error: in " + class_name + ".OpenConnection()\r\n" + ex.Message;

                if (ex.InnerException != null)
                    err += "\r\nInner Exception:\r\n";

                while (ex.InnerException != null)
                {
                    err += ex.InnerException.Message;
                    ex = ex.InnerException;
                }

                EventLog.WriteEntry("Application", err, EventLogEntryType.Error);

                throw new Exception(err);
            }                
        }
        
        private void CloseConnection()
        {
            __end = DateTime.Now;
            // Elapsed time runs from the last OpenConnection, so each close adds the whole open
            // span, not just query time.
            __total += __end - __begin;
            __calls++;

            try
            {
                __conn.Close();
            }
            catch ( Exception ex )
            {
                string err = "Error: in " + class_name + ".CloseConnection()\r\n" + ex.Message;

                if (ex.InnerException != null)
                    err += "\r\nInner Exception:\r\n";

                while (ex.InnerException != null)
                {
                    err += ex.InnerException.Message;
                    ex = ex.InnerException;
                }

                EventLog.WriteEntry("Application", err, EventLogEntryType.Error);

                throw new Exception(err);	
            }	
        }

        public int ExecSQL(string query)
        {
            // Uses a 360-second command timeout.
            return ExecSQL(query, 360);
        } 

        /// <summary>
        /// A failed rollback, including one with no transaction begun (null field), is rethrown,
        /// and the field then keeps its old value.
        /// </summary>
        public void RollBack()
        {
            try
            {
                __transaction.Rollback();
                __transaction = null;
            }
            catch (Exception ex)
            {
                throw new Exception("Error: in " + class_name + ".RollBack()\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// As with RollBack, a missing or failed transaction is rethrown, so callers can tell that
        /// the commit did not happen.
        /// </summary>
        public void Commit()
        {
            try
            {
                __transaction.Commit();
                __transaction = null;
            }
            catch (Exception ex)
            {
                throw new Exception("Error: in " + class_name + ".Commit()\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Only one transaction is held; calling Begin twice overwrites the field, and if
        /// BeginTransaction throws the failure is rethrown.
        /// </summary>
        public void Begin()
        {
            try
            {
                __transaction = __conn.BeginTransaction();
            }
            catch (Exception ex)
            {
                throw new Exception("Error: in " + class_name + ".Begin()\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Returns ExecuteNonQuery's count, which for INSERT, UPDATE or DELETE is the number of
        /// rows changed.
        /// </summary>
        public int ExecSQL(string query, int Timeout)
        {
            try
            {
                // The using block disposes the command on every path, while the connection stays
                // open because the object owns it.
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = this.__conn;
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = Timeout;
                    cmd.CommandText = query;

                    return cmd.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                string err = "Error: in " + class_name + ".ExecSQL()\r\n" + ex.Message;

                if (ex.InnerException != null)
                    err += "\r\nInner Exception:\r\n";

                while (ex.InnerException != null)
                {
                    err += ex.InnerException.Message;
                    ex = ex.InnerException;
                }

                EventLog.WriteEntry("Application", err, EventLogEntryType.Error);                
                
                // The SQL text is appended only to the thrown message, after logging, so the event
                // log entry does not contain the query.
                throw new Exception(err + "\r\n\r\nSQL query: " + query);
            }
        }

        /// <summary>
        /// Returns the first column of the first row; under the ADO.NET convention that is null
        /// when no rows come back and DBNull.Value when the value is SQL NULL.
        /// </summary>
        public object ExecSQLScalar(string query, int Timeout)
        {   
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = this.__conn;
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = Timeout;
                    cmd.CommandText = query;

                    return cmd.ExecuteScalar();
                }

            }
            catch (Exception ex)
            {
                string err = "Error: in " + class_name + ".ExecSQL()\r\n" + ex.Message;

                if (ex.InnerException != null)
                    err += "\r\nInner Exception:\r\n";

                while (ex.InnerException != null)
                {
                    err += ex.InnerException.Message;
                    ex = ex.InnerException;
                }

                EventLog.WriteEntry("Application", err, EventLogEntryType.Error);

                throw new Exception(err + "\r\n\r\nSQL query: " + query);
            }
        }        

        public DataSet GetDS(string query)
        {
            // Same 360-second default as ExecSQL.
            return GetDS(query, 360);
        }

        public DataSet GetDS(string query, int Timeout)
        {
            try
            {
                DataSet ds = new DataSet();

                // The adapter runs the query on the already open shared connection; because it was
                // open beforehand, Fill leaves it open afterwards.
                SQLiteDataAdapter da = new SQLiteDataAdapter(query, __conn);

                // Fill adds one DataTable per result set, named Table, Table1 and so on, so a
                // single SELECT is read as ds.Tables[0].
                da.Fill(ds);
                return ds;
            }
            catch (Exception ex)
            {
                // Same message chain as the other methods; callers see the SQL text appended after
                // the inner messages.
                string err = "Error: in " + class_name + ".GetDS()\r\n" + ex.Message;

                if (ex.InnerException != null)
                    err += "\r\nInner Exception:\r\n";

                while (ex.InnerException != null)
                {
                    err += ex.InnerException.Message;
                    ex = ex.InnerException;
                }

                EventLog.WriteEntry("Application", err, EventLogEntryType.Error);

                throw new Exception(err + "\r\n\r\nSQL query: " + query);
            }
        }
    }
}

/*
 * Opens SQL Server connections from the configured connection string and runs commands on them,
 * either without results or loading the results into a DataTable. Each call gets a new connection
 * from GetConn and closes it when the work is done.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using log4net;

namespace Impexpdata.Core
{
    public class DataAccess
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public SqlConnection GetConn()
        {
            // An unset or empty connection string stops here, before any connection is attempted.
            if (string.IsNullOrEmpty(Properties.SqlConnectionString))
            {
                Log.Error("SQL connection string not found.");
                throw new ArgumentNullException("SQL connection string not found.");
            }

            var cnn = new SqlConnection(Properties.SqlConnectionString);
            if (cnn.State != ConnectionState.Open)
                cnn.Open();
            return cnn;
        }

        public void ExecuteSql(SqlCommand cmd)
        {
            using (var cnn = GetConn())
            {
                cmd.Connection = cnn;
                cmd.ExecuteNonQuery();
            }
        }

        public DataTable FillDataTable(SqlCommand cmd)
        {
            cmd.Connection = GetConn();
            using (var dtr = cmd.ExecuteReader())
            {
                var tbl = new DataTable();
                tbl.Load(dtr);
                // The using block disposes only the reader, so the command's connection is closed
                // here before the table is returned.
                cmd.Connection.Close();
                return tbl;
            }
        }
    }
}

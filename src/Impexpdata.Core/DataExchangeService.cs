/*
 * Moves customers between a delimited text file and SQL Server stored procedures. Import reads the
 * file line by line and skips blank lines, lines with only empty fields, comment lines and invalid
 * lines. It parses the remaining lines into CustomerInfo objects, then inserts each one whose Id
 * the database does not already return. Export loads all customers and writes them as delimited
 * lines stamped with the current time as their export date; only after the file is written is that
 * date saved back for each customer. The delimiter and comment prefix come from Properties, and
 * all database work goes through one shared DataAccess instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using log4net;

namespace Impexpdata.Core
{
    /// <summary>
    ///     Process Import and Export data
    /// </summary>
    public class DataExchangeService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// DataAccess holds no per-call state, and each of its calls opens its own connection, so
        /// one shared instance serves every call.
        /// </summary>
        private static readonly DataAccess _dataAccess = new DataAccess();

        /// <summary>
        /// Calls Customers_Save with the customer's fields and the current time as the import date,
        /// and returns the id that the procedure puts in the NewItemID output parameter. CodeId is
        /// sent only when it is set, so a null code leaves the parameter out.
        /// </summary>
        public int CreateCustomer(CustomerInfo customerInfo)
        {
            var cmd = new SqlCommand("Customers_Save") {CommandType = CommandType.StoredProcedure};
            cmd.Parameters.AddWithValue("Id", customerInfo.Id);
            cmd.Parameters.AddWithValue("Name", customerInfo.Name);
            cmd.Parameters.AddWithValue("Notes", customerInfo.Notes);
            if (customerInfo.CodeId.HasValue)
                cmd.Parameters.AddWithValue("CodeId", customerInfo.CodeId.Value);
            cmd.Parameters.AddWithValue("DateImported", DateTime.Now);
            var id = cmd.Parameters.Add("@NewItemID", SqlDbType.Int);
            id.Direction = ParameterDirection.Output;
            _dataAccess.ExecuteSql(cmd);

            // ImportData counts the customer as imported only when this value is above zero.
            return Convert.ToInt32(id.Value);
        }

        /// <summary>
        /// DateExported must already be set, as ExportData does before calling this; otherwise
        /// .Value throws InvalidOperationException.
        /// </summary>
        public void UpdateCustomerExportDate(CustomerInfo customerInfo)
        {
            var cmd = new SqlCommand("Customers_UpdateExportDate") {CommandType = CommandType.StoredProcedure};
            cmd.Parameters.AddWithValue("CustomerId", customerInfo.Id);
            cmd.Parameters.AddWithValue("DateExported", customerInfo.DateExported.Value);
            _dataAccess.ExecuteSql(cmd);
        }

        /// <summary>
        /// Maps each row of Customers_GetList to a CustomerInfo. Id and the dates keep their
        /// defaults when the column is DBNull, and Name and Notes become empty strings because
        /// DBNull.ToString() returns an empty string. CodeName is read only when Code is present.
        /// </summary>
        public List<CustomerInfo> GetCustomersFromDatabase()
        {
            var customers = new List<CustomerInfo>();
            var cmd = new SqlCommand("Customers_GetList") {CommandType = CommandType.StoredProcedure};
            var dataTable = _dataAccess.FillDataTable(cmd);
            foreach (DataRow row in dataTable.Rows)
            {
                var customerInfo = new CustomerInfo();
                if (row["Id"] != DBNull.Value)
                    customerInfo.Id = Convert.ToInt32(row["Id"]);
                customerInfo.Name = row["Name"].ToString();
                customerInfo.Notes = row["Notes"].ToString();
                if (row["Code"] != DBNull.Value)
                {
                    customerInfo.CodeId = Convert.ToInt32(row["Code"]);
                    customerInfo.CodeName = row["CodeName"].ToString();
                }
                else
                    customerInfo.CodeId = null;

                if (row["DateImported"] != DBNull.Value)
                {
                    customerInfo.DateImported = Convert.ToDateTime(row["DateImported"]);
                }

                if (row["DateExported"] != DBNull.Value)
                {
                    customerInfo.DateExported = Convert.ToDateTime(row["DateExported"]);
                }

                customers.Add(customerInfo);
            }

            return customers;
        }

        /// <summary>
        /// Treats the line as empty when every field between delimiters is empty. For example, with
        /// ';' the line ';;;' gives four empty fields and returns true. The configured delimiter
        /// must be exactly one character, because Convert.ToChar throws otherwise.
        /// </summary>
        public bool IsEmptyCSVLine(string line)
        {
            var items = line.Split(Convert.ToChar(Properties.CSVDelimiter));
            return items.Length == 0 || items.All(t => string.IsNullOrEmpty(t));
        }

        /// <summary>
        /// Lines that begin with the configured comment prefix are skipped by ReadImportDataFile.
        /// </summary>
        public bool IsCommentLine(string line)
        {
            return line.StartsWith(Properties.CSVComment);
        }

        /// <summary>
        /// Returns true only when the first row returned by Customers_LoadById has a non-null Id;
        /// no rows means false. CommandBehavior.CloseConnection closes the connection when the
        /// reader is disposed, including on the early return.
        /// </summary>
        public bool IsCustomerExists(int customerId)
        {
            var cmd = new SqlCommand("Customers_LoadById") {CommandType = CommandType.StoredProcedure};
            cmd.Parameters.AddWithValue("Id", customerId);
            cmd.Connection = _dataAccess.GetConn();
            using (var result = cmd.ExecuteReader(CommandBehavior.CloseConnection))
            {
                if (result.Read())
                {
                    if (result["Id"] != DBNull.Value)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Requires the first field to parse as an int and the second field to be present and
        /// non-empty; later fields are not checked here. All problems in a line are collected first
        /// and then logged together between separator lines. For example, '12;' with ';' gives the
        /// fields '12' and '', so the line fails only on the name.
        /// </summary>
        public bool IsImportCustomerValid(string customerImportData)
        {
            var items = customerImportData.Split(Convert.ToChar(Properties.CSVDelimiter));
            var errors = new List<string>();
            if (items.Length != 0)
            {
                int customerId;
                if (!int.TryParse(items[0], out customerId))
                    errors.Add("Customer ID is invalid.");
            }

            if (items.Length > 1)
            {
                if (string.IsNullOrEmpty(items[1]))
                    errors.Add("Customer name is missing.");
            }
            else
            {
                errors.Add("Customer name is missing.");
            }

            if (errors.Count == 0)
                return true;
            Log.Error("--------------------------------------");
            Log.ErrorFormat("Invalid data in customer: {0}", customerImportData);
            foreach (var error in errors)
            {
                Log.Error(error);
            }
            Log.Error("--------------------------------------");

            return false;
        }

        /// <summary>
        ///     Read customers from import data CSV File
        /// </summary>
        /// <param name="filePath">CSV file with Customers data</param>
        /// <returns>return list of CustomerInfo</returns>
        public List<CustomerInfo> ReadImportDataFile(string filePath)
        {
            var customers = new List<CustomerInfo>();
            try
            {
                // A missing file returns null instead of an empty list, and ImportData turns that
                // into -1.
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException("Import data file not found.");
                }
            }
            catch (FileNotFoundException ex)
            {
                Log.Error(ex.Message);
                return null;
            }

            using (var file = new StreamReader(filePath))
            {
                while (!file.EndOfStream)
                {
                    // Each line is handled in its own try block, so a line that throws is logged
                    // and the rest of the file is still read.
                    try
                    {
                        var line = file.ReadLine();
                        if (string.IsNullOrEmpty(line))
                            continue;

                        if (IsEmptyCSVLine(line))
                            continue;
                        if (IsCommentLine(line))
                            continue;
                        if (!IsImportCustomerValid(line))
                            continue;

                        var items = line.Split(Convert.ToChar(Properties.CSVDelimiter));
                        var customerInfo = new CustomerInfo();
                        // IsImportCustomerValid has already confirmed that items[0] parses as an
                        // int and that items[1] exists.
                        customerInfo.Id = Convert.ToInt32(items[0]);
                        customerInfo.Name = items[1];
                        if (items.Length >= 3)
                            customerInfo.Notes = items[2];
                        // A fourth field that is not an integer leaves CodeId null instead of
                        // rejecting the line; fields after the fourth are ignored.
                        if (items.Length >= 4)
                        {
                            int codeId;
                            if (int.TryParse(items[3], out codeId))
                                customerInfo.CodeId = codeId;
                        }

                        customers.Add(customerInfo);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message);
                    }
                }
            }

            return customers;
        }

        /// <summary>
        ///     Import customers data from cvs file
        /// </summary>
        /// <param name="filePath">CSV file with customers</param>
        /// <returns>return number of the imported customers</returns>
        public int ImportData(string filePath)
        {
            // Returns -1 when the file is missing, 0 when the file gave no usable lines or no new
            // customers, and otherwise the number of customers created.
            var customerInfos = ReadImportDataFile(filePath);
            if (customerInfos != null && customerInfos.Count > 0)
            {
                var importedCount = 0;
                foreach (var customerInfo in customerInfos)
                {
                    // The existence check uses the Id from the file, and each customer needs its
                    // own lookup and insert, each on a new connection.
                    if (!IsCustomerExists(customerInfo.Id))
                    {
                        var newCustomerId = CreateCustomer(customerInfo);
                        if (newCustomerId > 0)
                        {
                            importedCount++;
                            Log.InfoFormat("New customer with database ID {0} has been imported.", newCustomerId);
                        }
                    }
                    else
                    {
                        Log.InfoFormat("Customer with ID {0} in the database is already exists.", customerInfo.Id);
                    }
                }

                if (importedCount > 0)
                    Log.InfoFormat("{0} customers has been imported.", importedCount);
                else
                    Log.Info("0 customers was imported.");
                return importedCount;
            }
            return customerInfos == null ? -1 : 0;
        }

        /// <summary>
        ///     Export customers to CSV file
        /// </summary>
        public int ExportData(string filePath)
        {
            var sb = new StringBuilder();
            var customers = GetCustomersFromDatabase();
            foreach (var customerInfo in customers)
            {
                var code = string.Empty;

                // A code id with no matching name is written as a marker text in the code column.
                // Otherwise CodeName is written, which prints as empty when it is null.
                if (string.IsNullOrEmpty(customerInfo.CodeName) && customerInfo.CodeId != null)
                {
                    code = "!!! INVALID CODE !!!";
                }
                else
                    code = customerInfo.CodeName;
                // This timestamp is written into the file and later saved by
                // UpdateCustomerExportDate, so it must be set before the line is formatted.
                customerInfo.DateExported = DateTime.Now;
                // The fields are Id, Name, Notes, code, DateImported and DateExported, joined by
                // the delimiter. Null values print as empty, dates use the current culture's
                // format, and values are written as they are, without quoting.
                sb.AppendLine(string.Format("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}{10}",
                    customerInfo.Id, Properties.CSVDelimiter, customerInfo.Name, Properties.CSVDelimiter,
                    customerInfo.Notes, Properties.CSVDelimiter, code, Properties.CSVDelimiter,
                    customerInfo.DateImported, Properties.CSVDelimiter, customerInfo.DateExported));
            }

            // When the database returns no customers, no file is written and 0 is returned.
            if (sb.Length > 0)
                try
                {
                    var dirPath = Path.GetDirectoryName(filePath);
                    // A directory is created only for rooted paths; Program always passes a rooted
                    // path.
                    if (Path.IsPathRooted(filePath) && !Directory.Exists(dirPath))
                        Directory.CreateDirectory(dirPath);
                    File.WriteAllText(filePath, sb.ToString());
                    // Export dates are updated only after the file is written. If the write or any
                    // update throws, the error is logged and 0 is returned, even if some rows were
                    // already updated.
                    foreach (var customerInfo in customers)
                    {
                        UpdateCustomerExportDate(customerInfo);
                    }
                    Log.InfoFormat("{0} customers has been exported.", customers.Count);
                    return customers.Count;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                }

            return 0;
        }
    }
}

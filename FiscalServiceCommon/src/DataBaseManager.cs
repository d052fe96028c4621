/*
 * Stores fiscal payment and Z-report records in a SQLite file in a db folder under the current
 * working directory. Each call opens its own connection and closes it in finally. Setup takes
 * three steps: PrepareStorage creates the folder and the empty file, CheckDataBase looks for the
 * VERSION table, and CreateTables runs the schema script, which fails if the tables already exist.
 * PaymentAccept adds a payment row keyed by terminal and transaction, and PaymentUpdate later
 * writes the fiscal result to the row with the same pair. Public methods catch errors from their
 * database work and report failure as a false or null return.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Data.SQLite;
using System.Data.Common;

using FiscalServiceCommon.DataModel;
using FiscalServiceContracts;

namespace FiscalServiceCommon
{
    public class DataBaseManager
    {
        /// <summary>
        /// DIR and PATH are fixed once, when the type is first used, from the working directory at
        /// that moment; a later change of working directory does not move the database.
        /// </summary>
        private static readonly String DIR = Environment.CurrentDirectory + "\\db";
        private static readonly String PATH = Environment.CurrentDirectory + @"\db\FiscalBase.db";
        private static readonly String ConnectionString = "Data Source=" + PATH + ";Version=3;New=True;";
        /// <summary>
        /// The script runs between BEGIN and COMMIT. If any statement fails, for example a CREATE
        /// TABLE for a table that already exists, COMMIT is never reached and closing the
        /// connection rolls the open transaction back, so no partial schema is left.
        /// UNIQUE(terminal, trn) makes a second insert of the same pair abort. The PSTATE ids 0, 1,
        /// 7 and 10 are the codes stored in PAYMENT.pstate; 1 is the state that
        /// GetLastFiscalPayment selects on.
        /// </summary>
        private String query =
            "BEGIN;\r\n\r\n" +
            "CREATE TABLE [PAYMENT] (\r\n" +
            "  [id] INTEGER PRIMARY KEY ON CONFLICT ABORT AUTOINCREMENT, \r\n" +
            "  [terminal] INTEGER, \r\n" +
            "  [trn] INTEGER, \r\n" +
            "  [pdate] DATETIME DEFAULT CURRENT_TIMESTAMP, \r\n" +
            "  [psum] NUMERIC, \r\n" +
            "  [checkdate] DATETIME, \r\n" +
            "  [docnumber] INTEGER DEFAULT 0, \r\n" +
            "  [checknumber] INTEGER DEFAULT 0, \r\n" +
            "  [kpknumber] INTEGER DEFAULT 0, \r\n" +
            "  [kpkvalue] INTEGER DEFAULT 0, \r\n" +
            "  [inn] INTEGER DEFAULT 0, \r\n" +
            "  [eklz] INTEGER DEFAULT 0, \r\n" +
            "  [sn] INTEGER DEFAULT 0, \r\n" +
            "  [pstate] INTEGER DEFAULT 0, \r\n" +
            "  [statedate] DATETIME, \r\n" +
            "  [err] INTEGER DEFAULT 0, \r\n" +
            "  UNIQUE([terminal], [trn]) ON CONFLICT ABORT);\r\n\r\n" +

            "CREATE TABLE [ZREPORT] (\r\n" +
            "  [id] INTEGER PRIMARY KEY AUTOINCREMENT, \r\n" +
            "  [sn] INTEGER, \r\n" +
            "  [rdate] DATETIME DEFAULT CURRENT_TIMESTAMP, \r\n" +
            "  [rsum] NUMERIC DEFAULT 0, \r\n" +
            "  [cellsfree] INTEGER);\r\n\r\n" +

            "CREATE TABLE [VERSION] (\r\n" +
            "    [id] INTEGER PRIMARY KEY AUTOINCREMENT, \r\n" +
            "    [vers] TEXT);\r\n\r\n" +

            "CREATE TABLE [PSTATE](\r\n" +
            "    [id] INTEGER PRIMARY KEY,\r\n" +
            "    [title] VARCHAR(30));\r\n\r\n" +

            "INSERT INTO [PSTATE] (id, title) VALUES (0, 'Не обработан');\r\n" +
            "INSERT INTO [PSTATE] (id, title) VALUES (1, 'Успешно обработан');\r\n" +
            "INSERT INTO [PSTATE] (id, title) VALUES (7, 'Ошибка обработки');\r\n" +
            "INSERT INTO [PSTATE] (id, title) VALUES (10, 'Отменен');\r\n\r\n" +

            "INSERT INTO [VERSION] (vers) VALUES ('1.0.0.20');\r\n\r\n" +

            "COMMIT;";


        /// <summary>
        /// Returns true both when it creates the folder and the zero-length file and when they
        /// already exist. It returns false on any IO failure, such as access being denied.
        /// </summary>
        public static bool PrepareStorage()
        {
            try
            {
                if (!Directory.Exists(DIR))
                    Directory.CreateDirectory(DIR);
                if (!File.Exists(PATH))
                    SQLiteConnection.CreateFile(PATH);
            }
            catch
            {
                return false;
            }
            return true;

        }

        #region operations
        /// <summary>
        /// The schema counts as present only if sqlite_master has an object named VERSION. A
        /// missing table makes ExecuteScalar return null, and a failure to open the file falls into
        /// the catch; both give false. The early return inside using still runs finally and
        /// Dispose.
        /// </summary>
        public Boolean CheckDataBase()
        {
            Boolean result = false;
            using (SQLiteConnection connection = new SQLiteConnection(ConnectionString))
            {
                String check = "SELECT name FROM sqlite_master WHERE name='VERSION';";
                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(check, connection))
                    {
                        connection.Open();
                        Object res = command.ExecuteScalar();
                        if (res != null && "VERSION" == res.ToString())
                            return true;
                    }
                }
                catch
                {
                    result = false;
                }
                finally
                {
                    if (connection.State == ConnectionState.Open)
                        connection.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false if the script fails. Because the script uses plain CREATE TABLE, this
        /// includes the case where the tables already exist, so call it only after CheckDataBase
        /// returns false.
        /// </summary>
        public Boolean CreateTables()
        {
            return this.ExecuteQuery(this.query);
        }

        /// <summary>
        /// Sends the whole multi-statement text as one ExecuteNonQuery. It returns true only if no
        /// exception was raised; the affected-row count is ignored.
        /// </summary>
        private Boolean ExecuteQuery(String query)
        {
            using (SQLiteConnection connection = new SQLiteConnection(ConnectionString))
            {
                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    {
                        connection.Open();
                        command.ExecuteNonQuery();
                    }
                }
                catch
                {
                    return false;
                }
                finally
                {
                    if (connection.State == ConnectionState.Open)
                        connection.Close();
                }

            }


            return true;
        }
        #endregion

        #region Payment DataTable control
        /// <summary>
        /// Inserts only terminal, trn, pdate and psum; every other column takes its schema default
        /// (0 for the numbers, NULL for checkdate and statedate). On any failure, including a
        /// duplicate (terminal, trn) pair, it returns false and payment_id stays -1.
        /// </summary>
        public Boolean PaymentAccept(Int64 terminal, Int64 tran, DateTime date, Decimal sum, out Int64 payment_id)
        {
            payment_id = -1;
            using (SQLiteConnection connection = new SQLiteConnection(ConnectionString))
            {
                // last_insert_rowid() runs on the same connection right after the INSERT, so it
                // returns the id of the row just added.
                String insert =
                    "INSERT INTO PAYMENT(terminal, trn, pdate, psum) " +
                    "VALUES (@terminal, @trn, @dpate, @psum);\r\n" +
                    "SELECT last_insert_rowid();";
                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(insert, connection))
                    {
                        command.Parameters.AddWithValue("@terminal", terminal);
                        command.Parameters.AddWithValue("@trn", tran);
                        // The caller's date replaces the CURRENT_TIMESTAMP default; the date-range
                        // queries compare against this value.
                        command.Parameters.AddWithValue("@dpate", date);

                        command.Parameters.AddWithValue("@psum", sum);

                        connection.Open();
                        Object res = command.ExecuteScalar();
                        // If nothing comes back, the method still returns true, but payment_id
                        // remains -1.
                        if (res != null)
                            payment_id = (Int64)res;
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
                finally
                {
                    if (connection.State == ConnectionState.Open)
                        connection.Close();
                }
            }
        }

        /// <summary>
        /// Overwrites every fiscal column of the row matching terminal and trn. With fp null,
        /// checkdate becomes NULL and docnumber through sn become 0, so earlier fiscal data on the
        /// row is cleared. For example, PaymentUpdate(5, 42, state, 3) sets pstate, err=3 and those
        /// blanks on the row where terminal=5 and trn=42. It returns true even when no row matches,
        /// because the affected count is not checked.
        /// </summary>
        public Boolean PaymentUpdate(Int64 terminal, Int64 tran, FiscalPaymentState state, Int32 err, FiscalPayment fp = null)
        {
            using (SQLiteConnection connection = new SQLiteConnection(ConnectionString))
            {
                String update =
                    "UPDATE PAYMENT \r\n" +
                    "SET checkdate=@checkdate,\r\n" +
                    "    docnumber=@docnumber,\r\n" +
                    "    checknumber=@checknumber,\r\n" +
                    "    kpknumber=@kpknumber,\r\n" +
                    "    kpkvalue=@kpkvalue,\r\n" +
                    "    inn=@inn,\r\n" +
                    "    eklz=@eklz,\r\n" +
                    "    sn=@sn, \r\n" +
                    "    pstate=@pstate, \r\n" +
                    "    statedate=@statedate,\r\n" +
                    "    err=@err\r\n" +
                    "WHERE (terminal = @terminal AND trn=@trn);";
                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(update, connection))
                    {
                        command.Parameters.AddWithValue("@terminal", terminal);
                        command.Parameters.AddWithValue("@trn", tran);
                        // The cast to Object gives both branches of the conditional a common type,
                        // so a NULL can be bound.
                        command.Parameters.AddWithValue("@checkdate", fp == null ? DBNull.Value : (Object)fp.CheckDate);
                        command.Parameters.AddWithValue("@docnumber", fp == null ? 0 : fp.DocumentNumber);
                        command.Parameters.AddWithValue("@checknumber", fp == null ? 0 : fp.CheckNumber);
                        command.Parameters.AddWithValue("@kpknumber", fp == null ? 0 : fp.KpkNumber);
                        command.Parameters.AddWithValue("@kpkvalue", fp == null ? 0 : fp.KpkValue);
                        command.Parameters.AddWithValue("@inn", fp == null ? 0 : fp.Inn);
                        command.Parameters.AddWithValue("@eklz", fp == null ? 0 : fp.Eklz);
                        command.Parameters.AddWithValue("@sn", fp == null ? 0 : fp.SerialNumber);
                        command.Parameters.AddWithValue("@pstate", state);
                        // statedate records the local time of this update, not any time carried in
                        // fp.
                        command.Parameters.AddWithValue("@statedate", DateTime.Now);
                        command.Parameters.AddWithValue("@err", err);

                        connection.Open();
                        command.ExecuteNonQuery();
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
                finally
                {
                    if (connection.State == ConnectionState.Open)
                        connection.Close();
                }
            }
        }
        #endregion

        #region Z-report DataTable control

        /// <summary>
        /// Each call adds a new row, and no uniqueness rule applies, so repeated calls for the same
        /// sn and date store duplicates. When sum is omitted, rsum is 0.
        /// </summary>
        public Boolean ZReportAccept(Int64 sn, DateTime date, Int32 free_cells, Decimal sum = 0)
        {
            using (SQLiteConnection connection = new SQLiteConnection(ConnectionString))
            {
                String insert = "INSERT INTO ZREPORT(sn, rdate, rsum, cellsfree) VALUES(@sn, @rdate, @rsum, @cellsfree);";
                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(insert, connection))
                    {
                        command.Parameters.AddWithValue("@sn", sn);
                        command.Parameters.AddWithValue("@rdate", date);
                        command.Parameters.AddWithValue("@rsum", sum);
                        command.Parameters.AddWithValue("@cellsfree", free_cells);

                        connection.Open();
                        command.ExecuteNonQuery();
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
                finally
                {
                    if (connection.State == ConnectionState.Open)
                        connection.Close();
                }
            }
        }

        #endregion

        #region Select operations

        /// <summary>
        /// Counts rows whose pdate falls in the half-open range from dateFrom up to but not
        /// including dateTo, so back-to-back ranges never count a row twice. count() always yields
        /// one row, so an empty range gives totalPayments = 0 with a true result. The method
        /// returns false only on error.
        /// </summary>
        public Boolean GetTotalPayments(DateTime dateFrom, DateTime dateTo, out Int32 totalPayments)
        {
            totalPayments = 0;
            using (SQLiteConnection connection = new SQLiteConnection(ConnectionString))
            {
                String query =
                    "SELECT count(1) AS \"Total\"\r\n" +
                    "FROM PAYMENT \r\n" +
                    "WHERE pdate >= @dateFrom AND pdate < @dateTo;\r\n";
                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@dateFrom", dateFrom);
                        command.Parameters.AddWithValue("@dateTo", dateTo);
                        connection.Open();
                        using (IDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                                totalPayments = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                        }
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
                finally
                {
                    if (connection.State == ConnectionState.Open)
                        connection.Close();
                }
            }
        }

        /// <summary>
        /// Reads every row in no set order. The result is null both when the table is empty and on
        /// any error; an empty list is never returned. A NULL in any column that is read makes its
        /// getter throw, which also yields null.
        /// </summary>
        public List<ZReport> GetZReports()
        {
            List<ZReport> result = null;
            using (SQLiteConnection connection = new SQLiteConnection(ConnectionString))
            {
                try
                {
                    String query =
                        "SELECT [id], [sn], [rdate], [rsum], [cellsfree] FROM [ZREPORT]";
                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    {
                        connection.Open();
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                result = new List<ZReport>();
                                while (reader.Read())
                                {
                                    // Ordinals follow the SELECT list. cellsfree is read as Int32
                                    // and widened into the decimal CellsFree property.
                                    ZReport T = new ZReport()
                                    {
                                        Id = reader.GetInt64(0),
                                        SerialNumber = reader.GetInt64(1),
                                        ReportDate = reader.GetDateTime(2),
                                        TotalSum = reader.GetDecimal(3),
                                        CellsFree = reader.GetInt32(4)
                                    };
                                    result.Add(T);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    result = null;
                }
                finally
                {
                    if (connection.State == ConnectionState.Open)
                        connection.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the same half-open pdate range as GetTotalPayments and the same null-for-no-rows
        /// rule as GetZReports. GetPaymentFromReader maps each row and depends on this exact column
        /// order.
        /// </summary>
        public List<Payment> GetPayments(DateTime dateFrom, DateTime dateTo)
        {
            List<Payment> result = null;

            using (SQLiteConnection connection = new SQLiteConnection(ConnectionString))
            {
                try
                {
                    String query =
                        "SELECT [id], \r\n" +
                        "  [terminal] , \r\n" +
                        "  [trn] , \r\n" +
                        "  [pdate], \r\n" +
                        "  [psum], \r\n" +
                        "  [checkdate], \r\n" +
                        "  [docnumber], \r\n" +
                        "  [checknumber], \r\n" +
                        "  [kpknumber], \r\n" +
                        "  [kpkvalue], \r\n" +
                        "  [inn], \r\n" +
                        "  [eklz], \r\n" +
                        "  [sn], \r\n" +
                        "  [pstate], \r\n" +
                        "  [statedate], \r\n" +
                        "  [err]\r\n" +
                        "FROM PAYMENT\r\n" +
                        "WHERE pdate >= @fromDate AND pdate < @toDate;";

                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@fromDate", dateFrom);
                        command.Parameters.AddWithValue("@toDate", dateTo);
                        connection.Open();
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                result = new List<Payment>();
                                while (reader.Read())
                                {
                                    Payment P = GetPaymentFromReader(reader);
                                    result.Add(P);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    result = null;
                }
                finally
                {
                    if (connection.State == ConnectionState.Open)
                        connection.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the highest id among rows with pstate 1. If no such row exists, MAX returns NULL,
        /// the comparison "= NULL" matches nothing, and the result is null.
        /// </summary>
        public Payment GetLastFiscalPayment()
        {
			Payment result = null;

            using (SQLiteConnection connection = new SQLiteConnection(ConnectionString))
            {
                try
                {
                    String query =
                        "SELECT [id], \r\n" +
                        "  [terminal] , \r\n" +
                        "  [trn] , \r\n" +
                        "  [pdate], \r\n" +
                        "  [psum], \r\n" +
                        "  [checkdate], \r\n" +
                        "  [docnumber], \r\n" +
                        "  [checknumber], \r\n" +
                        "  [kpknumber], \r\n" +
                        "  [kpkvalue], \r\n" +
                        "  [inn], \r\n" +
                        "  [eklz], \r\n" +
                        "  [sn], \r\n" +
                        "  [pstate], \r\n" +
                        "  [statedate], \r\n" +
                        "  [err]\r\n" +
                        "FROM PAYMENT\r\n" +
                        "WHERE [id] = (SELECT MAX([id]) as [id] FROM PAYMENT WHERE PSTATE = 1)";

                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    {
                        connection.Open();
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
							if (reader.HasRows)
							{
								// The break stops after the first row, so at most one Payment is
								// built.
								while(reader.Read())
								{
									result = GetPaymentFromReader(reader);
									break;
								}
							}
                        }
                    }
                }
                catch
                {
                    result = null;
                }
                finally
                {
                    if (connection.State == ConnectionState.Open)
                        connection.Close();
                }
            }

            return result;
        }

        #endregion

        #region private utility methods
        /// <summary>
        /// Ordinals 0 to 15 must match the SELECT lists in GetPayments and GetLastFiscalPayment.
        /// Only checkdate (5) and statedate (14) are checked for NULL, because only PaymentUpdate
        /// fills them. The other columns are read unchecked, since either schema defaults or
        /// PaymentAccept supply their values.
        /// </summary>
        private Payment GetPaymentFromReader(SQLiteDataReader reader)
        {
            Payment P = new Payment()
                    {
                        Id = reader.GetInt64(0),
                        Terminal = reader.GetInt64(1),
                        Transaction = reader.GetInt64(2),
                        PaymentDate = reader.GetDateTime(3),
                        Sum = reader.GetDecimal(4),
                        DocumentNumber = reader.GetInt64(6),
                        CheckNumber = reader.GetInt64(7),
                        KpkNumber = reader.GetInt64(8),
                        KpkValue = reader.GetInt64(9),
                        Inn = reader.GetInt64(10),
                        Eklz = reader.GetInt64(11),
                        SerialNumber = reader.GetInt64(12),
                        State = reader.GetInt32(13),
                        ErrorCode = reader.GetInt32(15)
                    };
            if (!reader.IsDBNull(5))
                P.CheckDate = reader.GetDateTime(5);
            if (!reader.IsDBNull(14))
                P.StateDate = reader.GetDateTime(14);
            return P;
        }
        #endregion
    }
}

/*
 * Runs SQL against either a SQLite file or SQL Server, with the engine chosen per instance from
 * the DBMode setting. Each public method first passes the SQL through FormatSQL. It then opens a
 * new connection, runs the statement and closes the connection, so no connection or transaction is
 * shared between calls. Paging differs by engine: SQLite gets a LIMIT clause, while SQL Server
 * reads the full result and lets the data adapter skip and cap rows.
 */
using System;
using System.Data;
using System.Web;

using System.Data.SQLite;
using System.Data.SqlClient;

/// <summary>
/// Database 操作数据库的方法
///</summary>

namespace Valretia.Base.Provider
{
    public class Database
    {
        //数据库连接字符串
        private string sSQLiteConnectionString = "Data Source=" + HttpContext.Current.Server.MapPath(Global.ConfigDBPath);
        private string sMSSQLConnectionString = Global.ConfigMSSQLConn;
        
        //数据库模式
        private int iDBMode = 0; //0: SQLite 1: MS-SQL

        //构造函数
        public Database()
        {
            switch (Global.ConfigDBMode)
            {
                case "SQLite":
                     iDBMode = 0;
                     break;
                case "MSSQL":
                     iDBMode = 1;
                     break;
            }
        }

        //SQL语句适应化
        private string FormatSQL(string sql)
        {
            if (iDBMode == 1)
            {
                // This is the only translation made: text written as RANDOM(*) becomes NEWID() for
                // SQL Server, and all other SQL passes through unchanged.
                sql = sql.Replace("RANDOM(*)", "NEWID()");
            }
            return sql;
        }


        //DataSet返回方法
        public DataSet GetDS(string sql, string tableName)
        {
            sql = FormatSQL(sql);
            DataSet ds = new DataSet();
            switch (iDBMode)
            {
                case 0:
                    SQLiteConnection sqlCon = new SQLiteConnection(sSQLiteConnectionString);
                    sqlCon.Open();
                    SQLiteDataAdapter sqlDA = new SQLiteDataAdapter(sql, sqlCon);
                    // Naming the filled table lets callers read ds.Tables[tableName].
                    sqlDA.Fill(ds, tableName);
                    sqlDA.Dispose();
                    sqlCon.Close();
                    break;
                case 1:
                    SqlConnection m_sqlCon = new SqlConnection(sMSSQLConnectionString);
                    m_sqlCon.Open();
                    SqlDataAdapter m_sqlDA = new SqlDataAdapter(sql, m_sqlCon);
                    m_sqlDA.Fill(ds, tableName);
                    m_sqlDA.Dispose();
                    m_sqlCon.Close();
                    break;
            }
            return ds;
        }
        public DataSet GetDS(string sql, long startIndex, long getRows, string tableName)
        {
            sql = FormatSQL(sql);
            // A negative start is clamped to 0, while getRows is used as given.
            if (startIndex < 0)
            {
                startIndex = 0;
            }
            DataSet ds = new DataSet();
            switch (iDBMode)
            {
                case 0:
                    SQLiteConnection sqlCon = new SQLiteConnection(sSQLiteConnectionString);
                    sqlCon.Open();
                    // LIMIT offset,count is appended to the end of the query, so the caller's SQL
                    // must not already end in LIMIT. For example, startIndex 20 and getRows 10
                    // give "LIMIT 20,10", which returns rows 21 to 30.
                    SQLiteDataAdapter sqlDA = new SQLiteDataAdapter(sql + " LIMIT " + startIndex.ToString() + "," + getRows.ToString(), sqlCon);
                    sqlDA.Fill(ds, tableName);
                    sqlDA.Dispose();
                    sqlCon.Close();
                    break;
                case 1:
                    SqlConnection m_sqlCon = new SqlConnection(sMSSQLConnectionString);
                    m_sqlCon.Open();
                    SqlDataAdapter m_sqlDA = new SqlDataAdapter(sql, m_sqlCon);
                    try
                    {
                        // The adapter skips startIndex rows and keeps at most getRows. Here a
                        // maxRecords of 0 means all remaining rows, whereas LIMIT n,0 in the
                        // SQLite branch returns none. int.Parse throws for values outside the int
                        // range.
                        m_sqlDA.Fill(ds, int.Parse(startIndex.ToString()), int.Parse(getRows.ToString()), tableName);
                    }
                    catch
                    {
                        // After any exception from the paged fill, the method falls back to
                        // returning only the first row.
                        m_sqlDA.Fill(ds, 0, 1, tableName);
                    }
                    m_sqlDA.Dispose();
                    m_sqlCon.Close();
                    break;
            }
            return ds;
        }
        //ExecuteNonQuery方法
        public void ExecuteNonQuery(string sql)
        {
            sql = FormatSQL(sql);
            switch (iDBMode)
            {
                case 0:
                    SQLiteConnection sqlCon = new SQLiteConnection(sSQLiteConnectionString);
                    sqlCon.Open();
                    SQLiteCommand sqlCom = new SQLiteCommand(sql, sqlCon);
                    // The statement runs through a reader that is closed at once; no affected-row
                    // count reaches the caller.
                    SQLiteDataReader sqlDR = sqlCom.ExecuteReader();
                    sqlDR.Close();
                    sqlDR.Dispose();
                    sqlCom.Dispose();
                    sqlCon.Close();
                    break;
                case 1:
                    SqlConnection m_sqlCon = new SqlConnection(sMSSQLConnectionString);
                    m_sqlCon.Open();
                    SqlCommand m_sqlCom = new SqlCommand(sql, m_sqlCon);
                    SqlDataReader m_sqlDR = m_sqlCom.ExecuteReader();
                    m_sqlDR.Close();
                    m_sqlDR.Dispose();
                    m_sqlCom.Dispose();
                    m_sqlCon.Close();
                    break;
            }
        }

        //ExecuteScalar方法
        public object ExecuteScalar(string sql)
        {
            sql = FormatSQL(sql);
            // Returns the first column of the first row. It is null when the query yields no rows,
            // so a caller that calls ToString on the result throws in that case.
            object obj = null;
            switch (iDBMode)
            {
                case 0:
                    SQLiteConnection sqlCon = new SQLiteConnection(sSQLiteConnectionString);
                    sqlCon.Open();
                    SQLiteCommand sqlCom = new SQLiteCommand(sql, sqlCon);
                    obj = sqlCom.ExecuteScalar();
                    sqlCom.Dispose();
                    sqlCon.Close();
                    break;
                case 1:
                    SqlConnection m_sqlCon = new SqlConnection(sMSSQLConnectionString);
                    m_sqlCon.Open();
                    SqlCommand m_sqlCom = new SqlCommand(sql, m_sqlCon);
                    obj = m_sqlCom.ExecuteScalar();
                    m_sqlCom.Dispose();
                    m_sqlCon.Close();
                    break;
            }
            return obj;
        }
    }
}

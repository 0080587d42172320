/*
 * Supplies static values the rest of the program reads: the system name and version, settings from
 * the application configuration, fixed table names and a marker string. It also has two helpers
 * that query through Function's database calls. The configuration getters read AppSettings on
 * every access rather than caching the value. The helpers build SQL from the table-name
 * properties, so renaming a table means changing only its property here.
 */
using Valretia.Base;
using System;
using System.Data;
using System.Configuration;

namespace Valretia.Base
{
    public class Global
    {
        //版本
        public static string System
        {
            get { return "Raldabex"; }
        }
        public static string Version
        {
            get { return "3.2.13"; }
        }
        public static string Powered
        {
            // Builds an HTML link whose text joins System and Version, so it reads "Raldabex
            // v3.2.13" with the values above.
            get { return "Powered by <a href=\"http://www.maker.example/\" rel=\"external\">" + Global.System + " v" + Global.Version + "</a>"; }
        }
        //配置
        public static string ConfigAppPath
        {
            // The AppSettings indexer returns null for a missing key, so ToString throws
            // NullReferenceException instead of yielding an empty string; the other configuration
            // getters behave the same way.
            get { return ConfigurationManager.AppSettings["AppPath"].ToString(); }
        }
        public static string ConfigToken
        {
            get { return ConfigurationManager.AppSettings["Token"].ToString(); }
        }

        public static string ConfigDBMode
        {
            get { return ConfigurationManager.AppSettings["DBMode"].ToString(); }
        }
        public static string ConfigDBPath
        {
            // DBPath is appended directly to AppPath, so it is taken as relative to the
            // application path; for example, "/" and "data/x.db" give "/data/x.db".
            get { return Global.ConfigAppPath + ConfigurationManager.AppSettings["DBPath"].ToString(); }
        }
        public static string ConfigMSSQLConn
        {
            get { return ConfigurationManager.AppSettings["MSSQLConn"].ToString(); }
        }
        //表名
        public static string TableName_Setting 
        {
            get { return "Setting"; }
        }
        public static string TableName_OperateLog
        {
            get { return "OperateLog"; }
        }
        public static string TableName_Statistics
        {
            get { return "Statistics"; }
        }
        public static string TableName_Attach
        {
            get { return "Attach"; }
        }
        public static string TableName_Fellow
        {
            get { return "Fellow"; }
        }
        public static string TableName_Member
        {
            get { return "Member"; }
        }
        public static string TableName_Page
        {
            get { return "Page"; }
        }
        public static string TableName_Tag
        {
            get { return "Tag"; }
        }
        public static string TableName_Category
        {
            get { return "Category"; }
        }
        public static string TableName_Article
        {
            get { return "Article"; }
        }
        public static string TableName_Comment
        {
            get { return "Comment"; }
        }
        public static string TableName_Trackback
        {
            get { return "Trackback"; }
        }
        public static string TableName_GuestBook
        {
            get { return "GuestBook"; }
        }
        public static string Sys_CutLine
        {
            get { return "[CutLine]"; }
        }
        //方法
        public static string GetSetting(string FieldName)
        {
            // Asks for one row starting at index 0, so only the first Setting row is read. Passing
            // the table name lets the result be looked up by that name below.
            DataSet ds = Function.GetDS("SELECT * FROM [" + TableName_Setting + "]", 0, 1, TableName_Setting);
            string s = "";
            // Throws IndexOutOfRangeException when the Setting table has no rows, and
            // ArgumentException when FieldName is not one of its columns.
            s = ds.Tables[TableName_Setting].Rows[0][FieldName].ToString();
            ds.Clear();
            ds.Dispose();
            return s;
        }
        public static void ReStatistics()
        {
            // The parameterless form always recounts attachments.
            ReStatistics(true);
        }
        public static void ReStatistics(bool CountAttach)
        {
            // The UPDATE has no WHERE clause, so every Statistics row gets the same counts, each
            // taken from a subquery.
            string SQLString = "UPDATE [" + Global.TableName_Statistics + "] SET [CategoryCount] = (SELECT COUNT(*) FROM [" + Global.TableName_Category + "]),[ArticleCount] = (SELECT COUNT(*) FROM [" + Global.TableName_Article + "]),[CommentCount] = (SELECT COUNT(*) FROM [" + Global.TableName_Comment + "])";
            if (CountAttach)
            {
                // The attachment count runs as its own query, and its result is spliced into the
                // statement as a plain number rather than as a subquery.
                SQLString += ",[AttachCount] = " + Function.Intval( Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Global.TableName_Attach + "]").ToString() );
            }
            SQLString += ",[GuestBookCount] = (SELECT COUNT(*) FROM [" + Global.TableName_GuestBook + "])";
            // Each category's own article count, which its list and the side list show.
            SQLString += ";UPDATE [" + Global.TableName_Category + "] SET [ArticleCount] = (SELECT COUNT(*) FROM [" + Global.TableName_Article + "] WHERE [Category] = [" + Global.TableName_Category + "].[ID])";
            // Both statements, the Statistics update and the per-category recount, are sent in one
            // call, separated by a semicolon.
            Function.ExecuteNonQuery(SQLString);
        }
    }
}

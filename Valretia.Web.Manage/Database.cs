/*
 * Renders the database administration panel as an HTML fragment, choosing an action from the Job
 * query value: backing up or restoring the database file, rebuilding statistics, rebuilding the
 * attachment table from files on disk, or running posted SQL. With no Job, it either executes SQL
 * posted from its own form or renders the buttons and form that link back to the other jobs. Each
 * branch appends its own list markup inside one wrapper div, so every path returns a complete
 * fragment. Successful operations are recorded through Global.OperateMessage, and failures appear
 * only in the returned markup.
 */
using System;
using System.Web;
using Valretia.Base;

namespace Valretia.Web.Manage
{
    /// <summary>
    /// 数据库管理
    /// </summary>
    public class Database
    {
        /// <summary>
        /// 运行页面输出
        /// </summary>
        public static string Operate()
        {
            string Result = "";

            Result += "<div id=\"ManageDatabase\">\n";
            Result += "<h1>数据库管理</h1>\n";

            // Backups are kept under App_Data/Backup below the configured application path. The
            // Reset job reads from the same folder, and the form shows this path to the user.
            string BackupPath = Valretia.Base.Global.ConfigAppPath + "App_Data/Backup/";

            switch (Function.GET("Job"))
            {
                case "Backup":
                    {
                        Result += "<ul>\n";

                        // The backup name joins the short date with the current tick count, so
                        // several backups on one day still get distinct names. FileCopy's boolean
                        // result alone picks the success or failure message.
                        if (Function.FileCopy(Valretia.Base.Global.ConfigDBPath, BackupPath + DateTime.Now.ToShortDateString() + "." + DateTime.Now.Ticks + ".bak"))
                        {
                            Global.OperateMessage("成功备份了数据库文件");
                            Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>数据库已成功备份。</li>\n";
                        }
                        else
                        {
                            Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>内部错误，数据库备份失败。</li>\n";
                        }

                        Result += "</ul>\n";
                        break;
                    }

                case "Reset":
                    {
                        Result += "<ul>\n";

                        string DatabaseName = Function.GET("DatabaseName");

                        // The && order matters here. IsBackupName runs first, so a rejected name
                        // never reaches FileCopy, and the live database file is overwritten only
                        // when the name passes.
                        if (IsBackupName(DatabaseName) && Function.FileCopy(BackupPath + DatabaseName, Valretia.Base.Global.ConfigDBPath))
                        {
                            // The backup file is deleted only after a successful copy, so a
                            // restore consumes the backup it used.
                            Function.FileDelete(BackupPath + DatabaseName);

                            Global.OperateMessage("成功将备份数据库内的数据恢复到当前数据库");
                            Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>数据库恢复完毕。</li>\n";
                        }
                        else
                        {
                            Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>内部错误，数据库恢复失败。</li>\n";
                        }

                        Result += "</ul>\n";
                        break;
                    }

                case "ReStatistics":
                    {
                        Result += "<ul>\n";

                        try
                        {
                            Valretia.Base.Global.ReStatistics();
                            Global.OperateMessage("成功重新统计了统计表数据");
                            Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>统计数量成功。</li>\n";
                        }
                        catch (Exception e)
                        {
                            // Any exception from the rebuild is shown to the user as its message
                            // text.
                            Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                        }

                        Result += "</ul>\n";
                        break;
                    }

                case "LoopCountAttach":
                    {
                        Result += "<ul>\n";

                        try
                        {
                            // All statements are gathered into one batch string and executed in a
                            // single call at the end. The batch is a DELETE that empties the
                            // attachment table, followed by one INSERT per file.
                            string SQLStorage = "";

                            string aPath = "Attach/";

                            // Only the immediate subdirectories of Attach/ are scanned, and within
                            // each of them only its direct files. Files lying directly in Attach/
                            // or nested deeper are not counted.
                            string[] dirNames = System.IO.Directory.GetDirectories(HttpContext.Current.Server.MapPath(aPath));

                            // IDs are assigned from 1 in scan order, so after the loops ID equals
                            // the number of files found. For example, with subfolders holding 2
                            // and 1 files, the rows get IDs 1, 2 and 3, and the message reports 3.
                            long ID = 0;

                            SQLStorage += "DELETE FROM [" + Valretia.Base.Global.TableName_Attach + "];";

                            foreach (string dirName in dirNames)
                            {
                                string[] fileNames = System.IO.Directory.GetFiles(dirName);
                                foreach (string fileName in fileNames)
                                {
                                    ID++;

                                    // Single quotes in file and folder names are doubled so they
                                    // stay inside the SQL string literals. The stored path is
                                    // rebuilt from the application path rather than the physical
                                    // path.
                                    SQLStorage += "INSERT INTO [" + Valretia.Base.Global.TableName_Attach + "] ([ID],[FileName],[FilePath],[Publish]) VALUES (" + ID + ",'" +
                                        Function.GetBaseName(fileName).Replace("'", "''") + "','" +
                                        Valretia.Base.Global.ConfigAppPath + "Attach/" + Function.GetBaseName(dirName).Replace("'", "''") + "/" + Function.GetBaseName(fileName).Replace("'", "''") + "','" +
                                        Function.GetNow() + "');";
                                }
                            }

                            Function.ExecuteNonQuery(SQLStorage);

                            Global.OperateMessage("成功重新统计了附件数据表");
                            Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>统计 " + ID + " 份附件成功。</li>\n";
                        }
                        catch (Exception e)
                        {
                            Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                        }

                        Result += "</ul>\n";
                        break;
                    }

                default:
                    {
                        // Submit is the name of this panel's own submit button, so a non-empty
                        // value means the SQL form below was posted back.
                        if (Function.POST("Submit") != "")
                        {
                            Result += "<ul>\n";

                            string SQL = Function.POST("SQL");

                            // Only leading and trailing whitespace is removed. Otherwise the text
                            // goes to ExecuteNonQuery as entered, and the logged message includes
                            // it.
                            if (SQL != null)
                                SQL = SQL.Trim();

                            try
                            {
                                Function.ExecuteNonQuery(SQL);

                                Global.OperateMessage("成功执行了一段SQL语句\n" + SQL);
                                Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>执行成功。</li>\n";
                            }
                            catch (Exception e)
                            {
                                Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                            }

                            Result += "</ul>\n";
                        }
                        else
                        {
                            Result += "<ul>\n";
                            // Each job button disables itself and navigates with a Job query
                            // value, which the switch above dispatches on.
                            Result += "<li><span>数量统计</span><input type=\"button\" name=\"DatabaseCountStatistics\" value=\"开始统计\" class=\"cssButton\" onclick=\"javascript:this.disabled='disabled';self.location.href='?Action=Database&Job=ReStatistics';\" />此操作更新统计表</li>\n";
                            Result += "<li><span>附件统计</span><input type=\"button\" name=\"DatabaseCountAttach\" value=\"循环统计\" class=\"cssButton\" onclick=\"javascript:this.disabled='disabled';self.location.href='?Action=Database&Job=LoopCountAttach';\" />此操作循环取得真实数量</li>\n";
                            Result += "</ul>\n";

                            Result += "<h1>数据库操作</h1>\n";
                            Result += "<ul>\n";
                            Result += "<li><span>数据库备份</span><input type=\"button\" name=\"DatabaseBackup\" value=\"开始备份\" class=\"cssButton\" onclick=\"javascript:this.disabled='disabled';self.location.href='?Action=Database&Job=Backup';\" />文件存放于 " + BackupPath + " 下</li>\n";
                            // The restore button appends the typed file name as DatabaseName. The
                            // Reset branch then checks that name with IsBackupName before copying.
                            Result += "<li><span>数据库恢复</span><input type=\"text\" id=\"DatabaseFileName\" class=\"cssInput\" /><input type=\"button\" name=\"DatabaseReset\" value=\"确认恢复\" class=\"cssButton\" onclick=\"javascript:this.disabled='disabled';self.location.href='?Action=Database&Job=Reset&DatabaseName='+document.getElementById('DatabaseFileName').value;\" />存放于 " + BackupPath + " 下的数据库文件</li>\n";
                            Result += "</ul>\n";

                            Result += "<h1>SQL 执行平台</h1>\n";
                            Result += "<form method=\"post\">\n";
                            Result += "<ul>\n";
                            Result += "<li><span>SQL 语句</span><textarea name=\"SQL\" rows=\"10\" cols=\"50\"></textarea>执行前请认真检查，确保是正规 SQL 语句</li>\n";
                            Result += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"执行语句\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                            Result += "</ul>\n";
                            Result += "</form>\n";
                        }
                        break;
                    }
            }


            Result += "</div>\n";

            return Result;
        }

        /// <summary>
        /// 检查备份文件名是否位于备份目录内
        /// </summary>
        private static bool IsBackupName(string name)
        {
            // A name is accepted only if it is non-empty, has no colon, and has no path segment
            // made solely of spaces and dots. For example, "a/../b.bak" splits on both slash kinds
            // into "a", "..", "b.bak"; ".." trims to nothing, so the method returns false. By
            // contrast, "db.bak" returns true. Empty segments, as in "a//b", are allowed.
            if (string.IsNullOrEmpty(name) || name.IndexOf(':') >= 0)
                return false;

            foreach (string part in name.Split('/', '\\'))
            {
                if (part.Length > 0 && part.Trim(' ', '.').Length == 0)
                    return false;
            }

            return true;
        }
    }
}

/*
 * Loads a template file and fills placeholders, written as prefix + name + suffix, by plain string
 * replacement, then returns or writes out the text. Each SetTag call works on the current text, so
 * replacement order matters, and a value that itself contains a placeholder can be replaced by a
 * later call. The DataSet form fills "name.Column" placeholders from table rows. InitGlobalTag
 * fills the configuration and version values plus the first Setting and Statistics rows.
 */
using System;
using System.Data;
using System.Configuration;
using System.IO;
using System.Web;

namespace Valretia.Base
{
    public class Template
    {
        private String sHTML = String.Empty;
        private String sPF = String.Empty;
        private String sSF = String.Empty;
        //加载模板，只会加载Tag
        public Template(String path, String pf, String sf)
        {
            sHTML = File.ReadAllText(HttpContext.Current.Server.MapPath(path));
            sPF = pf;
            sSF = sf;
        }
        //加载模板，强制检查是否包含checkString，如果没包含，则返回指定的提示信息
        public Template(String path, String pf, String sf, String checkString, String checkMsg)
        {
            sHTML = File.ReadAllText(HttpContext.Current.Server.MapPath(path));
            sPF = pf;
            sSF = sf;
            // When the marker is not found after index 0, the whole text becomes checkMsg, and
            // later SetTag calls then act on that message.
            if (!(sHTML.IndexOf(sPF + checkString + sSF) > 0))
            {
                sHTML = checkMsg;
            }
        }
        //方法
        public void SetTag(String tagName, String replaceContent)
        {
            sHTML = sHTML.Replace(sPF + tagName + sSF, replaceContent);
        }
        public void SetTag(String tagName, DataSet ds, String tableName)
        {
            foreach (DataRow dr in ds.Tables[tableName].Rows)
            {
                for (int i = 0; i < ds.Tables[tableName].Columns.Count; i++)
                {
                    String cn = ds.Tables[tableName].Columns[i].ColumnName;
                    // Replace changes every occurrence, so with several rows the first row fills
                    // each placeholder and later rows find nothing left to replace.
                    sHTML = sHTML.Replace(sPF + tagName + "." + cn + sSF, dr[cn].ToString());
                }
            }
        }
        public void SetBlock(String tagName, DataSet ds, String tableName)
        {
        }
        public String GetHTML
        {
            get { return sHTML; }
        }
        public void Print()
        {
            // Writes the current text, with whatever replacements have been made so far, straight
            // to the response.
            HttpContext.Current.Response.Write(sHTML);
        }
        public void InitGlobalTag()
        {
            SetTag("Global.AppPath", Global.ConfigAppPath);
            SetTag("Global.DBMode", Global.ConfigDBMode);
            SetTag("Global.DBPath", Global.ConfigDBPath);
            SetTag("Global.Token", Global.ConfigToken);
            SetTag("Global.System", Global.System);
            SetTag("Global.Version", Global.Version);
            SetTag("Global.Powered", Global.Powered);
            // Only the first row of Setting and of Statistics is fetched, and they fill
            // placeholders of the form "Setting.Column" and "Statistics.Column".
            SetTag("Setting", Function.GetDS("SELECT * FROM [" + Global.TableName_Setting + "]", 0, 1, Global.TableName_Setting), Global.TableName_Setting);
            SetTag("Statistics",Function.GetDS("SELECT * FROM [" + Global.TableName_Statistics + "]", 0, 1, Global.TableName_Statistics),Global.TableName_Statistics);
        }
    }
}

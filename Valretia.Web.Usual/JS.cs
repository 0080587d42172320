/*
 * Writes a JavaScript snippet straight to the HTTP response that emits one HTML list item per
 * article through document.writeln. Display takes its category filter, row count, caption length,
 * sort and display switches from the query string. It builds a single query from them and returns
 * nothing.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Valretia.Base;
namespace Valretia.Web.Usual
{
    public class JS
    {
        public static void Display()
        {
            string strReturn = "";

            string _ConfigURL = Global.GetSetting("URL");

            long _TopCategory = Function.Intval(Function.GET("Category"));
            long _TopCount = Function.Intval(Function.GET("Top"));
            long _TopCut = Function.Intval(Function.GET("Cut"));
            long _TopAuthor = Function.Intval(Function.GET("Author"));
            long _TopPublish = Function.Intval(Function.GET("Publish"));

            string _TopBy = Function.GET("By");
            string _TopOrder = Function.GET("Order");

            // Category 0 means no filter. By defaults to ID, and any ] in it is doubled inside the
            // brackets. Order is added only when it equals ASC or DESC, ignoring case. Top sets
            // how many rows are read from offset 0.
            DataSet ds = Function.GetDS("SELECT * FROM [" + Global.TableName_Article + "]" + (_TopCategory != 0 ? " WHERE [Category] = " + _TopCategory.ToString() : "") + " ORDER BY [" + Function.HTMLEncode(_TopBy != "" ? _TopBy : "ID").Replace("]", "]]") + "]" + (string.Equals(_TopOrder, "ASC", StringComparison.OrdinalIgnoreCase) || string.Equals(_TopOrder, "DESC", StringComparison.OrdinalIgnoreCase) ? " " + _TopOrder : ""), 0, _TopCount, Global.TableName_Article);
            foreach (DataRow dr in ds.Tables[Global.TableName_Article].Rows)
            {
                // A link uses the Label when it is non-empty, else the ID. The caption is
                // HTML-decoded, passed through StringCut with Cut, re-encoded and then
                // JavaScript-escaped so it fits the double-quoted writeln string. The Author and
                // Publish spans appear only when those parameters are nonzero.
                strReturn += "document.writeln(\"<li><a href='" + _ConfigURL + "/Article/" + (dr["Label"].ToString() != "" ? dr["Label"].ToString() : dr["ID"].ToString()) + ".aspx'>" + HttpUtility.JavaScriptStringEncode(Function.HTMLEncode(Function.StringCut(Function.HTMLDecode(dr["Caption"].ToString()), int.Parse(_TopCut.ToString()), true))) + "</a>" + (_TopAuthor != 0 ? "<span class='Author'>" + HttpUtility.JavaScriptStringEncode(dr["Author"].ToString()) + "</span>" : "") + (_TopPublish != 0 ? "<span class='Publish'>" + dr["Publish"].ToString() + "</span>" : "") + "</li>\");\n";
            }
            ds.Dispose();

            HttpContext.Current.Response.Write(strReturn);
        }
    }
}

/*
 * Builds HTML for a list of linked sites from the theme's List_Fellow.config template. List loads
 * every row whose Put column is zero, ordered by Sorting ascending, with no paging. It appends one
 * filled copy of the template per row, so with no rows it returns an empty string.
 */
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
    public class Fellow
    {
        public static string List()
        {
            string strThemeKey = Global.GetSetting("Theme");

            string strReturn = "";

            string strTemplate = Function.GetFileContent("Theme/" + strThemeKey + "/Sub/List_Fellow.config");

            // Rows with a nonzero Put are left out, and lower Sorting values come first.
            DataSet ds = Function.GetDS("SELECT * FROM [" + Global.TableName_Fellow + "] WHERE [Put] = 0 ORDER BY [Sorting] ASC", Global.TableName_Fellow);
            string[] strReplacedFrom = { "Fellow.ID", "Fellow.Caption", "Fellow.Explain", "Fellow.URL" };
            string[] strReplacedTo = { "", "", "", "" };
            foreach (DataRow dr in ds.Tables[Global.TableName_Fellow].Rows)
            {
                strReplacedFrom[0] = "Fellow.ID";
                strReplacedFrom[1] = "Fellow.Caption";
                strReplacedFrom[2] = "Fellow.Explain";
                strReplacedFrom[3] = "Fellow.URL";

                // Each row's ID, Caption, Explain and URL text replace the placeholder at the same
                // index of strReplacedFrom.
                strReplacedTo[0] = dr["ID"].ToString();
                strReplacedTo[1] = dr["Caption"].ToString();
                strReplacedTo[2] = dr["Explain"].ToString();
                strReplacedTo[3] = dr["URL"].ToString();

                strReturn += Function.LotReplace(strTemplate, strReplacedFrom, strReplacedTo);
            }
            ds.Dispose();

            return strReturn;
        }
    }
}

/*
 * Renders one page of photo attachments followed by a pager. List keeps only Attach rows whose
 * IsPhoto is nonzero, newest first, with the PhotoNum setting as the page size. It fills
 * List_Photo.config with each row's FilePath and Publish, then builds the pager from a COUNT over
 * the same filter.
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
    public class Photo
    {
        public static string List(long thisPage)
        {
            string strThemeKey = Global.GetSetting("Theme");

            string strReturn = "";

            string strTemplate = Function.GetFileContent("Theme/" + strThemeKey + "/Sub/List_Photo.config");

            if (thisPage < 1)
            {
                thisPage = 1;
            }
            // pageNum holds the page size, and any value below one becomes one. For example, page
            // 4 at 12 per page gives a getNum of 36.
            long pageNum = Function.Intval(Global.GetSetting("PhotoNum"));
            if (pageNum < 1)
            {
                pageNum = 1;
            }
            long getNum = (thisPage - 1) * pageNum;

            DataSet ds = Function.GetDS("SELECT * FROM [" + Global.TableName_Attach + "] WHERE [IsPhoto] <> 0 ORDER BY [Publish] DESC", getNum, pageNum, Global.TableName_Attach);
            string[] strReplacedFrom = { "Photo.FilePath", "Photo.Publish" };
            string[] strReplacedTo = { "", "" };
            foreach (DataRow dr in ds.Tables[Global.TableName_Attach].Rows)
            {
                strReplacedFrom[0] = "Photo.FilePath";
                strReplacedFrom[1] = "Photo.Publish";

                strReplacedTo[0] = dr["FilePath"].ToString();
                strReplacedTo[1] = dr["Publish"].ToString();

                strReturn += Function.LotReplace(strTemplate, strReplacedFrom, strReplacedTo);
            }
            ds.Dispose();

            // The link pattern calls the client-side GetPhoto function, with {P} in the page
            // argument's place.
            strReturn += Function.GetFileContent("Theme/" + strThemeKey + "/Sub/Pages.config").Replace("{Pages}", Function.GetPages(Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Global.TableName_Attach + "] WHERE [IsPhoto] <> 0").ToString()), thisPage, pageNum, "javascript:GetPhoto({P});"));

            return strReturn;
        }
    }
}

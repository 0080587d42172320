/*
 * Renders either a tag cloud or the article list for one tag, chosen by the Key query parameter.
 * List returns getList's output when Key is non-empty; otherwise it fills List_Tag.config for
 * every tag, sorted by name. getList reads Key and Page from the query string itself and finds
 * open articles whose comma-separated Tag column holds the key. It renders them through
 * List_Article.config, with a Line_Tag.config fragment for each tag. It then appends a pager whose
 * links point to static Tag/ pages.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text.RegularExpressions;
using Valretia.Base;
namespace Valretia.Web.Usual
{
    public class Tag
    {
        public static string List()
        {
            string strThemeKey = Global.GetSetting("Theme");

            string key;
            key = Function.GET("Key");

            string strReturn = "";

            if (key != "")
            {
                strReturn += getList(key);
            }
            else
            {
                string strTemplate = Function.GetFileContent("Theme/" + strThemeKey + "/Sub/List_Tag.config");

                DataSet ds = Function.GetDS("SELECT * FROM [" + Global.TableName_Tag + "] ORDER BY [Name] ASC", Global.TableName_Tag);
                string[] strReplacedFrom = { "Tag.Name", "Tag.FontSize", "Tag.ArticleCount" };
                string[] strReplacedTo = { "", "", "" };
                foreach (DataRow dr in ds.Tables[Global.TableName_Tag].Rows)
                {
                    strReplacedFrom[0] = "Tag.Name";
                    strReplacedFrom[1] = "Tag.FontSize";
                    strReplacedFrom[2] = "Tag.ArticleCount";

                    strReplacedTo[0] = dr["Name"].ToString();
                    // Font size grows by one per article from a base of 9, so a tag on 3 articles
                    // gets 12.
                    strReplacedTo[1] = (Function.Intval(dr["ArticleCount"].ToString()) + 9).ToString();
                    strReplacedTo[2] = dr["ArticleCount"].ToString();

                    strReturn += Function.LotReplace(strTemplate, strReplacedFrom, strReplacedTo);
                }
                ds.Dispose();
            }

            return strReturn;
        }

        private static string getList(string key)
        {
            string strThemeKey = Global.GetSetting("Theme");

            string strReturn = "";

            string strTemplate = Function.GetFileContent("Theme/" + strThemeKey + "/Sub/List_Article.config");

            // Key is read again from the query string rather than taken from the key parameter;
            // when called from List, both hold the same value.
            string strTempTag = Function.GET("Key");
            long thisPage = 0;
            try
            {
                // A missing or zero Page value becomes page 1 through the check below.
                thisPage = Function.Intval(Function.GET("Page"));
            }
            catch
            {
                thisPage = 1;
            }

            if (thisPage < 1)
            {
                thisPage = 1;
            }
            // The ArticleNum setting is the page size, and it is always at least one.
            long pageNum = Function.Intval(Global.GetSetting("ArticleNum"));
            if (pageNum < 1)
            {
                pageNum = 1;
            }
            long getNum = (thisPage - 1) * pageNum;

            // Only articles with Closed = 0 are listed, and this clause is reused by the COUNT
            // over the article table alone.
            string strWhere = " WHERE (" + Global.TableName_Article + ".Closed = 0)";
            // The four tests match the key as the whole Tag value, or as the first, last or a
            // middle item of a comma list. For key b, the values b, b,x, x,b and x,b,y all match,
            // but bb,x does not. The key is HTML-encoded and its single quotes doubled before it
            // goes into the literals.
            strWhere += (strTempTag != "" ? " AND ([Tag] = '" + Function.HTMLEncode(strTempTag).Replace("'", "''") + "' OR [Tag] LIKE '" + Function.HTMLEncode(strTempTag).Replace("'", "''") + ",%' OR [Tag] LIKE '%," + Function.HTMLEncode(strTempTag).Replace("'", "''") + "' OR [Tag] LIKE '%," + Function.HTMLEncode(strTempTag).Replace("'", "''") + ",%')" : "");

            // The LEFT JOIN keeps articles that have no matching category row; their category
            // fields then render as empty text.
            DataSet ds = Function.GetDS("SELECT " + Global.TableName_Article + ".ID AS ID," + Global.TableName_Article + ".Label AS Label," + Global.TableName_Article + ".Tag AS Tag," + Global.TableName_Article + ".Caption AS Caption," + Global.TableName_Article + ".Explain AS Explain," + Global.TableName_Article + ".Author AS Author," + Global.TableName_Article + ".Reader AS Reader," + Global.TableName_Article + ".Vote AS Vote," + Global.TableName_Article + ".Publish," + Global.TableName_Article + ".Password AS Password," + Global.TableName_Category + ".ID AS CategoryID," + Global.TableName_Category + ".Caption AS CategoryCaption," + Global.TableName_Category + ".Label AS CategoryLabel FROM [" + Global.TableName_Article + "] LEFT JOIN [" + Global.TableName_Category + "] ON (" + Global.TableName_Article + ".Category = " + Global.TableName_Category + ".ID)" + strWhere + " ORDER BY [Publish] DESC", getNum, pageNum, Global.TableName_Article);
            foreach (DataRow dr in ds.Tables[Global.TableName_Article].Rows)
            {
                string strTags = "";

                string strTempTagTemplate = Function.GetFileContent("Theme/" + strThemeKey + "/Sub/Line_Tag.config");
                try
                {
                    // Each comma-separated item fills one copy of Line_Tag.config; items are not
                    // trimmed, so a space after a comma stays in the name.
                    foreach (string strTag in dr["Tag"].ToString().Split(','))
                    {
                        string[] strReplacedFrom1 = { "Tag.Name" };
                        string[] strReplacedTo1 = { strTag };

                        strTags += Function.LotReplace(strTempTagTemplate, strReplacedFrom1, strReplacedTo1);
                    }
                }
                catch
                {
                }

                string[] YMDHIS = { "", "", "", "" };
                // Publish text is split only when it has the exact form dddd-dd-dd dd:dd:dd.
                // Offsets 0, 5, 8 and 11 give the year, month, day and the eight-character time;
                // otherwise all four parts stay empty.
                if (Regex.IsMatch(dr["Publish"].ToString(), @"^(\d{4})-(\d{2})-(\d{2}) (\d{2}):(\d{2}):(\d{2})$"))
                {
                    YMDHIS[0] = dr["Publish"].ToString().Substring(0, 4);
                    YMDHIS[1] = dr["Publish"].ToString().Substring(5, 2);
                    YMDHIS[2] = dr["Publish"].ToString().Substring(8, 2);
                    YMDHIS[3] = dr["Publish"].ToString().Substring(11, 8);
                }

                string[] strReplacedFrom = { "Article.ID", "Article.Label", "Article.Tag", "Article.Caption", "Article.Explain", "Article.Author", "Article.Reader", "Article.Vote", "Article.Publish", "Article.Publish.Year", "Article.Publish.Month", "Article.Publish.Day", "Article.Publish.Time", "Category.ID", "Category.Caption", "Category.Label" };
                // A non-empty Password replaces Explain with the form from
                // Article.getArticlePasswordCheckForm, so a protected article's summary is not
                // shown.
                string[] strReplacedTo = { dr["ID"].ToString(), dr["Label"].ToString(), strTags, dr["Caption"].ToString(), (dr["Password"].ToString() != "" ? Article.getArticlePasswordCheckForm(Function.Intval(dr["ID"].ToString()), false) : dr["Explain"].ToString()), dr["Author"].ToString(), dr["Reader"].ToString(), dr["Vote"].ToString(), dr["Publish"].ToString(), YMDHIS[0], YMDHIS[1], YMDHIS[2], YMDHIS[3], dr["CategoryID"].ToString(), dr["CategoryCaption"].ToString(), dr["CategoryLabel"].ToString() };

                strReturn += Function.LotReplace(strTemplate, strReplacedFrom, strReplacedTo);
            }
            ds.Dispose();

            // Pager links point to Tag/<key>_{P}.aspx under ConfigAppPath, using the key exactly
            // as read from the query string.
            strReturn += Function.GetFileContent("Theme/" + strThemeKey + "/Sub/Pages.config").Replace("{Pages}", Function.GetPages(Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Global.TableName_Article + "]" + strWhere).ToString()), thisPage, pageNum, Global.ConfigAppPath + "Tag/" + strTempTag + "_{P}.aspx"));

            return strReturn;
        }
    }
}

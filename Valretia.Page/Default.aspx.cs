/*
 * Renders the site's public pages. Page_Load calls Display, which reads the Rewrite query value
 * and picks a branch. Content branches first call Web.Usual.Global.InitHandle and show any
 * non-empty result as an error; otherwise they pass a title and an HTML body to ReplaceDisplay.
 * ReplaceDisplay loads the settings, fills the theme's MainPage.config template with that title,
 * the body and sidebar lists built by the get* helpers, and prints it. Each helper reads one annex
 * template file, runs one query and appends a filled copy of the template for every row. Interface
 * branches such as Handle, Feed and Manage never go through ReplaceDisplay.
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


namespace Valretia.Page
{
    public partial class Default : System.Web.UI.Page
    {
        #region 页面加载事件
        /// <summary>
        /// Entry point for the page. Any exception that escapes Display is turned into a themed
        /// error page instead of being left to propagate.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                Display();
            }
            catch (Exception ex)
            {
                // ReplaceDisplay queries the database and reads theme files, so it can fail as
                // well. The nested catch then writes the bare message with no template around it.
                try
                {
                    ReplaceDisplay("发生错误", ex.Message);
                }
                catch (Exception exx)
                {
                    Response.Write(exx.Message);
                }
            }
        }
        #endregion

        #region 显示页面
        private void Display()
        {
            //根据参数选择请求
            string sRequest = Function.GET("Rewrite");                  //功能 
            // Cases match the Rewrite value exactly, including letter case. Any value not listed,
            // an empty one included, falls to default and shows the article list.
            switch (sRequest)
            {
                //文章相关功能
                case "View":
                    // A non-empty string from InitHandle is treated as an error message and shown
                    // in place of the content. The break leaves the switch, so the article is
                    // never rendered.
                    string getViewValue = Web.Usual.Global.InitHandle();
                    if (getViewValue != "")
                    {
                        ReplaceDisplay("发生错误", getViewValue);
                        break;
                    }
                    // The title is the article's Caption. It is looked up by numeric ID when ID
                    // parses to a non-zero value, otherwise by Label. For example, ID=12 gives
                    // [ID] = 12, while an absent or zero ID with Label=abc gives [Label] = 'abc'.
                    // Article.View receives the same ID and Label, so the title and body are
                    // chosen from the same inputs. Single quotes left after HTML encoding are
                    // doubled so the literal stays closed.
                    ReplaceDisplay(
                            Function.GetField(Global.TableName_Article, "Caption",
                                (Function.Intval(Function.GET("ID")) != 0) ?
                                    "[ID] = " + Function.Intval(Function.GET("ID"))
                                    : "[Label] = '" + Function.HTMLEncode(Function.GET("Label")).Replace("'", "''") + "'"),
                            Web.Usual.Article.View(
                                    Function.Intval(Function.GET("ID")),
                                    Function.GET("Label"))
                    );
                    break;
                //单页相关功能
                case "Page":
                    string getPageValue = Web.Usual.Global.InitHandle();
                    if (getPageValue != "")
                    {
                        ReplaceDisplay("发生错误", getPageValue);
                        break;
                    }
                    // Single pages are looked up by Label only, unlike articles, which can also be
                    // found by ID.
                    ReplaceDisplay(
                            Function.GetField(Global.TableName_Page, "Caption",
                                    "[Label] = '" + Function.HTMLEncode(Function.GET("Label")).Replace("'", "''") + "'"),
                            Web.Usual.Page.View(Function.GET("Label"))
                    );
                    break;
                //标签云集
                case "Tag":
                    string getTagValue = Web.Usual.Global.InitHandle();
                    if (getTagValue != "")
                    {
                        ReplaceDisplay("发生错误", getTagValue);
                        break;
                    }
                    // When a Key is present, its encoded value becomes the title. Without one, the
                    // fixed tag-cloud caption is used. Tag.List takes no argument here.
                    ReplaceDisplay(
                            (Function.GET("Key") != "") ? Function.HTMLEncode(Function.GET("Key")) : "标签云集",
                            Web.Usual.Tag.List()
                    );
                    break;
                 //友情链接
                case "Fellow":
                    string getFellowValue = Web.Usual.Global.InitHandle();
                    if (getFellowValue != "")
                    {
                        ReplaceDisplay("发生错误", getFellowValue);
                        break;
                    }
                    ReplaceDisplay(
                            "友情链接",
                            Web.Usual.Fellow.List()
                    );
                    break;
                //相册
                case "Photo":
                    string getPhotoValue = Web.Usual.Global.InitHandle();
                    if (getPhotoValue != "")
                    {
                        ReplaceDisplay("发生错误", getPhotoValue);
                        break;
                    }
                    // Photo.List is passed a literal 1, as GuestBook.Display is below.
                    ReplaceDisplay(
                            "相册",
                            Web.Usual.Photo.List(1)
                    );
                    break;
                //留言本
                case "GuestBook":
                    string getGuestBookValue = Web.Usual.Global.InitHandle();
                    if (getGuestBookValue != "")
                    {
                        ReplaceDisplay("发生错误", getGuestBookValue);
                        break;
                    }
                    ReplaceDisplay(
                            "留言本",
                            Web.Usual.GuestBook.Display(1)
                    );
                    break;
                //Handle接口
                case "Handle":
                    // The InitHandle result is ignored in this branch and the following interface
                    // branches. An error string it returns therefore does not stop Handle.Display.
                    // None of these branches call ReplaceDisplay, so the theme template is not
                    // printed for them.
                    Web.Usual.Global.InitHandle();
                    Web.Usual.Handle.Display();
                    break;
                //Feed订阅
                case "Feed":           
                    Web.Usual.Global.InitHandle();
                    Web.Usual.Feed.Display();
                    break;
                //TrackBack接口
                case "Trackback":
                    Web.Usual.Global.InitHandle();
                    Web.Usual.Trackback.Display();
                    break;
                //JS调用文章列表
                case "JS":
                    Web.Usual.Global.InitHandle();
                    Web.Usual.JS.Display();
                    break;
                //Sitemap接口
                case "Sitemap":
                    Web.Usual.Global.InitHandle();
                    Web.Usual.Sitemap.Display();
                    break;
                // Manage calls into Web.Manage rather than Web.Usual, after the same InitHandle
                // call whose result is also discarded.
                case "Manage":
                    Web.Usual.Global.InitHandle();
                    Web.Manage.Global.Display();
                    break;
                default:
                    string getDefaultValue = Web.Usual.Global.InitHandle();
                    if (getDefaultValue != "")
                    {
                        ReplaceDisplay("发生错误", getDefaultValue);
                        break;
                    }
                    //取得分类名称
                    string titleCategory = "";
                    // Without CategoryLabel the title stays empty, and ReplaceDisplay then shows
                    // only the site name. With it, the category Caption found by that Label
                    // becomes the title.
                    if (Function.GET("CategoryLabel") != "")
                        titleCategory = Function.GetField(Global.TableName_Category, "Caption",
                            "[Label] = '" + Function.HTMLEncode(Function.GET("CategoryLabel")).Replace("'", "''") + "'");
                    ReplaceDisplay(
                            titleCategory,
                            Web.Usual.Article.List()
                    );
                    break;
            }
        }
        #endregion 


        #region 更换公共模板
        /// <summary>
        /// Wraps a page title and body in the current theme's main template. It also fills every
        /// sidebar list, so each call runs the settings query plus eight list queries before
        /// anything is printed.
        /// </summary>
        private void ReplaceDisplay(string title, string html)
        {
            //基本变量
            string siteName = String.Empty;

            //附属变量
            long sideArticleNum = 0, sideRandomNum = 0, sideCommentNum = 0, sideGuestBookNum = 0;
            // The counts limit how many rows each sidebar list takes, and the lengths are the cut
            // lengths for captions or content. Both stay zero if no settings row is read.
            long sideArticleLen = 0, sideRandomLen = 0, sideCommentLen = 0, sideGuestBookLen = 0;

            //列出全部数据
            DataSet ds = Function.GetDS(@"SELECT * FROM [" + Global.TableName_Setting + "]",
                0, 1, Global.TableName_Setting);
            // Each returned row overwrites all the variables, so the last row's values win. With
            // no rows, siteName stays empty and every count and length stays zero, and those zeros
            // are passed to the sidebar helpers.
            foreach (DataRow dr in ds.Tables[Global.TableName_Setting].Rows)
            {
                // For example, Caption "My Blog" and Explain "Notes" give "My Blog - Notes".
                siteName = dr["Caption"].ToString() + " - " + dr["Explain"].ToString();
                sideArticleNum = Function.Intval(dr["SideArticleNum"].ToString());
                sideRandomNum = Function.Intval(dr["SideRandomNum"].ToString());
                sideCommentNum = Function.Intval(dr["SideCommentNum"].ToString());
                sideGuestBookNum = Function.Intval(dr["SideGuestBookNum"].ToString());
                sideArticleLen = Function.Intval(dr["SideArticleLen"].ToString());
                sideRandomLen = Function.Intval(dr["SideRandomLen"].ToString());
                sideCommentLen = Function.Intval(dr["SideCommentLen"].ToString());
                sideGuestBookLen = Function.Intval(dr["SideGuestBookLen"].ToString());
            }
            ds.Dispose();

            //读取主模板
            string theme = Global.GetSetting("Theme");
            // The main template and every annex template below are read from the same
            // Theme/<theme> folder, so switching the Theme setting changes all of them together.
            string mainFilePath = "Theme/" + theme + "/MainPage.config";

            Template mainTp = new Template(mainFilePath, "{", "}", "Global.Powered", "Not provided copyright information.");
            // Each Set call builds its list completely, including its query and annex file, before
            // passing it to the main template.
            mainTp.SetTag("ListPage", getListPage("Theme/" + theme + "/Annex/List_Page.config"));
            mainTp.SetTag("ListCategory", getListCategory("Theme/" + theme + "/Annex/List_Category.config"));
            // The same helper fills two tags. The false call takes links whose IsSupport is 0, and
            // the true call takes links whose IsSupport is non-zero, so no link appears in both
            // lists.
            mainTp.SetTag("ListFellow", getListFellow("Theme/" + theme + "/Annex/List_Fellow.config", false));
            mainTp.SetTag("ListSupport", getListFellow("Theme/" + theme + "/Annex/List_Support.config", true));         
            // The Num setting caps the rows fetched. The Len setting is cast to int and becomes
            // the cut length for the shortened caption.
            mainTp.SetTag("ListHotArticle", getListHotArticle("Theme/" + theme + "/Annex/List_Hot_Article.config", sideArticleNum, (int)sideArticleLen));
            mainTp.SetTag("ListRandomArticle", getListRandomArticle("Theme/" + theme + "/Annex/List_Random_Article.config", sideRandomNum, (int)sideRandomLen));
            mainTp.SetTag("ListNewComment", getListNewComment("Theme/" + theme + "/Annex/List_New_Comment.config", sideCommentNum, (int)sideCommentLen));
            mainTp.SetTag("ListNewGuestBook", getListNewGuestBook("Theme/" + theme + "/Annex/List_New_GuestBook.config", sideGuestBookNum, (int)sideGuestBookLen));
            // For example, title "Hello" with siteName "My Blog - Notes" gives "Hello - My Blog -
            // Notes". An empty title gives just "My Blog - Notes".
            mainTp.SetTag("Title", (title != "" ? title + " - " : "") + siteName);
            mainTp.SetTag("SubPage", html);
            // InitGlobalTag runs after all page-specific tags are set and before Print writes the
            // result.
            mainTp.InitGlobalTag();
            mainTp.Print();
        }

        //读出单页面列表
        private string getListPage(string filePath)
        {
            string ret = "";
            string content = Function.GetFileContent(filePath);
            // Lists only pages whose NavSwitch and Switch are both non-zero, in ascending Sorting
            // order. No row cap is passed, unlike the sidebar article lists.
            DataSet ds = Function.GetDS(@"SELECT * FROM [" + Global.TableName_Page + "] WHERE [NavSwitch] <> 0 AND [Switch] <> 0 ORDER BY [Sorting] ASC", Global.TableName_Page);
            foreach (DataRow dr in ds.Tables[Global.TableName_Page].Rows)
            {
                //链接替换
                string[] sTag = { "Page.ID", "Page.Label", "Page.Caption" };
                // sTag and sVer are paired by position. A new placeholder needs its value added to
                // sVer at the same index.
                string[] sVer = { dr["ID"].ToString(), dr["Label"].ToString(),  dr["Caption"].ToString() };

                //赋值
                ret += Function.LotReplace(content, sTag, sVer);
            }
            ds.Dispose();
            return ret;
        }


        //读出栏目列表
        private string getListCategory(string filePath)
        {
            string ret = "";
            string content = Function.GetFileContent(filePath);
            // Categories with an empty Label are left out. ArticleCount is read from the stored
            // column rather than counted here.
            DataSet ds = Function.GetDS(@"SELECT * FROM [" + Global.TableName_Category + "] WHERE [Label] <> '' ORDER BY [Sorting] ASC", Global.TableName_Category);
            foreach (DataRow dr in ds.Tables[Global.TableName_Category].Rows)
            {
                //链接替换
                string[] sTag = { "Category.ID", "Category.Label", "Category.Caption", "Category.ArticleCount" };
                // The values keep the same order as the four tags above.
                string[] sVer = { dr["ID"].ToString(), dr["Label"].ToString(),  dr["Caption"].ToString(), dr["ArticleCount"].ToString() };

                //赋值
                ret += Function.LotReplace(content, sTag, sVer);
            }
            ds.Dispose();
            return ret;
        }


        //读出友情链接列表
        private string getListFellow(string filePath, bool isSupport)
        {
            //基本变量
            string ret = String.Empty;
            string getSql = String.Empty;

            string content = Function.GetFileContent(filePath);
            // Both queries also require Put to be non-zero and sort by Sorting. Only the IsSupport
            // test differs.
            if (isSupport)
            {
                getSql = @"SELECT * FROM [" + Global.TableName_Fellow + "] WHERE [IsSupport] <> 0" +
                                                " AND [Put] <> 0 ORDER BY [Sorting] ASC";
            }
            else
            {
                getSql = @"SELECT * FROM [" + Global.TableName_Fellow + "] WHERE [IsSupport] = 0" +
                                                " AND [Put] <> 0 ORDER BY [Sorting] ASC";
            }
            DataSet ds = Function.GetDS(getSql, Global.TableName_Fellow);

            foreach (DataRow dr in ds.Tables[Global.TableName_Fellow].Rows)
            {
                //链接替换
                string[] sTag = { "Link.ID", "Link.Caption", "Link.URL", "Link.Explain" };
                // Each link row fills one copy of the annex template, and the copies are joined
                // with no separator.
                string[] sVer = { dr["ID"].ToString(), dr["Caption"].ToString(), dr["URL"].ToString(), dr["Explain"].ToString() };

                //赋值
                ret += Function.LotReplace(content, sTag, sVer);
            }
            ds.Dispose();
            return ret;
        }


        //读出热门文章
        private string getListHotArticle(string filePath, long pageSize, int capLength)
        {
            string ret = "";
            string content = Function.GetFileContent(filePath);
            // Joins each article to its category through Article.Category = Category.ID. The
            // aliases give flat column names, such as CategoryLabel, that the loop reads. Only
            // articles with Closed = 0 are taken, most-read first by Reader, with 0 and pageSize
            // passed as the row range.
            DataSet ds = Function.GetDS(@"SELECT " +
                Global.TableName_Article + ".ID AS ID, " + Global.TableName_Article + ".Label AS Label, " + Global.TableName_Article + ".Caption AS Caption, " +
                Global.TableName_Article + ".Tag AS Tag, " +
                Global.TableName_Article + ".Author AS Author, " + Global.TableName_Article + ".Reader AS Reader, " + Global.TableName_Article + ".Publish AS Publish, " + Global.TableName_Article + ".Vote AS Vote, " +
                Global.TableName_Category + ".ID AS CategoryID, " + Global.TableName_Category + ".Label AS CategoryLabel, " + Global.TableName_Category + ".Caption AS CategoryCaption FROM [" +
                Global.TableName_Article + "], [" + Global.TableName_Category + "] WHERE (" + Global.TableName_Article + ".Category = " + Global.TableName_Category + ".ID) AND (" + Global.TableName_Article + ".Closed = 0) ORDER BY " + Global.TableName_Article + ".Reader DESC", 0, pageSize, Global.TableName_Article);
            foreach (DataRow dr in ds.Tables[Global.TableName_Article].Rows)
            {
                //链接替换
                string[] sTag = { "Article.ID", "Article.Label", "Article.Caption", "Article.Caption.Exp", "Article.Tag", "Article.Author", "Article.Reader", "Article.Publish", "Article.Vote",
                                "Category.ID", "Category.Label", "Category.Caption" };
                // Article.Caption keeps the stored value. Article.Caption.Exp is that caption
                // HTML-decoded and then cut to capLength by StringCut.
                string[] sVer = { dr["ID"].ToString(), dr["Label"].ToString(), dr["Caption"].ToString(), Function.StringCut(Function.HTMLDecode(dr["Caption"].ToString()), capLength, true), dr["Tag"].ToString(), dr["Author"].ToString(), dr["Reader"].ToString(), dr["Publish"].ToString(), dr["Vote"].ToString(),
                              dr["CategoryID"].ToString(), dr["CategoryLabel"].ToString(), dr["CategoryCaption"].ToString() };

                //赋值
                ret += Function.LotReplace(content, sTag, sVer);
            }
            ds.Dispose();
            return ret;
        }


        //读出随机文章
        private string getListRandomArticle(string filePath, long pageSize, int capLength)
        {
            string ret = "";
            string content = Function.GetFileContent(filePath);
            // Uses the same columns, join and Closed filter as the hot list, but sorts by
            // RANDOM(*) instead of Reader, so the selection can change between loads.
            DataSet ds = Function.GetDS(@"SELECT " +
                Global.TableName_Article + ".ID AS ID, " + Global.TableName_Article + ".Label AS Label, " + Global.TableName_Article + ".Caption AS Caption, " +
                Global.TableName_Article + ".Tag AS Tag, " +
                Global.TableName_Article + ".Author AS Author, " + Global.TableName_Article + ".Reader AS Reader, " + Global.TableName_Article + ".Publish AS Publish, " + Global.TableName_Article + ".Vote AS Vote, " +
                Global.TableName_Category + ".ID AS CategoryID, " + Global.TableName_Category + ".Label AS CategoryLabel, " + Global.TableName_Category + ".Caption AS CategoryCaption FROM [" +
                Global.TableName_Article + "], [" + Global.TableName_Category + "] WHERE (" + Global.TableName_Article + ".Category = " + Global.TableName_Category + ".ID) AND (" + Global.TableName_Article + ".Closed = 0) ORDER BY RANDOM(*)", 0, pageSize, Global.TableName_Article);
            foreach (DataRow dr in ds.Tables[Global.TableName_Article].Rows)
            {
                //链接替换
                string[] sTag = { "Article.ID", "Article.Label", "Article.Caption", "Article.Caption.Exp", "Article.Tag", "Article.Author", "Article.Reader", "Article.Publish", "Article.Vote",
                                "Category.ID", "Category.Label", "Category.Caption" };
                // The tag and value arrays match the hot list exactly, so both annex templates can
                // use the same placeholders.
                string[] sVer = { dr["ID"].ToString(), dr["Label"].ToString(), dr["Caption"].ToString(),  Function.StringCut(Function.HTMLDecode(dr["Caption"].ToString()), capLength, true), dr["Tag"].ToString(), dr["Author"].ToString(), dr["Reader"].ToString(), dr["Publish"].ToString(), dr["Vote"].ToString(),
                              dr["CategoryID"].ToString(), dr["CategoryLabel"].ToString(), dr["CategoryCaption"].ToString() };

                //赋值
                ret += Function.LotReplace(content, sTag, sVer);
            }
            ds.Dispose();
            return ret;
        }

        //读出最新评论
        private string getListNewComment(string filePath, long pageSize, int capLength)
        {
            string ret = "";
            string content = Function.GetFileContent(filePath);
            // Only verified comments on open articles are taken, newest first, up to pageSize.
            DataSet ds = Function.GetDS(@"SELECT * FROM [" + Global.TableName_Comment + "],[" + Global.TableName_Article + "] WHERE (" + Global.TableName_Article + ".Closed = 0) AND (" +
                Global.TableName_Comment + ".ArticleID = " + Global.TableName_Article + ".ID) AND " + Global.TableName_Comment + ".Verify <> 0 ORDER BY " + Global.TableName_Comment + ".Publish DESC", 0, pageSize, Global.TableName_Comment);
            // The rows come from a comment-article join read through SELECT *. Article.Label below
            // is filled from the joined Label column.
            foreach (DataRow dr in ds.Tables[Global.TableName_Comment].Rows)
            {
                //链接替换
                string[] sTag = { "Comment.ID", "Comment.Author", "Comment.Title", "Comment.Mail", "Comment.URL", "Comment.Content", "Comment.Content.Exp", "Comment.Reply", "Comment.Publish",
                              "Article.ID", "Article.Label",
                                "Gravatar.ID"};
                // Comment.Content.Exp holds the content HTML-decoded and cut to capLength.
                // Gravatar.ID is derived from the commenter's Mail by GetGravatarID.
                string[] sVer = { dr["ID"].ToString(), dr["Author"].ToString(), dr["Title"].ToString(), dr["Mail"].ToString(), dr["URL"].ToString(), dr["Content"].ToString(), Function.StringCut(Function.HTMLDecode(dr["Content"].ToString()), capLength, true), dr["Reply"].ToString(), dr["Publish"].ToString(),
                              dr["ArticleID"].ToString(), dr["Label"].ToString(),
                              Function.GetGravatarID(dr["Mail"].ToString())};

                //赋值
                ret += Function.LotReplace(content, sTag, sVer);
            }
            ds.Dispose();
            return ret;
        }


        //读出最新留言
        private string getListNewGuestBook(string filePath, long pageSize, int capLength)
        {
            string ret = "";
            string content = Function.GetFileContent(filePath);
            // Only guestbook entries whose Verify is non-zero are taken, newest Publish first,
            // capped at the SideGuestBookNum setting passed in as pageSize.
            DataSet ds = Function.GetDS(@"SELECT * FROM [" + Global.TableName_GuestBook + "] WHERE [Verify] <> 0" +
                                        " ORDER BY [Publish] DESC", 0, pageSize, Global.TableName_GuestBook);
            foreach (DataRow dr in ds.Tables[Global.TableName_GuestBook].Rows)
            {
                //链接替换
                string[] sTag = { "GuestBook.ID", "GuestBook.Author", "GuestBook.Mail", "GuestBook.URL", "GuestBook.Content", "GuestBook.Content.Exp", "GuestBook.Reply", "GuestBook.Publish",
                                "Gravatar.ID"};
                // Values follow the order of the nine tags above. Content.Exp is cut like the
                // comment content, and Gravatar.ID again comes from Mail.
                string[] sVer = { dr["ID"].ToString(), dr["Author"].ToString(), dr["Mail"].ToString(), dr["URL"].ToString(), dr["Content"].ToString(), Function.StringCut(Function.HTMLDecode(dr["Content"].ToString()), capLength, true),
                                dr["Reply"].ToString(), dr["Publish"].ToString(),
                                Function.GetGravatarID(dr["Mail"].ToString())};

                //赋值
                ret += Function.LotReplace(content, sTag, sVer);
            }
            // The DataSet is disposed after all rows are turned into strings, so nothing returned
            // depends on it.
            ds.Dispose();
            return ret;
        }
        #endregion
    }
}

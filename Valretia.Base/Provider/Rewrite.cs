/*
 * HTTP module that handles the start of each request. It reads Rewrite.config under the
 * application path and tests each rule's "look" regular expression against the full request URL.
 * On the first match it rewrites the request path using the rule's "to" replacement. The config is
 * parsed on every request, and any exception is swallowed so the request continues without a
 * rewrite.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.XPath;

namespace Valretia.Base.Provider
{
    public class Rewrite : IHttpModule
    {
        #region IHttpModule 成员

        public void Init(HttpApplication context)
        {
            context.BeginRequest += new EventHandler(context_BeginRequest);
        }
        public void Dispose()
        {
        }
        #endregion
        private void context_BeginRequest(object sender, EventArgs e)
        {
            // A missing config file, malformed XML or an invalid pattern all land in the empty
            // catch, leaving the URL unchanged.
            try
            {
                string configPath = HttpContext.Current.Server.MapPath(Global.ConfigAppPath + "Rewrite.config");

                //根据 Rewrite.config 生成 XPathDocument 对象实例
                XPathDocument oXMLDoc = new XPathDocument(configPath);
                //创建导航器，方便取详细节点值
                XPathNavigator oNavigator = oXMLDoc.CreateNavigator();

                //根据路径，返回节点的所有相关子孙节点
                XPathNodeIterator oPIterator = oNavigator.Select("//rule");
                while (oPIterator.MoveNext())
                {
                    //获取规则节点的所有信息
                    XPathNavigator nav = oPIterator.Current.Clone();

                    //根据指定的路径 ，返回迭代列表
                    //读取look节点值
                    string look = "";
                    string to = "";
                    // Only the first "look" child and the first "to" child of a rule are read;
                    // later ones are ignored.
                    XPathNodeIterator childIterator = nav.Select("look");
                    while (childIterator.MoveNext())
                    {
                        //获取look节点值
                        look = childIterator.Current.Value;
                        break;
                    }
                    childIterator = nav.Select("to");
                    while (childIterator.MoveNext())
                    {
                        //获取to节点值
                        to = childIterator.Current.Value;
                        break;
                    }
                    // A rule with either part missing or empty is skipped.
                    if (look != "" && to != "")
                    {
                        Regex r = new Regex(look);
                        // Url.ToString gives the whole URL, including scheme, host and query
                        // string, so patterns must allow for those parts.
                        if (r.IsMatch(HttpContext.Current.Request.Url.ToString()))
                        {
                            // Replace substitutes every match in the URL, and group references
                            // such as $1 in "to" are expanded.
                            string url = r.Replace(HttpContext.Current.Request.Url.ToString(), to);
                            HttpContext.Current.RewritePath(url);
                            // The first matching rule wins; rules after it are never tried.
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}

/*
 * Produces the admin pages for themes as HTML strings: choosing the active theme, listing and
 * editing its text files, and installing packaged themes. The active theme is a directory name
 * stored in the Setting table. Set writes that name, while Set, Post and Edit read it back through
 * Global.GetSetting to build paths under Theme/. Edit lists files from the theme root, Annex/ and
 * Sub/, and links each editable one to the ThemePost action with a FileName and either no Mode,
 * Mode=1 or Mode=2, the mode values Post maps back to subfolders. CheckTextFile decides by
 * extension which files get an edit link.
 */
using System;
using System.Web;
using Valretia.Base;
using System.IO;

namespace Valretia.Web.Manage
{
    /// <summary>
    /// 管理端主题管理
    /// </summary>
    public class Theme
    {
        /// <summary>
        /// 设置主题样式
        /// </summary>
        /// <returns>视图内容</returns>
        public static String Set()
        {
            string tmp = "";

            tmp += "<div id=\"ManageTheme\">\n";
            tmp += "<h1>主题样式设置</h1>\n";

            // 处理数据提交
            if (Function.POST("Submit") != "")
            {
                string theme = Function.POST("SettingTheme");

                // The chosen name is HTML-encoded and its single quotes are doubled so that it
                // stays inside the quoted SQL literal. The UPDATE has no WHERE, so every Setting
                // row takes the new theme.
                try
                {
                    // 尝试写入数据库
                    Function.ExecuteNonQuery("UPDATE [Setting] SET [Theme] = '" + Function.HTMLEncode(theme).Replace("'", "''") + "'");

                    Global.OperateMessage("成功设置了系统主题路径");

                    tmp += "<ul>\n";
                    tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>更新主题样式路径成功。</li>\n";
                    tmp += "</ul>\n";
                }
                catch (Exception ex)
                {
                    // 捕获错误才显示
                    tmp += "<ul>\n";
                    tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + ex.Message + "</li>\n";
                    tmp += "</ul>\n";
                }
            }
            else
            {
                // 数据库的主题目录
                string nowTheme = Global.GetSetting("Theme");

                // 显示窗口
                tmp += "<form method=\"post\">\n";
                tmp += "<ul>\n";
                tmp += "<li><span>当前主题</span>";
                // The preview image appears only when Preview.png exists in the stored theme's
                // folder; otherwise plain text takes its place.
                if (File.Exists(System.Web.HttpContext.Current.Server.MapPath("Theme/" + nowTheme + "/Preview.png")))
                {
                    tmp += "<img src=\"../Theme/" + nowTheme + "/Preview.png\" width=\"300\" height=\"200\" id=\"Preview\" />";
                }
                else
                {
                    tmp += "抱歉，没有找到预览图片";
                }
                tmp += "</li>\n";

                // 输出选择
                tmp += "<li><span>主题包选择</span>\n";
                // Choosing an option points the preview image at that theme's Preview.png in the
                // browser, without posting.
                tmp += "<select name=\"SettingTheme\" onChange=\"javascript:document.getElementById('Preview').src='../Theme/'+this.value+'/Preview.png';\">\n";
                try
                {
                    // Each subdirectory of Theme/ is offered under its base name, and the stored
                    // theme is marked selected and highlighted. If the directory listing throws,
                    // the stored theme becomes the only option.
                    string[] themeList = Directory.GetDirectories(System.Web.HttpContext.Current.Server.MapPath("Theme/"));
                    string themeName;

                    foreach (string themePath in themeList)
                    {
                        themeName = Function.GetBaseName(themePath);
                        
                        tmp += "<option value=\"" + themeName + "\"" + (themeName == nowTheme ? " selected=\"selected\" style=\"background-color:#000000;color:#FFFFFF;\"" : "") + ">" + themeName + "</option>\n";
                    }
                }
                catch
                {
                    tmp += "<option value=\"" + nowTheme + "\">" + nowTheme + "</option>\n";
                }
                tmp += "</select>\n";

                // 输出说明和按钮
                tmp += "存在于 " + Global.ConfigAppPath + "Theme/ 下的主题包目录名称</li>\n";
                // Reset restores the select and also points the preview back at the stored theme's
                // image.
                tmp += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"更新主题\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" onClick=\"javascript:document.getElementById('Preview').src='../Theme/" + nowTheme + "/Preview.png';\" class=\"cssButton Reset\" /></li>\n";
                tmp += "</ul>\n";
                tmp += "</form>\n";
            }

            tmp += "</div>\n";

            return tmp;
        }

        /// <summary>
        /// 编辑主题包文件
        /// </summary>
        /// <param name="fileName">文件路径</param>
        /// <param name="mode">文件类型：0-主要文件，1-附属文件，2-过程文件</param>
        /// <returns>视图内容</returns>
        public static String Post(String fileName, Int64 mode)
        {
            string tmp = "";

            // 获取现阶段主题文件夹
            string theme = Global.GetSetting("Theme");

            // 处理传入地址安全问题
            fileName = fileName.Replace("../", "").Replace("./", "");

            // 根据文件类型计算附加的文件夹
            string subDir = string.Empty;
            // Mode 1 maps to Annex/, mode 2 maps to Sub/, and 0 or any other value maps to the
            // theme root. This matches the Mode values in the links written by Edit.
            switch (mode)
            {
                case 1:
                    subDir = "Annex/";
                    break;
                case 2:
                    subDir = "Sub/";
                    break;
                default:
                    subDir = "";
                    break;
            }

            // 确认文件位于当前主题目录内
            string baseDir = Path.GetFullPath(System.Web.HttpContext.Current.Server.MapPath("Theme/" + theme + "/" + subDir));
            // The trailing separator makes the prefix test below match whole folder names. Without
            // it, a base of Theme\Blue would also accept Theme\BlueOld\x.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            // The Replace calls above strip only forward-slash forms, so "a/../../b" becomes
            // "a/b". GetFullPath then resolves any remaining dot segments, such as backslash ones,
            // so a name like ..\x ends outside baseDir and fails the test.
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName));
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                // This exception is thrown outside any try block, so it reaches the caller rather
                // than being shown on the page.
                throw new ArgumentException("文件路径不在主题目录内", "fileName");
            }

            // 生成实际的目录
            string trueFile = "Theme/" + theme + "/" + subDir + fileName;
            // 读取原始文件内容
            string source = Function.GetFileContent(trueFile);

            tmp += "<div id=\"ManageThemePost\">\n";
            tmp += "<h1>主题包文件修改</h1>\n";

            // 处理数据提交
            if (Function.POST("Submit") != "")
            {
                // The posted ThemeCode is written through Function.FileWrite to trueFile, the same
                // relative path that was read above.
                try
                {
                    // 提交提交的代码
                    string post = Function.POST("ThemeCode");

                    // 写入文件
                    Function.FileWrite(trueFile, post, true);

                    Global.OperateMessage("成功修改了主题包文件的代码");

                    // 成功
                    tmp += "<ul>\n";
                    tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>更新主题文件代码完毕。</li>\n";
                    tmp += "</ul>\n";
                }
                catch (Exception ex)
                {
                    tmp += "<ul>\n";
                    tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + ex.Message + "</li>\n";
                    tmp += "</ul>\n";
                }
            }
            else
            {

                tmp += "<form method=\"post\">\n";
                tmp += "<ul>\n";
                tmp += "<li><span>文件路径</span>" + trueFile + "</li>\n";
                // HtmlEncode keeps markup in the file from closing the textarea early. The browser
                // decodes the entities again, so the posted text matches the file.
                tmp += "<li><span>代码内容</span><textarea name=\"ThemeCode\" cols=\"50\" rows=\"10\">" + System.Web.HttpContext.Current.Server.HtmlEncode(source) + "</textarea></li>\n";
                tmp += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"提交保存\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                tmp += "</ul>\n";
                tmp += "</form>\n";
            }

            tmp += "</div>\n";

            return tmp;
        }

        /// <summary>
        /// 编辑主题包文件
        /// </summary>
        /// <returns>视图内容</returns>
        public static String Edit()
        {
            string tmp = "";

            // 生成当前主题的文件夹
            string themePath = "Theme/" + Global.GetSetting("Theme") + "/";

            tmp += "<div id=\"ManageThemeEdit\">\n";
            tmp += "<h1>主题包一般管理</h1>\n";
            tmp += "<ul>\n";

            //读出目录下的文件
            string[] list = Function.GetFiles(themePath);
            // Root files link with no Mode, so Post treats them as mode 0. Only extensions
            // accepted by CheckTextFile get a link; other files are marked as not editable. Every
            // link carries only the base name, and Post rebuilds the folder from Mode.
            foreach (string s in list)
            {
                try
                {
                    // 输出文件
                    tmp += "<li><span>" + (CheckTextFile(s) ? "<a href=\"?Action=ThemePost&amp;FileName=" + Function.GetBaseName(s) + "\">编辑</a>" : "<font style=\"color:red;\">不可编辑</font>") + "</span>" + themePath + Function.GetBaseName(s) + "</li>\n";
                }
                catch
                {
                    tmp += "<li>该文件列表错误</li>\n";
                }
            }

            tmp += "</ul>\n";

            tmp += "<h1>附属文件管理</h1>\n";
            tmp += "<ul>\n";

            //读出目录下的文件
            string[] annexList = Function.GetFiles(themePath + "Annex/");
            // Annex/ files link with Mode=1 so that Post looks in Annex/.
            foreach (string s in annexList)
            {
                try
                {
                    // 输出文件
                    tmp += "<li><span>" + (CheckTextFile(s) ? "<a href=\"?Action=ThemePost&amp;FileName=" + Function.GetBaseName(s) + "&amp;Mode=1\">编辑</a>" : "<font style=\"color:red;\">不可编辑</font>") + "</span>" + themePath + "Annex/" + Function.GetBaseName(s) + "</li>\n";
                }
                catch
                {
                    tmp += "<li>该文件列表错误</li>\n";
                }
            }

            tmp += "</ul>\n";

            tmp += "<h1>主题包过程管理</h1>\n";
            tmp += "<ul>\n";

            //读出目录下的文件
            string[] subList = Function.GetFiles(themePath + "Sub/");
            // Sub/ files link with Mode=2 so that Post looks in Sub/.
            foreach (string s in subList)
            {
                try
                {
                    // 输出文件
                    tmp += "<li><span>" + (CheckTextFile(s) ? "<a href=\"?Action=ThemePost&amp;FileName=" + Function.GetBaseName(s) + "&amp;Mode=2\">编辑</a>" : "<font style=\"color:red;\">不可编辑</font>") + "</span>" + themePath + "Sub/" + Function.GetBaseName(s) + "</li>\n";
                }
                catch
                {
                    tmp += "<li>该文件列表错误</li>\n";
                }
            }

            tmp += "</ul>\n";
            tmp += "</div>\n";

            return tmp;
        }

        /// <summary>
        /// 安装主题包
        /// </summary>
        /// <returns>视图内容</returns>
        public static String Install()
        {
            string tmp = "";
            // Every uploaded package is saved to this one temp path in turn, so each overwrites
            // the one before it.
            string ThemeTemp = "Common/Temp/ThemeInstall.tmp";

            tmp += "<div id=\"ManageThemeInstall\">\n";
            tmp += "<h1>主题包安装</h1>\n";

            if (Function.POST("Submit") != "")
            {
                tmp += "<ul>\n";

                try
                {
                    // 开始尝试安装
                    System.Web.HttpFileCollection files = System.Web.HttpContext.Current.Request.Files;

                    // 解压缩是否成功
                    bool unpackSucceeded = false;

                    // Only files whose extension is .theme, compared case-insensitively through
                    // ToUpper, are processed. unpackSucceeded reflects the last package handled.
                    // If no .theme file is uploaded, or one fails, the error message is shown.
                    for (int i = 0; i < files.Count; i++)
                    {
                        if ((files[i] != null) && (files[i].ContentLength > 0))
                        {
                            if (Path.GetExtension(files[i].FileName).ToUpper() == ".THEME")
                            {
                                // Extraction targets Theme/ itself, so the package's root folder
                                // becomes the theme directory, as the form's instructions
                                // describe.
                                files[i].SaveAs(System.Web.HttpContext.Current.Server.MapPath(ThemeTemp));

                                // 开始解压到目的文件夹
                                unpackSucceeded = Function.ZipSetFree(ThemeTemp, "Theme/");

                                if (!unpackSucceeded)
                                {
                                    // After a failed extraction the loop stops and the temp file
                                    // stays. It is deleted only after a successful extraction.
                                    break;
                                }

                                // 成功后删除安装包
                                File.Delete(System.Web.HttpContext.Current.Server.MapPath(ThemeTemp));
                            }
                        }
                    }


                    if (unpackSucceeded)
                    {
                        tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>安装主题完毕。</li>\n";
                    }
                    else
                    {
                        tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>安装主题中发生错误。</li>\n";
                    }
                }
                catch (Exception ex)
                {
                    // 捕获错误才显示
                    tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + ex.Message + "</li>\n";
                }

                tmp += "</ul>\n";
            }
            else
            {
                tmp += "<form method=\"post\" action=\"\" enctype=\"multipart/form-data\">\n";
                tmp += "<ul>\n";
                tmp += "<li><span>安装说明</span>必须是本系统专用的 .Theme 压缩包，且一般情况下压缩包根目录下是一个独立的文件夹</li>\n";
                tmp += "<li><span>选择安装包</span><input type=\"file\" name=\"File\" class=\"cssInput\" />请确认压缩包为 .Theme 后缀</li>\n";
                tmp += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"安装\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                tmp += "</ul>\n";
                tmp += "</form>\n";
            }
            tmp += "</div>\n";

            return tmp;
        }

        /// <summary>
        /// 检查文件是否属于可编辑文本文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>是或否</returns>
        private static bool CheckTextFile(string filePath)
        {
            // 扩展名
            string ex = Path.GetExtension(filePath);

            // 是否可编辑
            bool canEdit = false;

            // 可编辑文件列表
            var canList = ".TXT,.CSS,.HTM,.HTML,.CONFIG,.JS,.VBS";
            // Both sides are upper-cased, so .Css matches .CSS. A file without an extension yields
            // an empty string, matches nothing in the list, and is not editable.
            foreach (string s in canList.Split(','))
            {
                if (ex.ToUpper() == s.ToUpper())
                {
                    canEdit = true;
                    break;
                }
            }

            return canEdit;
        }
    }
}

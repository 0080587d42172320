function Ajax(url, data, done) {
	var x = new XMLHttpRequest();
	x.open(data == null ? "GET" : "POST", url, true);
	x.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
	x.onreadystatechange = function () { if (x.readyState == 4 && x.status == 200) done(x.responseText); };
	x.send(data);
}
function Fields(form) {
	var a = [];
	for (var i = 0; i < form.elements.length; i++)
		if (form.elements[i].name) a.push(form.elements[i].name + "=" + encodeURIComponent(form.elements[i].value.replace(/\r?\n/g, "\r\n")));
	return a.join("&");
}
function Put(id, html) {
	document.getElementById(id).innerHTML = html;
}
function GetComment(articleID, page) {
	Ajax("Handle.aspx?Action=GetComment&ArticleID=" + articleID + "&Page=" + page, null, function (h) { Put("Comments", h); });
}
function GetGuestBook(page) {
	Ajax("Handle.aspx?Action=GetGuestBook&Page=" + page, null, function (h) { Put("SubPage", h); });
}
function GetPhoto(page) {
	Ajax("Handle.aspx?Action=GetPhoto&Page=" + page, null, function (h) { Put("SubPage", h); });
}
function ArticlePasswordCheck(id, password, isContent) {
	Ajax("Handle.aspx?Action=PasswordArticle&ArticleID=" + id, "Password=" + encodeURIComponent(password) + "&IsContent=" + isContent, function (h) {
		if (h == "") alert("密码错误！");
		else document.getElementById("ArticlePasswordCheck_PWDInput_" + id).form.parentNode.innerHTML = h;
	});
}
function PostComment(articleID, form) {
	Ajax("Handle.aspx?Action=AddComment&ArticleID=" + articleID, Fields(form), function (h) {
		if (h == "") alert("发表失败，请填写名字、邮箱和内容。");
		else { Put("Comments", h); form.CommentContent.value = ""; }
	});
	return false;
}
function PostGuestBook(form) {
	Ajax("Handle.aspx?Action=AddGuestBook", Fields(form), function (h) {
		if (h == "") alert("发表失败，请填写名字、邮箱和内容。");
		else Put("SubPage", h);
	});
	return false;
}
function Vote(articleID) {
	Ajax("Handle.aspx?Action=Vote&ArticleID=" + articleID, null, function (h) { Put("Vote_" + articleID, h); });
}

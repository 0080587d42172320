function Back() { history.back(); }
function Href(url) { location.href = url; }
function Ask(question, url) { if (confirm(question)) Href(url); }
function SelectAll(form) {
	for (var i = 0; i < form.elements.length; i++)
		if (form.elements[i].type == "checkbox") form.elements[i].checked = !form.elements[i].checked;
}
function Job(job, data, done) {
	var x = new XMLHttpRequest();
	x.open("POST", "Default.aspx?Action=Handle&Job=" + job, true);
	x.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
	x.onreadystatechange = function () { if (x.readyState == 4) done(x.responseText); };
	x.send(data);
}
function SetStartTime(value) { Job("SetStartTime", "Value=" + encodeURIComponent(value), alert); }
function SetSource(value) { Job("SetSource", "Value=" + encodeURIComponent(value), alert); }
function AutoSave() {
	Job("AutoSave", "Content=" + encodeURIComponent(document.getElementById("ArticleContent").value), function (r) { document.getElementById("AutoSaveState").innerHTML = r; });
}
var TagTimer = null, TagLast = "";
function LastTag() { var t = document.getElementById("ArticleTag").value.split(","); return t[t.length - 1].replace(/^\s+|\s+$/g, ""); }
function SelectTagsStart() {
	TagTimer = setInterval(function () {
		var tag = LastTag();
		if (tag == TagLast) return;
		TagLast = tag;
		Job("SelectTags", "Tag=" + encodeURIComponent(tag), function (r) { document.getElementById("ArticleTagCue").innerHTML = r; });
	}, 500);
}
function SelectTagsEnd() { clearInterval(TagTimer); }
function TagSelectInsert(name) {
	var box = document.getElementById("ArticleTag"), t = box.value.split(",");
	t[t.length - 1] = name;
	box.value = t.join(",");
	TagLast = name;
}
function AddHTML(editorID, html) {
	var e = document.getElementById(editorID), p = e.selectionStart || e.value.length;
	e.value = e.value.substring(0, p) + html + e.value.substring(p);
}
function GetImgHTML(url) { return '<img src="' + url + '" alt="" />'; }
function GetFileHTML(url, text) { return '<a href="' + url + '">' + text + '</a>'; }

// The video parser's helper, injected into each page it opens. __getPageInfor() leaves in
// window.__videoUrl the address of the page's first video (its first <source>, else its own src;
// '' when the page has none), in window.__title the page's title and in window.__pageUrl its
// address.
function __getPageInfor() {
    var url = '';
    var videos = document.getElementsByTagName('video');
    for (var i = 0; i < videos.length && url == ''; i++) {
        var sources = videos[i].getElementsByTagName('source');
        if (sources.length > 0) {
            url = sources[0].src;
        }
        else if (videos[i].hasAttribute('src')) {
            url = videos[i].src;
        }
    }
    window.__videoUrl = url;
    window.__title = document.title;
    window.__pageUrl = document.location.href;
}

# web_search skill: plain web search over HTTP (urllib) against DuckDuckGo's HTML page; the env var WEB_SEARCH_URL
# overrides the endpoint. Args: JSON object in sys.argv[1] {"query", "max_results"=5 (max 10)}.
# Prints numbered results (title, snippet, link); on failure prints "错误: ..." and exits 1.
import html, os, re, sys, urllib.parse, urllib.request
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import run


def clean(s):
    return html.unescape(re.sub(r"<[^>]+>", "", s)).strip()


def main(a):
    query = (a.get("query") or "").strip()
    if not query:
        raise ValueError("未提供搜索关键词 (query)")
    n = max(1, min(int(a.get("max_results") or 5), 10))
    url = os.environ.get("WEB_SEARCH_URL", "https://html.duckduckgo.com/html/")
    req = urllib.request.Request(url, data=urllib.parse.urlencode({"q": query}).encode(),
                                 headers={"User-Agent": "Mozilla/5.0"})
    page = urllib.request.urlopen(req, timeout=15).read().decode("utf-8", "replace")
    links = re.findall(r'<a[^>]*class="result__a"[^>]*href="([^"]*)"[^>]*>(.*?)</a>', page, re.S)
    snippets = re.findall(r'class="result__snippet"[^>]*>(.*?)</a>', page, re.S)
    out = []
    for i, (href, title) in enumerate(links[:n]):
        href = html.unescape(href)
        target = urllib.parse.parse_qs(urllib.parse.urlparse(href).query).get("uddg", [href])[0]
        out.append(f"{i + 1}. {clean(title)}\n{clean(snippets[i]) if i < len(snippets) else ''}\n{target}")
    return f"搜索: {query}\n\n" + "\n\n".join(out) if out else f"未找到与 \"{query}\" 相关的结果"


run(main)

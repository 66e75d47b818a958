# read_txt skill: reads a .txt/.md/.csv file. Args: JSON object in sys.argv[1] {"file_path", "max_chars"=30000}.
# Prints the text (UTF-8, UTF-8 BOM or GB18030), cut to max_chars; on failure prints "错误: ..." and exits 1.
import os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import run


def main(a):
    path = a.get("file_path") or ""
    if not os.path.isfile(path):
        raise ValueError(f"文件不存在: {path}")
    data = open(path, "rb").read()
    for enc in ("utf-8-sig", "gb18030"):
        try:
            text = data.decode(enc)
            break
        except UnicodeDecodeError:
            continue
    else:
        text = data.decode("utf-8", errors="replace")
    limit = int(a.get("max_chars") or 30000)
    if len(text) > limit:
        text = text[:limit] + f"\n\n[已截断: 共 {len(text)} 字符，仅返回前 {limit} 字符]"
    return text


run(main)

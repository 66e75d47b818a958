# read_pdf skill: extracts text from a PDF with pypdf. Args: JSON object in sys.argv[1] {"file_path", "pages"="1-5"|"1,3,5"}.
# Prints the text page by page ("--- 第 N 页 ---"); on failure prints "错误: ..." and exits 1.
import os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import run
from pypdf import PdfReader


def page_numbers(spec, count):
    if not spec or not str(spec).strip():
        return list(range(1, count + 1))
    nums = []
    for part in str(spec).replace("，", ",").split(","):
        if "-" in part:
            lo, hi = part.split("-", 1)
            nums += range(int(lo), int(hi) + 1)
        elif part.strip():
            nums.append(int(part))
    return [n for n in nums if 1 <= n <= count]


def main(a):
    path = a.get("file_path") or ""
    if not os.path.isfile(path):
        raise ValueError(f"文件不存在: {path}")
    reader = PdfReader(path)
    out = [f"--- 第 {n} 页 ---\n{reader.pages[n - 1].extract_text() or ''}" for n in page_numbers(a.get("pages"), len(reader.pages))]
    return f"PDF 共 {len(reader.pages)} 页\n" + "\n".join(out)


run(main)

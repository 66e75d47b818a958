# merge_pdf skill: joins PDFs in the given order with pypdf. Args: JSON object in sys.argv[1] {"file_paths": [...], "output_path"}.
# Prints "PDF 已合并，已保存到: <path>"; on failure prints "错误: ..." and exits 1.
import os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import run, out_path
from pypdf import PdfWriter


def main(a):
    paths = a.get("file_paths") or []
    if len(paths) < 1:
        raise ValueError("未提供要合并的 PDF 文件 (file_paths)")
    missing = [p for p in paths if not os.path.isfile(p)]
    if missing:
        raise ValueError("文件不存在: " + ", ".join(missing))
    writer = PdfWriter()
    for p in paths:
        writer.append(p)
    path = out_path(a, "merged", ".pdf")
    with open(path, "wb") as f:
        writer.write(f)
    return f"PDF 已合并，已保存到: {path}\n共合并 {len(paths)} 个文件，{len(writer.pages)} 页"


run(main)

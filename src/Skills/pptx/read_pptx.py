# read_pptx skill: extracts slide text, table text and notes with python-pptx. Args: JSON object in sys.argv[1]
# {"file_path", "max_chars"=30000}. Prints the text per slide ("--- 第 N 页 ---"), cut to max_chars;
# on failure prints "错误: ..." and exits 1.
import os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import run
from pptx import Presentation


def main(a):
    path = a.get("file_path") or ""
    if not os.path.isfile(path):
        raise ValueError(f"文件不存在: {path}")
    prs = Presentation(path)
    out = [f"共 {len(prs.slides)} 页"]
    for i, slide in enumerate(prs.slides, 1):
        out.append(f"--- 第 {i} 页 ---")
        for sh in slide.shapes:
            if sh.has_text_frame and sh.text_frame.text.strip():
                out.append(sh.text_frame.text)
            if sh.has_table:
                out += [" | ".join(c.text for c in row.cells) for row in sh.table.rows]
        notes = slide.notes_slide.notes_text_frame if slide.has_notes_slide else None
        if notes is not None and notes.text.strip():
            out.append("备注: " + notes.text)
    text, limit = "\n".join(out), int(a.get("max_chars") or 30000)
    if len(text) > limit:
        text = text[:limit] + f"\n\n[已截断: 共 {len(text)} 字符，仅返回前 {limit} 字符]"
    return text


run(main)

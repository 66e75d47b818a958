# create_pdf skill: writes a PDF with reportlab. Args: JSON object in sys.argv[1] {"title", "content", "output_path"}.
# Prints "PDF 文档已创建，已保存到: <path>"; on failure prints "错误: ..." and exits 1.
import os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import run, out_path
from xml.sax.saxutils import escape
from reportlab.lib.pagesizes import A4
from reportlab.lib.styles import ParagraphStyle
from reportlab.pdfbase import pdfmetrics
from reportlab.pdfbase.cidfonts import UnicodeCIDFont
from reportlab.pdfbase.ttfonts import TTFont
from reportlab.platypus import Paragraph, SimpleDocTemplate, Spacer

FONT_DIR = os.path.join(os.environ.get("WINDIR", r"C:\Windows"), "Fonts")


def cjk_font():
    # Embeds a Windows CJK TrueType font when present (text stays extractable); else reportlab's built-in STSong-Light.
    for name in ("simhei.ttf", "msyh.ttc", "simsun.ttc"):
        if os.path.isfile(os.path.join(FONT_DIR, name)):
            pdfmetrics.registerFont(TTFont("CJK", os.path.join(FONT_DIR, name)))
            return "CJK"
    pdfmetrics.registerFont(UnicodeCIDFont("STSong-Light"))
    return "STSong-Light"


def main(a):
    content = a.get("content") or ""
    if not content.strip():
        raise ValueError("未提供文档内容 (content)")
    path = out_path(a, "pdf", ".pdf")
    body = ParagraphStyle("body", fontName=cjk_font(), fontSize=11, leading=18, wordWrap="CJK", spaceAfter=6)
    head = ParagraphStyle("head", parent=body, fontSize=20, leading=28, alignment=1, spaceAfter=12)
    story = [Paragraph(escape(a["title"]), head), Spacer(1, 6)] if a.get("title") else []
    story += [Paragraph(escape(line), body) for line in content.split("\n") if line.strip()]
    SimpleDocTemplate(path, pagesize=A4, title=a.get("title") or "").build(story)
    return f"PDF 文档已创建，已保存到: {path}"


run(main)

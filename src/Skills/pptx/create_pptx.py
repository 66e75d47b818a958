# create_pptx skill (fallback when the C# template engine can't run): builds a 4:3 deck with python-pptx's default
# theme: a cover page plus one slide per entry. Args: JSON object in sys.argv[1] {"title", "subtitle", "template"(ignored
# here), "slides": [{"title", "content", "layout": content|hero_image|comparison|gallery|section, "image", "images",
# "labels"}], "output_path"}. Prints "PowerPoint 演示文稿已创建，已保存到: <path>"; on failure "错误: ..." and exit 1.
import os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import run, out_path
from pptx import Presentation
from pptx.util import Inches
from pptx_util import fill, picture

W, H = Inches(10), Inches(7.5)  # size of python-pptx's default template


def add_slide(prs, s):
    kind = s.get("layout") or "content"
    images = ([s["image"]] if s.get("image") else []) + list(s.get("images") or [])
    if kind == "section":
        slide = prs.slides.add_slide(prs.slide_layouts[2])
        slide.shapes.title.text = s.get("title") or ""
        if len(slide.placeholders) > 1:
            fill(slide.placeholders[1].text_frame, s.get("content") or "")
        return
    slide = prs.slides.add_slide(prs.slide_layouts[5])  # Title Only
    slide.shapes.title.text = s.get("title") or ""
    top, bottom = Inches(1.5), H - Inches(0.4)
    if kind in ("hero_image", "comparison", "gallery") and images:
        if s.get("content"):
            fill(slide.shapes.add_textbox(Inches(0.5), top, W - Inches(1), Inches(0.8)).text_frame, s["content"], 14)
            top += Inches(0.9)
        if kind == "hero_image":
            images = images[:1]
        labels = list(s.get("labels") or [])
        n, gap = len(images), Inches(0.3)
        w = int((W - Inches(1) - gap * (n - 1)) / n)
        for i, img in enumerate(images):
            left = Inches(0.5) + i * (w + gap)
            picture(slide, img, left, top, w, bottom - top - Inches(0.6))
            if i < len(labels):
                fill(slide.shapes.add_textbox(left, bottom - Inches(0.5), w, Inches(0.5)).text_frame, labels[i], 16)
    else:
        text_w = (W - Inches(1)) if not images else int((W - Inches(1.3)) / 2)
        fill(slide.shapes.add_textbox(Inches(0.5), top, text_w, bottom - top).text_frame, s.get("content") or "", 20)
        if images:
            picture(slide, images[0], Inches(0.8) + text_w, top, text_w, bottom - top)


def main(a):
    slides = a.get("slides") or []
    prs = Presentation()
    cover = prs.slides.add_slide(prs.slide_layouts[0])
    cover.shapes.title.text = a.get("title") or "演示文稿"
    cover.placeholders[1].text = a.get("subtitle") or ""
    for s in slides:
        add_slide(prs, s)
    path = out_path(a, "ppt", ".pptx")
    prs.save(path)
    return f"PowerPoint 演示文稿已创建，已保存到: {path}\n共 {len(prs.slides)} 张幻灯片（含封面）"


run(main)

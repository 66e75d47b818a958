# create_pptx_from_template skill: builds a deck from a user .pptx template with python-pptx, keeping its masters,
# theme and colors (the template's own slides are dropped). Args: JSON object in sys.argv[1] {"template_path", "title",
# "subtitle", "slides": [{"title", "content", "image", "layout_index"=1}], "output_path"}.
# Prints "PowerPoint 演示文稿已创建，已保存到: <path>"; on failure prints "错误: ..." and exits 1.
import os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import run, out_path
from pptx import Presentation
from pptx_util import body, clear_slides, fill, layout, picture


def add_slide(prs, lay, title, text, image=None):
    slide = prs.slides.add_slide(lay)
    if slide.shapes.title is not None:
        slide.shapes.title.text = title
    W, H = prs.slide_width, prs.slide_height
    ph = body(slide)
    if ph is not None:
        fill(ph.text_frame, text)
    elif text:
        fill(slide.shapes.add_textbox(int(W * .05), int(H * .25), int(W * (.42 if image else .9)), int(H * .65)).text_frame, text)
    if image:
        picture(slide, image, int(W * .53), int(H * .25), int(W * .42), int(H * .65))
    return slide


def main(a):
    tpl = a.get("template_path") or ""
    if not os.path.isfile(tpl):
        raise ValueError(f"模板文件不存在: {tpl}")
    prs = Presentation(tpl)
    clear_slides(prs)
    add_slide(prs, layout(prs, 0), a.get("title") or "", a.get("subtitle") or "")
    for s in a.get("slides") or []:
        add_slide(prs, layout(prs, 1 if s.get("layout_index") is None else s["layout_index"]), s.get("title") or "", s.get("content") or "", s.get("image"))
    path = out_path(a, "ppt", ".pptx")
    prs.save(path)
    return f"PowerPoint 演示文稿已创建，已保存到: {path}\n共 {len(prs.slides)} 张幻灯片（含封面）\n使用模板: {tpl}"


run(main)

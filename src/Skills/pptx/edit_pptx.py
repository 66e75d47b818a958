# edit_pptx skill: runs a list of edits on an existing .pptx with python-pptx (positions and sizes in points).
# Args: JSON object in sys.argv[1] {"pptx_path", "operations": [{"op": add_shape|add_textbox|add_image|set_background|
# delete_shape, "slide" (1-based), ...}], "output_path" (default: overwrite pptx_path)}.
# Prints "PPT 已编辑，已保存到: <path>" and one line per operation; on failure prints "错误: ..." and exits 1.
import os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import run
from pptx import Presentation
from pptx.enum.shapes import MSO_SHAPE
from pptx.enum.text import PP_ALIGN
from pptx.util import Pt
from pptx_util import rgb

SHAPES = {"rectangle": "RECTANGLE", "oval": "OVAL", "circle": "OVAL", "triangle": "ISOSCELES_TRIANGLE",
          "diamond": "DIAMOND", "arrow_right": "RIGHT_ARROW", "arrow_left": "LEFT_ARROW", "arrow_up": "UP_ARROW",
          "arrow_down": "DOWN_ARROW", "star_5": "STAR_5_POINT", "heart": "HEART"}
ALIGN = {"left": PP_ALIGN.LEFT, "center": PP_ALIGN.CENTER, "right": PP_ALIGN.RIGHT}


def box(o, w, h):
    return Pt(o.get("left", 72)), Pt(o.get("top", 72)), Pt(o.get("width", w)), Pt(o.get("height", h))


def style_text(tf, o):
    tf.word_wrap = True
    tf.text = o.get("text") or ""
    for p in tf.paragraphs:
        if o.get("alignment") in ALIGN:
            p.alignment = ALIGN[o["alignment"]]
        for r in p.runs:
            if o.get("font_size"):
                r.font.size = Pt(o["font_size"])
            if o.get("font_color"):
                r.font.color.rgb = rgb(o["font_color"])
            if o.get("font_name"):
                r.font.name = o["font_name"]
            if "bold" in o:
                r.font.bold = bool(o["bold"])


def apply(prs, o):
    n = int(o.get("slide") or 0)
    if not 1 <= n <= len(prs.slides):
        raise ValueError(f"幻灯片编号超出范围: {n}（共 {len(prs.slides)} 页）")
    slide, op = prs.slides[n - 1], o.get("op")
    if op == "add_shape":
        name = (o.get("shape_type") or "rectangle").lower()
        kind = getattr(MSO_SHAPE, SHAPES.get(name, name.upper()), None)
        if kind is None:
            raise ValueError(f"不支持的形状类型: {name}")
        sh = slide.shapes.add_shape(kind, *box(o, 144, 144))
        if o.get("fill_color"):
            sh.fill.solid()
            sh.fill.fore_color.rgb = rgb(o["fill_color"])
        if o.get("line_color"):
            sh.line.color.rgb = rgb(o["line_color"])
        if o.get("text"):
            style_text(sh.text_frame, o)
        return f"已添加形状 {sh.name}"
    if op == "add_textbox":
        sh = slide.shapes.add_textbox(*box(o, 360, 50))
        style_text(sh.text_frame, o)
        return f"已添加文本框 {sh.name}"
    if op == "add_image":
        path = o.get("image_path") or ""
        if not os.path.isfile(path):
            raise ValueError(f"图片不存在: {path}")
        left, top, w, h = box(o, 0, 0)
        sh = slide.shapes.add_picture(path, left, top, w if "width" in o else None, h if "height" in o else None)
        return f"已添加图片 {sh.name}"
    if op == "set_background":
        if o.get("image_path"):
            pic = slide.shapes.add_picture(o["image_path"], 0, 0, prs.slide_width, prs.slide_height)
            tree = slide.shapes._spTree
            tree.remove(pic._element)
            tree.insert(2, pic._element)  # behind every other shape
        elif o.get("color"):
            slide.background.fill.solid()
            slide.background.fill.fore_color.rgb = rgb(o["color"])
        else:
            raise ValueError("set_background 需要 color 或 image_path")
        return "已设置背景"
    if op == "delete_shape":
        sh = next((s for s in slide.shapes if s.name == o.get("shape_name")), None)
        if sh is None:
            raise ValueError(f"未找到形状: {o.get('shape_name')}")
        sh._element.getparent().remove(sh._element)
        return f"已删除形状 {o.get('shape_name')}"
    raise ValueError(f"未知操作: {op}")


def main(a):
    src = a.get("pptx_path") or ""
    if not os.path.isfile(src):
        raise ValueError(f"文件不存在: {src}")
    prs = Presentation(src)
    done = []
    for i, o in enumerate(a.get("operations") or [], 1):
        try:
            done.append(f"{i}. {apply(prs, o)}（第 {o.get('slide')} 页）")
        except Exception as e:
            raise ValueError(f"第 {i} 项操作 ({o.get('op')}) 失败: {e}")
    path = os.path.abspath(a.get("output_path") or src)
    prs.save(path)
    return f"PPT 已编辑，已保存到: {path}\n" + "\n".join(done)


run(main)

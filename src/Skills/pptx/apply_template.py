# apply_pptx_template skill: moves the text and pictures of a source .pptx onto a template's layouts and theme with
# python-pptx (first slide -> template layout 0, the rest -> layout 1). Args: JSON object in sys.argv[1]
# {"source_path", "template_path", "output_path"}. Prints "已应用模板，已保存到: <path>"; on failure "错误: ..." and exit 1.
import io, os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import run, out_path
from pptx import Presentation
from pptx.enum.shapes import MSO_SHAPE_TYPE
from pptx_util import body, clear_slides, fill, layout


def main(a):
    src, tpl = a.get("source_path") or "", a.get("template_path") or ""
    for p in (src, tpl):
        if not os.path.isfile(p):
            raise ValueError(f"文件不存在: {p}")
    source, prs = Presentation(src), Presentation(tpl)
    clear_slides(prs)
    sx, sy = prs.slide_width / source.slide_width, prs.slide_height / source.slide_height
    for i, old in enumerate(source.slides):
        slide = prs.slides.add_slide(layout(prs, 0 if i == 0 else 1))
        old_title = old.shapes.title
        if slide.shapes.title is not None and old_title is not None:
            slide.shapes.title.text = old_title.text_frame.text
        texts = [sh.text_frame.text for sh in old.shapes
                 if sh.has_text_frame and sh.text_frame.text.strip() and (old_title is None or sh.shape_id != old_title.shape_id)]
        ph = body(slide)
        if ph is not None:
            fill(ph.text_frame, "\n".join(texts))
        elif texts:
            W, H = prs.slide_width, prs.slide_height
            fill(slide.shapes.add_textbox(int(W * .05), int(H * .25), int(W * .9), int(H * .65)).text_frame, "\n".join(texts))
        for sh in old.shapes:
            if sh.shape_type == MSO_SHAPE_TYPE.PICTURE:
                slide.shapes.add_picture(io.BytesIO(sh.image.blob), int(sh.left * sx), int(sh.top * sy),
                                         int(sh.width * sx), int(sh.height * sy))
    path = out_path(a, "ppt", ".pptx")
    prs.save(path)
    return f"已应用模板，已保存到: {path}\n共 {len(prs.slides)} 张幻灯片"


run(main)

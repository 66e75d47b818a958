# Shared python-pptx helpers for the pptx skill scripts: text filling, fitted pictures, template slides, colors.
import os
from pptx.dml.color import RGBColor
from pptx.enum.shapes import PP_PLACEHOLDER
from pptx.util import Pt

BODY_TYPES = (PP_PLACEHOLDER.BODY, PP_PLACEHOLDER.OBJECT, PP_PLACEHOLDER.SUBTITLE)


def fill(tf, text, size=None):
    # Writes text into a text frame, one paragraph per line; a leading "- " becomes a bullet "• ".
    tf.word_wrap = True
    for i, line in enumerate((text or "").split("\n")):
        p = tf.paragraphs[0] if i == 0 else tf.add_paragraph()
        p.text = "• " + line[2:] if line.startswith("- ") else line
        for r in p.runs:
            if size:
                r.font.size = Pt(size)


def picture(slide, path, left, top, width, height):
    # Adds a picture centred in the box and scaled to fit it, keeping its aspect ratio; missing files are skipped.
    if not path or not os.path.isfile(path):
        return None
    pic = slide.shapes.add_picture(path, left, top, width=width)
    if pic.height > height:
        pic.width, pic.height = int(pic.width * height / pic.height), height
    pic.left, pic.top = int(left + (width - pic.width) / 2), int(top + (height - pic.height) / 2)
    return pic


def clear_slides(prs):
    # Removes the slides a template file carries, keeping its masters, layouts and theme.
    ids = prs.slides._sldIdLst
    for sld in list(ids):
        prs.part.drop_rel(sld.rId)
        ids.remove(sld)


def body(slide):
    # First body/content/subtitle placeholder of the slide, or None.
    return next((ph for ph in slide.placeholders if ph.placeholder_format.type in BODY_TYPES), None)


def layout(prs, index):
    # Slide layout by index, clamped to the layouts the template has.
    layouts = prs.slide_layouts
    return layouts[max(0, min(int(index), len(layouts) - 1))]


def rgb(hex_color):
    return RGBColor.from_string(hex_color.lstrip("#")[:6].upper())

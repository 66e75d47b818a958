# create_xlsx skill: writes a one-sheet workbook with openpyxl. Args: JSON object in sys.argv[1]
# {"sheet_name"="Sheet1", "headers": [...], "rows": [[...], ...], "output_path"}. Numeric text becomes numbers.
# Prints "Excel 表格已创建，已保存到: <path>"; on failure prints "错误: ..." and exits 1.
import os, re, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import run, out_path
from openpyxl import Workbook
from openpyxl.styles import Font


def cell(v):
    # "12" -> 12, "3.5" -> 3.5; text such as "007" or "1e3" stays text.
    if isinstance(v, str) and re.fullmatch(r"-?(0|[1-9]\d*)(\.\d+)?", v):
        return float(v) if "." in v else int(v)
    return v


def main(a):
    headers, rows = a.get("headers") or [], a.get("rows") or []
    wb = Workbook()
    ws = wb.active
    ws.title = a.get("sheet_name") or "Sheet1"
    ws.append(headers)
    for c in ws[1]:
        c.font = Font(bold=True)
    for r in rows:
        ws.append([cell(v) for v in r])
    path = out_path(a, "excel", ".xlsx")
    wb.save(path)
    return f"Excel 表格已创建，已保存到: {path}\n共 {len(rows)} 行数据，{len(headers)} 列"


run(main)

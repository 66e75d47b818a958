# read_xlsx skill: reads a sheet with openpyxl. Args: JSON object in sys.argv[1] {"file_path", "sheet_name"(default first sheet)}.
# Prints JSON {"sheet", "sheets", "headers", "rows"}; on failure prints "错误: ..." and exits 1.
import json, os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import run
from openpyxl import load_workbook


def main(a):
    path = a.get("file_path") or ""
    if not os.path.isfile(path):
        raise ValueError(f"文件不存在: {path}")
    wb = load_workbook(path, read_only=True, data_only=True)
    name = a.get("sheet_name")
    if name and name not in wb.sheetnames:
        raise ValueError(f"工作表不存在: {name}（可用: {', '.join(wb.sheetnames)}）")
    ws = wb[name] if name else wb.worksheets[0]
    rows = [list(r) for r in ws.iter_rows(values_only=True)]
    result = {"sheet": ws.title, "sheets": wb.sheetnames, "headers": rows[0] if rows else [], "rows": rows[1:]}
    return json.dumps(result, ensure_ascii=False, default=str)


run(main)

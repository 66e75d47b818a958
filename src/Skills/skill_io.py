# Shared helpers for the skill scripts: the args are one JSON object in sys.argv[1]; the result text goes to stdout
# (UTF-8); any error, including a missing package at import time, prints "错误: <message>" to stdout and exits 1.
import json, os, sys, time, uuid

sys.stdout.reconfigure(encoding="utf-8")
sys.excepthook = lambda kind, err, tb: print(f"错误: {err}")
# The scripts put this folder on sys.path only to import this module; dropping it keeps the "pptx" skill folder from
# shadowing the python-pptx package.
sys.path.remove(os.path.dirname(os.path.abspath(__file__)))


def run(main):
    raw = sys.argv[1] if len(sys.argv) > 1 else ""
    print(main(json.loads(raw) if raw.strip() else {}))


def out_path(a, prefix, ext):
    # output_path if given, else <app dir>/cache/<prefix>_<yyyyMMdd_HHmmss>_<4 hex><ext>; the folder is created.
    p = a.get("output_path") or os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "cache",
                                              time.strftime(prefix + "_%Y%m%d_%H%M%S_") + uuid.uuid4().hex[:4] + ext)
    p = os.path.abspath(p)
    os.makedirs(os.path.dirname(p), exist_ok=True)
    return p

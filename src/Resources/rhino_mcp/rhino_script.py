#! python 3
# -*- coding: utf-8 -*-
# DESIGNTOOLBOX_RHINO_MCP_SCRIPT_VERSION = 3.1.0.0
# DesignToolbox RhinoMCP 1.0 bridge, installed as scripts/rhino_mcp_bridge.py and started once per Rhino session with
# -_RunPythonScript. A TCP server on 127.0.0.1:9876 answers JSON commands {"type": ..., "params": {...}} with
# {"status": "success", "result": ...} or {"status": "error", "message": ...}. Framing: one bare JSON object per request
# and per reply (no delimiter; read until the bytes parse). Commands run on Rhino's UI thread. Runs on IronPython 2.7
# (Rhino 7) and CPython 3 (Rhino 8+), so: ASCII only, no f-strings.
from __future__ import print_function
import json, socket, threading, traceback
import Rhino, System
import rhinoscriptsyntax as rs
import scriptcontext as sc

PORT = 9876
PROTOCOL_VERSION = 2


def _pt(p):
    return [p.X, p.Y, p.Z]


def _obj_info(guid):
    box = rs.BoundingBox(guid)
    return {"id": str(guid), "name": rs.ObjectName(guid) or "", "type": rs.ObjectType(guid),
            "layer": rs.ObjectLayer(guid), "bbox": [_pt(box[0]), _pt(box[6])] if box else None}


def get_scene_info(params):
    ids = rs.AllObjects() or []
    return {"document": sc.doc.Name or "", "units": rs.UnitSystemName(), "object_count": len(ids),
            "objects": [_obj_info(g) for g in ids[:100]], "layers": rs.LayerNames() or []}


def get_object_info(params):
    ids = rs.ObjectsByName(params.get("name", "")) if params.get("name") else [params.get("id")]
    if not ids or not ids[0] or not rs.IsObject(ids[0]):
        raise ValueError("Object not found: %s" % (params.get("name") or params.get("id")))
    return _obj_info(ids[0])


def get_selected_objects(params):
    return {"objects": [_obj_info(g) for g in rs.SelectedObjects() or []]}


class _Capture(object):
    def __init__(self):
        self.parts = []

    def write(self, s):
        self.parts.append(s)


def execute_code(params):
    # Runs RhinoScript Python code (rs, Rhino, sc are predefined) and returns what it printed.
    import sys
    out, old = _Capture(), sys.stdout
    sys.stdout = out
    try:
        exec(params.get("code", ""), {"rs": rs, "Rhino": Rhino, "sc": sc, "System": System})
    finally:
        sys.stdout = old
    sc.doc.Views.Redraw()
    return {"executed": True, "result": "".join(out.parts)}


COMMANDS = {"get_scene_info": get_scene_info, "get_object_info": get_object_info,
            "get_selected_objects": get_selected_objects, "execute_code": execute_code,
            "execute_rhinoscript_python_code": execute_code}
COMMANDS["get_capabilities"] = lambda params: {"protocol_version": PROTOCOL_VERSION, "script_version": "3.1.0.0",
                                               "port": PORT, "commands": sorted(COMMANDS)}


def execute_command(cmd):
    handler = COMMANDS.get(cmd.get("type"))
    if handler is None:
        return {"status": "error", "message": "Unknown command type: %s" % cmd.get("type")}
    try:
        return {"status": "success", "result": handler(cmd.get("params") or {})}
    except Exception as e:
        traceback.print_exc()
        return {"status": "error", "message": str(e)}


def on_ui_thread(cmd):
    # Rhino documents may only be touched on the UI thread: run there and wait for the reply.
    box, done = [], threading.Event()

    def work():
        box.append(execute_command(cmd))
        done.set()
    Rhino.RhinoApp.InvokeOnUiThread(System.Action(work))
    done.wait()
    return box[0]


class Server(object):
    def __init__(self):
        self.sock = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        self.sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        self.sock.bind(("127.0.0.1", PORT))
        self.sock.listen(5)
        t = threading.Thread(target=self.accept)
        t.daemon = True
        t.start()

    def accept(self):
        while True:
            try:
                conn, _ = self.sock.accept()
            except Exception:
                return
            t = threading.Thread(target=self.client, args=(conn,))
            t.daemon = True
            t.start()

    def client(self, conn):
        buf = b""
        try:
            while True:
                data = conn.recv(65536)
                if not data:
                    return
                buf += data
                try:
                    cmd = json.loads(buf.decode("utf-8"))
                except ValueError:
                    continue  # incomplete JSON: keep reading
                buf = b""
                conn.sendall(json.dumps(on_ui_thread(cmd)).encode("utf-8"))
        except Exception:
            traceback.print_exc()
        finally:
            conn.close()


if sc.sticky.get("designtoolbox_mcp_server"):
    print("DesignToolbox RhinoMCP bridge is already running on port %d" % PORT)
else:
    sc.sticky["designtoolbox_mcp_server"] = Server()
    print("DesignToolbox RhinoMCP bridge listening on 127.0.0.1:%d" % PORT)

# DesignToolbox Blender MCP add-on: a TCP server inside Blender (127.0.0.1:DEFAULT_BLENDERMCP_PORT) that answers JSON
# commands {"type": ..., "params": {...}} with {"status": "success", "result": ...} or {"status": "error", "message": ...}.
# Framing: one bare JSON object per request and per reply (no delimiter; read until the bytes parse). Installed as
# scripts/addons/blender_mcp/__init__.py. Commands run on Blender's main thread through bpy.app.timers.
import json, os, queue, socket, tempfile, threading, traceback
import bpy

bl_info = {
    "name": "Blender MCP (DesignToolbox)",
    "author": "DesignToolbox",
    "version": (1, 5, 0),
    "blender": (3, 2, 0),
    "location": "View3D > Sidebar > BlenderMCP",
    "description": "Lets DesignToolbox's AI agent drive Blender over a local socket",
    "category": "Interface",
}

DEFAULT_BLENDERMCP_PORT = 17654
PROTOCOL_VERSION = 2
_server = None


def _obj_info(o):
    return {"name": o.name, "type": o.type, "location": list(o.location), "rotation": list(o.rotation_euler),
            "scale": list(o.scale), "visible": o.visible_get(), "dimensions": list(o.dimensions),
            "materials": [s.material.name for s in getattr(o, "material_slots", []) if s.material]}


def get_scene_info(params):
    s = bpy.context.scene
    objs = list(s.objects)
    return {"name": s.name, "object_count": len(objs), "objects": [_obj_info(o) for o in objs[:100]],
            "materials_count": len(bpy.data.materials), "frame": s.frame_current}


def get_object_info(params):
    o = bpy.data.objects.get(params.get("name", ""))
    if o is None:
        raise ValueError(f"Object not found: {params.get('name')}")
    info = _obj_info(o)
    if o.type == "MESH":
        info["mesh"] = {"vertices": len(o.data.vertices), "edges": len(o.data.edges), "polygons": len(o.data.polygons)}
    return info


def execute_code(params):
    # Runs Python in Blender and returns what it printed.
    import io, contextlib
    buf = io.StringIO()
    with contextlib.redirect_stdout(buf):
        exec(params.get("code", ""), {"bpy": bpy})
    return {"executed": True, "result": buf.getvalue()}


def get_viewport_screenshot(params):
    path = params.get("filepath") or os.path.join(tempfile.gettempdir(), "blender_mcp_screenshot.png")
    area = next((a for a in bpy.context.screen.areas if a.type == "VIEW_3D"), None)
    if area is None:
        raise ValueError("No 3D viewport found")
    with bpy.context.temp_override(area=area):
        bpy.ops.screen.screenshot_area(filepath=path)
    img = bpy.data.images.load(path)
    w, h = img.size
    m = int(params.get("max_size", 800))
    if max(w, h) > m:
        w, h = (m, int(h * m / w)) if w >= h else (int(w * m / h), m)
        img.scale(w, h)
        img.filepath_raw, img.file_format = path, "PNG"
        img.save()
    bpy.data.images.remove(img)
    return {"success": True, "width": w, "height": h, "filepath": path}


def _disabled(name):
    return lambda params: {"enabled": False, "message": f"{name} integration is not enabled in this add-on."}


COMMANDS = {
    "get_scene_info": get_scene_info,
    "get_object_info": get_object_info,
    "execute_code": execute_code,
    "get_viewport_screenshot": get_viewport_screenshot,
    "get_sketchfab_status": _disabled("Sketchfab"),
    "get_polyhaven_status": _disabled("Poly Haven"),
    "get_hyper3d_status": _disabled("Hyper3D"),
}
COMMANDS["get_capabilities"] = lambda params: {
    "protocol_version": PROTOCOL_VERSION, "addon_version": ".".join(map(str, bl_info["version"])),
    "port": DEFAULT_BLENDERMCP_PORT, "commands": sorted(COMMANDS)}


def execute_command(cmd):
    handler = COMMANDS.get(cmd.get("type"))
    if handler is None:
        return {"status": "error", "message": f"Unknown command type: {cmd.get('type')}"}
    try:
        return {"status": "success", "result": handler(cmd.get("params") or {})}
    except Exception as e:
        traceback.print_exc()
        return {"status": "error", "message": str(e)}


class Server:
    def __init__(self, port):
        self.port, self.sock, self.running = port, None, False

    def start(self):
        self.sock = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        self.sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        self.sock.bind(("127.0.0.1", self.port))
        self.sock.listen(5)
        self.running = True
        threading.Thread(target=self._accept, daemon=True).start()
        print(f"BlenderMCP server listening on 127.0.0.1:{self.port}")

    def stop(self):
        self.running = False
        if self.sock:
            self.sock.close()
        self.sock = None

    def _accept(self):
        while self.running:
            try:
                conn, _ = self.sock.accept()
            except OSError:
                break
            threading.Thread(target=self._client, args=(conn,), daemon=True).start()

    def _client(self, conn):
        buf = b""
        with conn:
            while self.running:
                data = conn.recv(65536)
                if not data:
                    return
                buf += data
                try:
                    cmd = json.loads(buf.decode("utf-8"))
                except ValueError:
                    continue  # incomplete JSON: keep reading
                buf = b""
                done = queue.Queue()
                # bpy may only be used on the main thread: run the command from a timer and wait for its reply.
                bpy.app.timers.register(lambda: done.put(execute_command(cmd)), first_interval=0.0)
                conn.sendall(json.dumps(done.get()).encode("utf-8"))


def start_server():
    global _server
    if _server is None:
        _server = Server(DEFAULT_BLENDERMCP_PORT)
        try:
            _server.start()
        except OSError as e:
            print(f"BlenderMCP could not listen on port {DEFAULT_BLENDERMCP_PORT}: {e}")
            _server = None


def stop_server():
    global _server
    if _server is not None:
        _server.stop()
        _server = None


class BLENDERMCP_OT_toggle(bpy.types.Operator):
    bl_idname = "blendermcp.toggle_server"
    bl_label = "Start/Stop MCP Server"

    def execute(self, context):
        stop_server() if _server else start_server()
        return {"FINISHED"}


class BLENDERMCP_PT_panel(bpy.types.Panel):
    bl_label = "BlenderMCP"
    bl_idname = "BLENDERMCP_PT_panel"
    bl_space_type = "VIEW_3D"
    bl_region_type = "UI"
    bl_category = "BlenderMCP"

    def draw(self, context):
        self.layout.label(text=f"Port: {DEFAULT_BLENDERMCP_PORT}")
        self.layout.label(text="Running" if _server else "Stopped")
        self.layout.operator(BLENDERMCP_OT_toggle.bl_idname, text="Stop Server" if _server else "Start Server")


CLASSES = (BLENDERMCP_OT_toggle, BLENDERMCP_PT_panel)


def register():
    for c in CLASSES:
        bpy.utils.register_class(c)
    bpy.app.timers.register(start_server, first_interval=1.0)


def unregister():
    stop_server()
    for c in reversed(CLASSES):
        bpy.utils.unregister_class(c)

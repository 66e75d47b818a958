/*
 * Connects the agent to a SketchUp plugin through SketchUpBridgeClient and exposes the plugin's
 * modelling operations as router tools. ConnectAsync runs a chain of checks: process running, port
 * listening, compatibility probe, hello handshake, plugin name and plugin version. It sets
 * _connected only when every check passes. RegisterTools adds seventeen tools through
 * RegisterForwardedTool, whose handler checks _connected on each call, sends the parsed arguments
 * to the client and returns the JSON reply as text. A failed call clears _connected, so the tools
 * keep returning an error until ConnectAsync succeeds again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    public sealed class SketchUpNativeBridge : INativeToolBridge
    {
        /// <summary>
        /// Created with 23877, the same number ConnectAsync reports as the plugin's port. The
        /// client lives as long as the bridge and is released only in Dispose, not in Shutdown.
        /// </summary>
        private readonly SketchUpBridgeClient _client = new SketchUpBridgeClient(23877);
        /// <summary>
        /// Set true only at the end of a fully successful ConnectAsync. It is cleared by every
        /// failed check there, by Shutdown, and by any exception inside a forwarded tool call. Tool
        /// handlers read it on each call, not at registration.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Version taken from the hello reply, or empty when none was sent. It is kept after a
        /// disconnect, but GetStatusText shows it only while connected.
        /// </summary>
        private string _pluginVersion = "";

        public string BridgeId => "sketchup";
        public string DisplayName => "SketchUp";
        public bool IsConnected => _connected;

        /// <summary>
        /// Only asks whether the SketchUp process runs, so true here does not mean ConnectAsync
        /// will succeed.
        /// </summary>
        public bool IsApplicationAvailable()
        {
            return SketchUpMcpInstaller.IsSketchUpRunning();
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, each returning text that starts with
        /// ERROR: instead of throwing. For example, with SketchUp open but nothing listening, it
        /// stops at the second check before the client sends anything. Exceptions from HelloAsync
        /// are not caught here and reach the caller.
        /// </summary>
        public async Task<string> ConnectAsync(CancellationToken cancellationToken)
        {
            if (!SketchUpMcpInstaller.IsSketchUpRunning())
            {
                _connected = false;
                return "ERROR: SketchUp is not running.";
            }

            if (!SketchUpMcpInstaller.IsAddonServerListening())
            {
                _connected = false;
                return $"ERROR: SketchUp MCP plugin is not listening on port {23877}.";
            }

            // The synchronous probe runs on the thread pool with 2000 passed to it. The token only
            // keeps the task from starting if it is already cancelled; it does not interrupt a
            // running probe. Item1 is the pass flag and Item2 the reason shown on failure.
            var serverCheck = await Task.Run(() => SketchUpMcpInstaller.CheckAddonServerCompatibility(2000), cancellationToken).ConfigureAwait(false);
            if (!serverCheck.Item1)
            {
                _connected = false;
                return "ERROR: " + serverCheck.Item2;
            }

            var hello = await _client.HelloAsync(cancellationToken).ConfigureAwait(false);
            // A reply with no result object or no plugin field gives an empty name, which fails
            // the check below instead of throwing.
            var result = hello["result"] as JObject;
            var pluginName = result?["plugin"]?.ToString() ?? "";
            // Substring match that ignores case, so extra text around the expected name still
            // passes, while any other service on the port is rejected.
            if (pluginName.IndexOf("DesignToolbox SketchUp MCP", StringComparison.OrdinalIgnoreCase) < 0)
            {
                _connected = false;
                return "ERROR: The service on the SketchUp MCP port is not the DesignToolbox SketchUp plugin.";
            }

            // An empty version is still passed to IsPluginVersionSupported, and the error text
            // shows it as unknown.
            _pluginVersion = result?["version"]?.ToString() ?? "";
            if (!SketchUpMcpInstaller.IsPluginVersionSupported(_pluginVersion))
            {
                _connected = false;
                return "ERROR: SketchUp MCP plugin is outdated (" +
                       (string.IsNullOrWhiteSpace(_pluginVersion) ? "unknown" : _pluginVersion) +
                       "). Reinstall the SketchUp MCP plugin from DesignToolbox, then restart SketchUp.";
            }

            _connected = true;
            return string.IsNullOrWhiteSpace(_pluginVersion) ? "Connected to SketchUp" : "Connected to SketchUp plugin " + _pluginVersion;
        }

        /// <summary>
        /// Each call registers one tool with a full description and parameter schema.
        /// GetToolDescriptions lists the same seventeen names separately, so adding or renaming a
        /// tool means changing both places.
        /// </summary>
        public void RegisterTools(ToolRouter router)
        {
            RegisterForwardedTool(router, "get_scene_info",
                "Get a summary of the current SketchUp model, including units, entity counts, selected objects, materials, layers, and bounds.",
                ObjectSchema());
            RegisterForwardedTool(router, "get_selection",
                "Get currently selected SketchUp entities with ids, types, names, and bounds.",
                ObjectSchema());
            // limit is the only parameter here. ObjectSchema marks none as required, so the model
            // may call this with no arguments.
            RegisterForwardedTool(router, "list_entities",
                "List top-level SketchUp entities. Use limit to avoid very large responses.",
                ObjectSchema(("limit", "integer", "Maximum number of entities to return. Defaults to 100.")));
            RegisterForwardedTool(router, "list_materials",
                "List materials in the current SketchUp model.",
                ObjectSchema());
            // The descriptions mention defaults, but this side does not fill them in: arguments
            // are forwarded exactly as parsed.
            RegisterForwardedTool(router, "create_box",
                "Create a box group in SketchUp. Dimensions are in the model's current units.",
                ObjectSchema(
                    ("name", "string", "Optional group name."),
                    ("position", "array", "Box origin [x, y, z]. Defaults to [0, 0, 0]."),
                    ("dimensions", "array", "Box dimensions [width, depth, height]. Defaults to [1, 1, 1]."),
                    ("material", "string", "Optional material name or color such as #ff0000.")));
            RegisterForwardedTool(router, "create_component",
                "Create a simple SketchUp component or group. Supports type=box or plane, position, dimensions, and optional material.",
                ObjectSchema(
                    ("type", "string", "Component type. Use box or plane."),
                    ("name", "string", "Optional component/group name."),
                    ("position", "array", "Position [x, y, z]."),
                    ("dimensions", "array", "Dimensions [width, depth, height]."),
                    ("material", "string", "Optional material name or color.")));
            RegisterForwardedTool(router, "create_prism",
                "Create an extruded prism from a polygon footprint. Use this for non-rectangular building masses, slabs, patios, and site pads.",
                ObjectSchema(
                    ("name", "string", "Optional group name."),
                    ("footprint", "array", "Polygon footprint points [[x,y,z], ...] in SketchUp model units."),
                    ("height", "number", "Extrusion height in model units."),
                    ("material", "string", "Optional material name or color.")));
            // Roof types and axes are given only as description text with no enum, so any string
            // is forwarded as is.
            RegisterForwardedTool(router, "create_roof",
                "Create an architectural roof primitive: gable, hip, shed/skillion, or flat/parapet. Prefer this over thin boxes for roofs.",
                ObjectSchema(
                    ("type", "string", "Roof type: gable, hip, shed, skillion, flat, or parapet."),
                    ("name", "string", "Optional group name."),
                    ("position", "array", "Roof base center [x, y, z]."),
                    ("dimensions", "array", "Roof footprint [width, depth, height]."),
                    ("height", "number", "Roof rise or parapet height."),
                    ("eave", "number", "Eave overhang added around the footprint."),
                    ("ridge_axis", "string", "For gable roofs, x or y."),
                    ("slope_axis", "string", "For shed roofs, x or y."),
                    ("material", "string", "Optional material name or color.")));
            RegisterForwardedTool(router, "create_window",
                "Create a detailed window with glass, frame, optional mullions, and sill on a facade plane.",
                ObjectSchema(
                    ("name", "string", "Optional group name."),
                    ("position", "array", "Window center [x, y, z]."),
                    ("orientation", "string", "Facade orientation: north, south, east, or west."),
                    ("normal", "array", "Optional outward normal [x, y, z], overrides orientation."),
                    ("width", "number", "Window width."),
                    ("height", "number", "Window height."),
                    ("depth", "number", "Frame/glass depth."),
                    ("frame_width", "number", "Frame width."),
                    ("mullions", "integer", "Number of vertical mullions inside the frame."),
                    ("sill", "boolean", "Whether to create a sill."),
                    ("frame_material", "string", "Frame material name or color."),
                    ("glass_material", "string", "Glass material name or color.")));
            RegisterForwardedTool(router, "create_window_grid",
                "Create a repeated facade window grid with frames, glass, mullions, and sills. Use for refined elevations instead of many separate calls.",
                ObjectSchema(
                    ("name", "string", "Optional group name."),
                    ("position", "array", "Grid center [x, y, z]."),
                    ("orientation", "string", "Facade orientation: north, south, east, or west."),
                    ("normal", "array", "Optional outward normal [x, y, z], overrides orientation."),
                    ("rows", "integer", "Number of rows."),
                    ("columns", "integer", "Number of columns."),
                    ("window_width", "number", "Each window width."),
                    ("window_height", "number", "Each window height."),
                    ("spacing_x", "number", "Horizontal spacing between window centers."),
                    ("spacing_z", "number", "Vertical spacing between window centers."),
                    ("frame_width", "number", "Frame width."),
                    ("mullions", "integer", "Number of vertical mullions per window."),
                    ("frame_material", "string", "Frame material name or color."),
                    ("glass_material", "string", "Glass material name or color.")));
            RegisterForwardedTool(router, "create_door",
                "Create a detailed door with panel, frame, and handle on a facade plane.",
                ObjectSchema(
                    ("name", "string", "Optional group name."),
                    ("position", "array", "Door center [x, y, z]."),
                    ("orientation", "string", "Facade orientation: north, south, east, or west."),
                    ("normal", "array", "Optional outward normal [x, y, z], overrides orientation."),
                    ("width", "number", "Door width."),
                    ("height", "number", "Door height."),
                    ("depth", "number", "Door/frame depth."),
                    ("frame_width", "number", "Frame width."),
                    ("panel_material", "string", "Panel material name or color."),
                    ("frame_material", "string", "Frame material name or color."),
                    ("handle_material", "string", "Handle material name or color.")));
            RegisterForwardedTool(router, "create_stairs",
                "Create a stair flight from repeated step blocks.",
                ObjectSchema(
                    ("name", "string", "Optional group name."),
                    ("start", "array", "Lower start point [x, y, z]."),
                    ("direction", "string", "Run direction: north, south, east, or west."),
                    ("step_count", "integer", "Number of steps."),
                    ("width", "number", "Stair width."),
                    ("tread_depth", "number", "Depth of each tread."),
                    ("riser_height", "number", "Height of each riser."),
                    ("material", "string", "Material name or color.")));
            RegisterForwardedTool(router, "create_railing",
                "Create a simple railing between two points with posts and a top rail.",
                ObjectSchema(
                    ("name", "string", "Optional group name."),
                    ("start", "array", "Start point [x, y, z]."),
                    ("end", "array", "End point [x, y, z]."),
                    ("height", "number", "Railing height."),
                    ("post_count", "integer", "Number of posts."),
                    ("post_size", "number", "Post thickness."),
                    ("rail_size", "number", "Top rail thickness."),
                    ("material", "string", "Material name or color.")));
            // Nothing here checks that the id exists before forwarding.
            RegisterForwardedTool(router, "transform_component",
                "Move, scale, or rotate an entity by id.",
                ObjectSchema(
                    ("id", "string", "Entity id returned by get_selection/list_entities/create_box."),
                    ("position", "array", "Move entity center to [x, y, z]."),
                    ("scale", "array", "Scale factors [x, y, z]."),
                    ("rotation", "array", "Euler rotation degrees [x, y, z].")));
            RegisterForwardedTool(router, "set_material",
                "Apply a material or color to an entity by id.",
                ObjectSchema(
                    ("id", "string", "Entity id."),
                    ("material", "string", "Material name or color such as #3366ff.")));
            RegisterForwardedTool(router, "delete_component",
                "Delete an entity by id.",
                ObjectSchema(("id", "string", "Entity id to delete.")));
            RegisterForwardedTool(router, "export_scene",
                "Export the current SketchUp scene to a file. Defaults to skp in the temp directory.",
                ObjectSchema(
                    ("format", "string", "Export format, such as skp, obj, dae, or stl."),
                    ("path", "string", "Optional output file path.")));
        }

        /// <summary>
        /// Gives one short summary per tool, in the same order as RegisterTools, with no parameter
        /// schemas.
        /// </summary>
        public List<NativeToolDefinition> GetToolDescriptions()
        {
            return new List<NativeToolDefinition>
            {
                new NativeToolDefinition { Name = "get_scene_info", Description = "Get current SketchUp model summary" },
                new NativeToolDefinition { Name = "get_selection", Description = "Get selected SketchUp entities" },
                new NativeToolDefinition { Name = "list_entities", Description = "List top-level SketchUp entities" },
                new NativeToolDefinition { Name = "list_materials", Description = "List SketchUp materials" },
                new NativeToolDefinition { Name = "create_box", Description = "Create a box group in SketchUp" },
                new NativeToolDefinition { Name = "create_component", Description = "Create a simple SketchUp component/group" },
                new NativeToolDefinition { Name = "create_prism", Description = "Create an extruded polygon prism" },
                new NativeToolDefinition { Name = "create_roof", Description = "Create gable, hip, shed, or flat roofs" },
                new NativeToolDefinition { Name = "create_window", Description = "Create a detailed framed window" },
                new NativeToolDefinition { Name = "create_window_grid", Description = "Create a repeated facade window grid" },
                new NativeToolDefinition { Name = "create_door", Description = "Create a detailed framed door" },
                new NativeToolDefinition { Name = "create_stairs", Description = "Create a stair flight" },
                new NativeToolDefinition { Name = "create_railing", Description = "Create railing posts and top rail" },
                new NativeToolDefinition { Name = "transform_component", Description = "Move, rotate, or scale a SketchUp entity" },
                new NativeToolDefinition { Name = "set_material", Description = "Apply material to a SketchUp entity" },
                new NativeToolDefinition { Name = "delete_component", Description = "Delete a SketchUp entity" },
                new NativeToolDefinition { Name = "export_scene", Description = "Export the current SketchUp scene" }
            };
        }

        /// <summary>
        /// Three outcomes: connected (with the version when known), or else a live process check
        /// chooses between detected and not running. For example, after a failed tool call clears
        /// _connected while SketchUp stays open, this returns SketchUp detected.
        /// </summary>
        public string GetStatusText()
        {
            if (IsConnected)
            {
                return string.IsNullOrWhiteSpace(_pluginVersion)
                    ? "SketchUp connected"
                    : "SketchUp connected: " + _pluginVersion;
            }
            return SketchUpMcpInstaller.IsSketchUpRunning() ? "SketchUp detected" : "SketchUp not running";
        }

        /// <summary>
        /// Only clears the flag; the client stays alive for a later ConnectAsync. Registered tools
        /// then answer with the not-connected error.
        /// </summary>
        public void Shutdown()
        {
            _connected = false;
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        /// <summary>
        /// Wraps the parameters in the function-calling shape {type: function, function: {name,
        /// description, parameters}}. The handler captures name, so each router entry forwards to
        /// the plugin tool of the same name.
        /// </summary>
        private void RegisterForwardedTool(ToolRouter router, string name, string description, JObject parameters)
        {
            var schema = new JObject
            {
                ["type"] = "function",
                ["function"] = new JObject
                {
                    ["name"] = name,
                    ["description"] = description,
                    ["parameters"] = parameters
                }
            };
            // The handler always returns a string, either the plugin reply or an error object, and
            // never throws to the router.
            router.RegisterWithSchema(name, async argsJson =>
            {
                // Checked at call time, so tools registered before connecting, or after a failure,
                // return guidance instead of reaching the client.
                if (!IsConnected)
                {
                    return ErrorJson("Not connected to SketchUp. Open SketchUp, make sure the DesignToolbox SketchUp MCP plugin is installed and running, then reconnect.");
                }
                try
                {
                    var args = ParseArgs(argsJson);
                    // Cancellation comes from AgentContext.CancellationToken, read when the call
                    // starts, not from a parameter.
                    var result = await _client.CallToolAsync(name, args, AgentContext.CancellationToken).ConfigureAwait(false);
                    // The reply is re-serialized with indentation, whatever shape the plugin sent.
                    return result.ToString(Formatting.Indented);
                }
                catch (Exception ex)
                {
                    // Any exception, cancellation included, marks the bridge disconnected. Later
                    // calls then get the not-connected error until ConnectAsync runs again.
                    _connected = false;
                    return ErrorJson("SketchUp tool call failed: " + ex.Message);
                }
            }, schema);
        }

        /// <summary>
        /// Never throws: blank input, or anything JObject.Parse rejects, becomes an empty object.
        /// For example, [1,2] is valid JSON but not an object, so Parse throws and the tool
        /// receives {}.
        /// </summary>
        private static JObject ParseArgs(string argsJson)
        {
            if (string.IsNullOrWhiteSpace(argsJson)) return new JObject();
            try { return JObject.Parse(argsJson); }
            catch { return new JObject(); }
        }

        private static string ErrorJson(string message)
        {
            // Gives the shape {"error": message} used by both failure paths in the handler.
            return new JObject { ["error"] = message }.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Each tuple becomes properties[name] = {type, description}, and a repeated name
        /// overwrites the earlier entry. required is always an empty array, so every parameter is
        /// optional, and a call with no tuples gives an object with no properties.
        /// </summary>
        private static JObject ObjectSchema(params (string name, string type, string description)[] properties)
        {
            var props = new JObject();
            foreach (var property in properties)
            {
                props[property.name] = new JObject
                {
                    ["type"] = property.type,
                    ["description"] = property.description
                };
            }
            return new JObject
            {
                ["type"] = "object",
                ["properties"] = props,
                ["required"] = new JArray()
            };
        }
    }
}

# DesignToolbox SketchUp MCP: the extension's main file, loaded by ../sketchup_mcp.rb. A TCP server on 127.0.0.1 speaks
# line-delimited JSON-RPC 2.0 (one request object per line in, one reply object per line out). Methods: hello, health,
# tools/call {name, arguments}, and each tool name with its arguments as params. Lengths are in the model's units.
# The server is polled from a UI timer, so the SketchUp API is only used on the main thread.
require 'sketchup.rb'
require 'socket'
require 'json'
require 'tmpdir'

module DesignToolbox
  module SketchUpMCP
    VERSION = '0.3.2'
    DEFAULT_PORT = 23877
    PROTOCOL = 'dt-sketchup-jsonrpc-line-v1'
    PLUGIN = 'DesignToolbox SketchUp MCP'
    TOOLS = %w[get_scene_info get_selection list_entities list_materials create_box create_component create_prism
               create_roof create_window create_window_grid create_door create_stairs create_railing
               transform_component set_material delete_component export_scene].freeze
    UNIT_INCHES = { 1 => 12.0, 2 => 1 / 25.4, 3 => 1 / 2.54, 4 => 1 / 0.0254 }.freeze # LengthUnit -> inches
    UNIT_NAMES = %w[inches feet mm cm m].freeze
    DIRS = { 'north' => [0, 1], 'south' => [0, -1], 'east' => [1, 0], 'west' => [-1, 0] }.freeze

    # ---- server ----
    def self.start
      return if @server
      @server = TCPServer.new('127.0.0.1', DEFAULT_PORT)
      @clients = []
      @timer = UI.start_timer(0.05, true) { poll }
      puts "#{PLUGIN} #{VERSION} listening on 127.0.0.1:#{DEFAULT_PORT}"
    rescue StandardError => e
      @server = nil
      puts "#{PLUGIN} could not start: #{e.message}"
    end

    def self.poll
      loop { @clients << { io: @server.accept_nonblock, buf: String.new } }
    rescue IO::WaitReadable, Errno::EINTR
      @clients.reject! { |c| serve(c) }
    end

    # Answers each complete line the client sent; returns true once the client is gone.
    def self.serve(c)
      c[:buf] << c[:io].read_nonblock(65536)
      while (i = c[:buf].index("\n"))
        line = c[:buf].slice!(0..i).force_encoding('UTF-8').strip
        c[:io].write(JSON.generate(reply(line)) + "\n") unless line.empty?
      end
      false
    rescue IO::WaitReadable
      false
    rescue EOFError, IOError, SystemCallError
      c[:io].close rescue nil
      true
    end

    def self.reply(line)
      req = JSON.parse(line)
      method, params = req['method'].to_s, req['params'] || {}
      method, params = params['name'].to_s, params['arguments'] || {} if method == 'tools/call'
      if %w[hello health].include?(method)
        result = { success: true, plugin: PLUGIN, version: VERSION, protocol_version: PROTOCOL, port: DEFAULT_PORT, tools: TOOLS }
      elsif TOOLS.include?(method)
        result = run_tool(method, params)
      else
        return { jsonrpc: '2.0', id: req['id'], error: { code: -32601, message: "Method not found: #{method}" } }
      end
      { jsonrpc: '2.0', id: req['id'], result: result }
    rescue StandardError => e
      { jsonrpc: '2.0', id: req.is_a?(Hash) ? req['id'] : nil, error: { code: -32000, message: e.message } }
    end

    # Tools that change the model run inside one undoable operation.
    def self.run_tool(name, p)
      model = Sketchup.active_model
      op = name !~ /\A(get|list|export)_/
      model.start_operation("MCP #{name}", true) if op
      result = send("tool_#{name}", model, p)
      model.commit_operation if op
      result
    rescue StandardError
      model.abort_operation if op
      raise
    end

    # ---- helpers ----
    def self.unit
      UNIT_INCHES.fetch(Sketchup.active_model.options['UnitsOptions']['LengthUnit'], 1.0)
    end

    def self.len(v) # model units -> inches
      v.to_f * unit
    end

    def self.num(p, key, default_m) # length argument, or a default given in meters
      p[key] ? len(p[key]) : default_m.to_f.m
    end

    def self.pt(a)
      a = [0, 0, 0] unless a.is_a?(Array)
      Geom::Point3d.new(len(a[0] || 0), len(a[1] || 0), len(a[2] || 0))
    end

    def self.dims(p, default)
      a = p['dimensions'].is_a?(Array) ? p['dimensions'] : default
      (0..2).map { |i| len(a[i] || default[i]) }
    end

    def self.bounds(b)
      { min: b.min.to_a.map { |v| (v / unit).round(4) }, max: b.max.to_a.map { |v| (v / unit).round(4) } }
    end

    def self.info_of(e)
      { id: e.persistent_id.to_s, type: e.typename, name: e.respond_to?(:name) ? e.name : '', bounds: bounds(e.bounds) }
    end

    def self.find(model, id)
      model.find_entity_by_persistent_id(id.to_i) || raise("Entity not found: #{id}")
    end

    # Material by name; a new name that is #rrggbb or a SketchUp color name gets that color.
    def self.material(model, name)
      return nil if name.to_s.strip.empty?
      return model.materials[name] if model.materials[name]
      m = model.materials.add(name)
      hex = name.delete('#')
      if hex =~ /\A\h{6}\z/
        m.color = Sketchup::Color.new(*hex.scan(/../).map(&:hex))
      elsif (c = Sketchup::Color.names.find { |n| n.casecmp?(name) })
        m.color = c
      end
      m
    end

    def self.group(model, p, name)
      g = model.active_entities.add_group
      g.name = p['name'] || name
      g
    end

    def self.done(g, mat = nil)
      g.material = mat if mat
      info_of(g).merge(success: true)
    end

    # Pushes the planar polygon pts by length along vec.
    def self.extrude(ents, pts, vec, length)
      f = ents.add_face(pts)
      f.reverse! if f.normal.dot(vec) < 0
      f.pushpull(length)
    end

    def self.box_in(ents, a, b) # axis-aligned box between two corners
      (x0, x1), (y0, y1), (z0, z1) = (0..2).map { |i| [a.to_a[i], b.to_a[i]].minmax }
      extrude(ents, [[x0, y0, z0], [x1, y0, z0], [x1, y1, z0], [x0, y1, z0]], Z_AXIS, z1 - z0)
    end

    def self.add_box(ents, a, b, mat = nil) # box in its own sub-group so touching parts don't merge
      g = ents.add_group
      box_in(g.entities, a, b)
      g.material = mat if mat
      g
    end

    # Facade axes from normal or orientation: [u along the wall, n out of the wall], both horizontal unit [x, y].
    def self.facade(p)
      v = p['normal'].is_a?(Array) ? p['normal'].map(&:to_f) : DIRS[p['orientation'].to_s.downcase] || DIRS['south']
      n = v[0].abs >= v[1].abs ? [v[0] <=> 0, 0] : [0, v[1] <=> 0]
      [[-n[1], n[0]], n]
    end

    def self.fpt(c, f, su, z, sn)
      u, n = f
      Geom::Point3d.new(c.x + u[0] * su + n[0] * sn, c.y + u[1] * su + n[1] * sn, c.z + z)
    end

    def self.fbox(ents, c, f, u0, u1, z0, z1, n0, n1, mat) # box in facade coordinates around c
      add_box(ents, fpt(c, f, u0, z0, n0), fpt(c, f, u1, z1, n1), mat)
    end

    def self.window(e, c, f, w, h, dp, fw, mullions, sill, fm, gm)
      fbox(e, c, f, -w / 2, w / 2, h / 2 - fw, h / 2, -dp / 2, dp / 2, fm)
      fbox(e, c, f, -w / 2, w / 2, -h / 2, -h / 2 + fw, -dp / 2, dp / 2, fm)
      fbox(e, c, f, -w / 2, -w / 2 + fw, -h / 2 + fw, h / 2 - fw, -dp / 2, dp / 2, fm)
      fbox(e, c, f, w / 2 - fw, w / 2, -h / 2 + fw, h / 2 - fw, -dp / 2, dp / 2, fm)
      fbox(e, c, f, -w / 2 + fw, w / 2 - fw, -h / 2 + fw, h / 2 - fw, -dp / 10, dp / 10, gm)
      mullions.times do |i|
        x = -w / 2 + (i + 1) * w / (mullions + 1)
        fbox(e, c, f, x - fw / 4, x + fw / 4, -h / 2 + fw, h / 2 - fw, -dp / 4, dp / 4, fm)
      end
      fbox(e, c, f, -w / 2 - fw, w / 2 + fw, -h / 2 - fw / 2, -h / 2, -dp / 2, dp / 2 + 2 * fw, fm) if sill
    end

    # ---- tools ----
    def self.tool_get_scene_info(model, _p)
      ents = model.entities
      { title: model.title, path: model.path, units: UNIT_NAMES[model.options['UnitsOptions']['LengthUnit']] || 'inches',
        entity_count: ents.size, groups: ents.grep(Sketchup::Group).size,
        components: ents.grep(Sketchup::ComponentInstance).size, faces: ents.grep(Sketchup::Face).size,
        selection: model.selection.map { |e| info_of(e) }, materials: model.materials.map(&:name),
        layers: model.layers.map(&:name), bounds: model.bounds.empty? ? nil : bounds(model.bounds) }
    end

    def self.tool_get_selection(model, _p)
      { count: model.selection.size, entities: model.selection.map { |e| info_of(e) } }
    end

    def self.tool_list_entities(model, p)
      { total: model.entities.size, entities: model.entities.first((p['limit'] || 100).to_i).map { |e| info_of(e) } }
    end

    def self.tool_list_materials(model, _p)
      { materials: model.materials.map { |m| { name: m.name, color: format('#%02x%02x%02x', m.color.red, m.color.green, m.color.blue) } } }
    end

    def self.tool_create_box(model, p)
      g = group(model, p, 'Box')
      o = pt(p['position'])
      box_in(g.entities, o, o + Geom::Vector3d.new(*dims(p, [1, 1, 1])))
      done(g, material(model, p['material']))
    end

    def self.tool_create_component(model, p)
      return tool_create_box(model, p) unless p['type'].to_s.downcase == 'plane'
      g = group(model, p, 'Plane')
      o = pt(p['position'])
      w, d, = dims(p, [1, 1, 0])
      g.entities.add_face(o, o.offset([w, 0, 0]), o.offset([w, d, 0]), o.offset([0, d, 0]))
      done(g, material(model, p['material']))
    end

    def self.tool_create_prism(model, p)
      pts = (p['footprint'] || []).map { |a| pt(a) }
      raise 'footprint needs at least 3 points' if pts.size < 3
      g = group(model, p, 'Prism')
      extrude(g.entities, pts, Z_AXIS, len(p['height'] || 1))
      done(g, material(model, p['material']))
    end

    def self.tool_create_roof(model, p)
      g = group(model, p, 'Roof')
      e = g.entities
      c = pt(p['position'])
      w, d, h = dims(p, [10, 10, 3])
      h = len(p['height']) if p['height']
      eave = p['eave'] ? len(p['eave']) : 0
      w += 2 * eave
      d += 2 * eave
      x0, x1, y0, y1, z = c.x - w / 2, c.x + w / 2, c.y - d / 2, c.y + d / 2, c.z
      case p['type'].to_s.downcase
      when 'hip'
        r = [w, d].min / 2
        faces = if w >= d
                  a, b = [x0 + r, c.y, z + h], [x1 - r, c.y, z + h]
                  [[[x0, y0, z], [x1, y0, z], b, a], [[x1, y1, z], [x0, y1, z], a, b], [[x0, y1, z], [x0, y0, z], a], [[x1, y0, z], [x1, y1, z], b]]
                else
                  a, b = [c.x, y0 + r, z + h], [c.x, y1 - r, z + h]
                  [[[x1, y0, z], [x1, y1, z], b, a], [[x0, y1, z], [x0, y0, z], a, b], [[x0, y0, z], [x1, y0, z], a], [[x1, y1, z], [x0, y1, z], b]]
                end
        faces.each { |f| e.add_face(f.uniq) }
        e.add_face([x0, y0, z], [x1, y0, z], [x1, y1, z], [x0, y1, z])
      when 'shed', 'skillion'
        t = h / 10
        if p['slope_axis'].to_s.downcase == 'y'
          extrude(e, [[x0, y0, z], [x0, y1, z], [x0, y1, z + h], [x0, y0, z + t]], X_AXIS, w)
        else
          extrude(e, [[x0, y0, z], [x1, y0, z], [x1, y0, z + h], [x0, y0, z + t]], Y_AXIS, d)
        end
      when 'flat'
        box_in(e, [x0, y0, z], [x1, y1, z + h])
      when 'parapet'
        t = [w, d].min / 40
        box_in(e, [x0, y0, z], [x1, y1, z + t])
        [[[x0, y0], [x1, y0 + t]], [[x0, y1 - t], [x1, y1]], [[x0, y0], [x0 + t, y1]], [[x1 - t, y0], [x1, y1]]].each do |(a, b)|
          add_box(e, [a[0], a[1], z + t], [b[0], b[1], z + h])
        end
      else # gable
        if p['ridge_axis'].to_s.downcase == 'y'
          extrude(e, [[x0, y0, z], [x1, y0, z], [c.x, y0, z + h]], Y_AXIS, d)
        else
          extrude(e, [[x0, y0, z], [x0, y1, z], [x0, c.y, z + h]], X_AXIS, w)
        end
      end
      done(g, material(model, p['material']))
    end

    def self.tool_create_window(model, p)
      g = group(model, p, 'Window')
      window(g.entities, pt(p['position']), facade(p), num(p, 'width', 1.2), num(p, 'height', 1.5), num(p, 'depth', 0.1),
             num(p, 'frame_width', 0.06), p['mullions'].to_i, p['sill'] != false,
             material(model, p['frame_material'] || '#404040'), material(model, p['glass_material'] || '#a8d0e6'))
      done(g)
    end

    def self.tool_create_window_grid(model, p)
      g = group(model, p, 'Window Grid')
      c, f = pt(p['position']), facade(p)
      rows, cols = [(p['rows'] || 1).to_i, 1].max, [(p['columns'] || 1).to_i, 1].max
      w, h = num(p, 'window_width', 1.2), num(p, 'window_height', 1.5)
      sx, sz = p['spacing_x'] ? len(p['spacing_x']) : w + 1.m, p['spacing_z'] ? len(p['spacing_z']) : h + 1.5.m
      fm, gm = material(model, p['frame_material'] || '#404040'), material(model, p['glass_material'] || '#a8d0e6')
      rows.times do |r|
        cols.times do |k|
          center = fpt(c, f, (k - (cols - 1) / 2.0) * sx, (r - (rows - 1) / 2.0) * sz, 0)
          window(g.entities, center, f, w, h, 0.1.m, num(p, 'frame_width', 0.06), p['mullions'].to_i, true, fm, gm)
        end
      end
      done(g)
    end

    def self.tool_create_door(model, p)
      g = group(model, p, 'Door')
      e, c, f = g.entities, pt(p['position']), facade(p)
      w, h, dp, fw = num(p, 'width', 0.9), num(p, 'height', 2.1), num(p, 'depth', 0.1), num(p, 'frame_width', 0.05)
      fm = material(model, p['frame_material'] || '#404040')
      fbox(e, c, f, -w / 2, w / 2, h / 2 - fw, h / 2, -dp / 2, dp / 2, fm)
      fbox(e, c, f, -w / 2, -w / 2 + fw, -h / 2, h / 2 - fw, -dp / 2, dp / 2, fm)
      fbox(e, c, f, w / 2 - fw, w / 2, -h / 2, h / 2 - fw, -dp / 2, dp / 2, fm)
      fbox(e, c, f, -w / 2 + fw, w / 2 - fw, -h / 2, h / 2 - fw, -dp / 4, dp / 4, material(model, p['panel_material'] || '#8b5a2b'))
      fbox(e, c, f, w / 2 - 5 * fw, w / 2 - 3 * fw, -fw / 2, fw / 2, dp / 4, dp / 4 + fw, material(model, p['handle_material'] || '#c0c0c0'))
      done(g)
    end

    def self.tool_create_stairs(model, p)
      g = group(model, p, 'Stairs')
      s, f = pt(p['start']), facade('orientation' => p['direction'] || 'north')
      n, w, t, r = (p['step_count'] || 10).to_i, num(p, 'width', 1.0), num(p, 'tread_depth', 0.28), num(p, 'riser_height', 0.17)
      n.times { |i| fbox(g.entities, s, f, -w / 2, w / 2, 0, (i + 1) * r, i * t, (i + 1) * t, nil) }
      done(g, material(model, p['material']))
    end

    def self.tool_create_railing(model, p)
      g = group(model, p, 'Railing')
      a, b = pt(p['start']), pt(p['end'] || [1, 0, 0])
      h, ps, rs = num(p, 'height', 1.0), num(p, 'post_size', 0.05), num(p, 'rail_size', 0.05)
      k = [(p['post_count'] || 2).to_i, 2].max
      k.times do |i|
        q = Geom.linear_combination(1 - i.fdiv(k - 1), a, i.fdiv(k - 1), b)
        add_box(g.entities, [q.x - ps / 2, q.y - ps / 2, q.z], [q.x + ps / 2, q.y + ps / 2, q.z + h - rs])
      end
      v = b - a
      s = (v * Z_AXIS).normalize # horizontal, across the rail
      sx, sy = s.x * rs / 2, s.y * rs / 2
      rail = g.entities.add_group
      extrude(rail.entities, [[a.x - sx, a.y - sy, a.z + h - rs], [a.x + sx, a.y + sy, a.z + h - rs],
                              [a.x + sx, a.y + sy, a.z + h], [a.x - sx, a.y - sy, a.z + h]], v, v.length)
      done(g, material(model, p['material']))
    end

    def self.tool_transform_component(model, p)
      e = find(model, p['id'])
      ents = e.parent.entities
      ents.transform_entities(Geom::Transformation.translation(pt(p['position']) - e.bounds.center), e) if p['position']
      if p['scale'].is_a?(Array)
        ents.transform_entities(Geom::Transformation.scaling(e.bounds.center, *p['scale'].map(&:to_f)), e)
      end
      if p['rotation'].is_a?(Array)
        [X_AXIS, Y_AXIS, Z_AXIS].each_with_index do |axis, i|
          deg = p['rotation'][i].to_f
          ents.transform_entities(Geom::Transformation.rotation(e.bounds.center, axis, deg.degrees), e) unless deg.zero?
        end
      end
      info_of(e).merge(success: true)
    end

    def self.tool_set_material(model, p)
      e = find(model, p['id'])
      e.material = material(model, p['material'])
      info_of(e).merge(success: true)
    end

    def self.tool_delete_component(model, p)
      e = find(model, p['id'])
      e.parent.entities.erase_entities(e)
      { success: true, deleted: p['id'].to_s }
    end

    def self.tool_export_scene(model, p)
      fmt = (p['format'] || 'skp').to_s.downcase.delete('.')
      path = p['path'] || File.join(Dir.tmpdir, "sketchup_export_#{Time.now.strftime('%Y%m%d_%H%M%S')}.#{fmt}")
      ok = fmt == 'skp' ? model.save_copy(path) : model.export(path, false)
      raise "Export failed: #{path}" unless ok
      { success: true, path: path, format: fmt }
    end

    unless file_loaded?(__FILE__)
      start
      file_loaded(__FILE__)
    end
  end
end

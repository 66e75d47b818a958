# DesignToolbox SketchUp MCP: extension loader (Plugins/sketchup_mcp.rb); the code lives in sketchup_mcp/main.rb.
require 'sketchup.rb'
require 'extensions.rb'

module DesignToolbox
  module SketchUpMCP
    unless file_loaded?(__FILE__)
      ext = SketchupExtension.new('DesignToolbox SketchUp MCP', 'sketchup_mcp/main')
      ext.description = 'Lets the DesignToolbox AI agent model in SketchUp over a local port.'
      ext.version = '0.3.2'
      ext.creator = 'DesignToolbox'
      Sketchup.register_extension(ext, true)
      file_loaded(__FILE__)
    end
  end
end

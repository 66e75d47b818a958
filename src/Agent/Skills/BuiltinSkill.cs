using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// Base of the skills built into the program: always ready, with no connection to make.
    /// </summary>
    public abstract class BuiltinSkill : ISkill
    {
        public abstract string SkillId { get; }
        public abstract string DisplayName { get; }
        public abstract string Description { get; }
        public virtual string Category => "builtin";
        public bool RequiresConnection => false;
        public bool IsReady => true;

        public virtual Task<string> InitializeAsync(CancellationToken ct)
        {
            return Task.FromResult("");
        }

        public abstract void RegisterTools(ToolRouter router);
        public abstract List<SkillToolInfo> GetToolDescriptions();
        public abstract string GetToolDisplayName(string toolName);

        public virtual void Shutdown()
        {
        }

        /// <summary>
        /// Registers a server-backed tool under the schema the server handed out, else under the local
        /// fallback schema; a tool with neither is left out, as DesignTools.RegisterAll does.
        /// </summary>
        protected static void RegisterWithServerSchema(ToolRouter router, string name, Func<string, Task<string>> handler)
        {
            var schema = LocalToolSchemaCache.GetSchema(name)?.DeepClone() ?? LocalFallbackToolSchemas.GetSchema(name);
            if (schema != null)
                router.RegisterWithSchema(name, handler, schema);
        }
    }
}

// Stand-in for the host program's RAPID services (RobotStudio.Services.Rapid), working through the controller connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid.Language;

namespace RobotStudio.Services.Rapid
{
    public static class ControllerSymbolManager
    {
        /// <summary>
        /// The symbol context of a task of the connected controller, or null when there is no
        /// such task.
        /// </summary>
        public static RapidTaskContext GetTaskContext(RobControllerConnection connection, string taskName)
        {
            bool known = taskName != null && RapidProgram.Use(connection.Controller, program => program.Tasks.ContainsKey(taskName));
            return known ? new RapidTaskContext { SymbolTable = new RapidSymbolTable(connection, taskName) } : null;
        }
    }

    public class RapidEnsureResult
    {
        public bool Success { get; set; }
    }

    /// <summary>
    /// Creates modules and procedures in the controller's program (in memory, until the next
    /// load of the system).
    /// </summary>
    public static class RapidModuleTools
    {
        /// <summary>
        /// Success when the module exists or was created empty; false for an invalid name, an
        /// unknown task or a name taken by another symbol of the task.
        /// </summary>
        public static Task<RapidEnsureResult> EnsureModuleExists(RobControllerConnection connection, string taskName, string moduleName)
        {
            return Ensure(connection, taskName, moduleName, program =>
            {
                if (program.FindModule(taskName, moduleName) == null)
                {
                    if (program.IsTakenInTask(taskName, moduleName))
                    {
                        return false;
                    }
                    program.Tasks[taskName].Add(RapidProgram.Parse(taskName, new List<string> { "MODULE " + moduleName, "ENDMODULE" }, moduleName));
                }
                return true;
            });
        }

        /// <summary>
        /// Success when the module has the procedure or an empty one was added before its
        /// ENDMODULE; false for an invalid name, an unknown module or a name taken by another
        /// symbol of the task.
        /// </summary>
        public static Task<RapidEnsureResult> EnsureProcedureExists(RobControllerConnection connection, string taskName, string moduleName, string procedureName)
        {
            return Ensure(connection, taskName, procedureName, program =>
            {
                RapidModule module = program.FindModule(taskName, moduleName);
                if (module == null)
                {
                    return false;
                }
                if (module.Symbols.Any(s => s.Kind == RobSymbolType.Routine && RapidProgram.Same(s.Name, procedureName)))
                {
                    return true;
                }
                if (program.IsTakenInTask(taskName, procedureName))
                {
                    return false;
                }
                var lines = new List<string>(module.Lines);
                lines.InsertRange(module.EndLine > 0 ? module.EndLine - 1 : lines.Count, new[] { "    PROC " + procedureName + "()", "    ENDPROC" });
                var modules = program.Tasks[taskName];
                modules[modules.IndexOf(module)] = RapidProgram.Parse(taskName, lines, module.Name);
                return true;
            });
        }

        static Task<RapidEnsureResult> Ensure(RobControllerConnection connection, string taskName, string name, Func<RapidProgram, bool> change)
        {
            bool success = RapidLanguageUtils.IsValidRapidName(name) && taskName != null
                && RapidProgram.Use(connection.Controller, program => program.Tasks.ContainsKey(taskName) && change(program));
            return Task.FromResult(new RapidEnsureResult { Success = success });
        }
    }

    public class RapidSymbol
    {
        public string Url { get; set; }
    }

    public class RapidSymbolTable
    {
        readonly RobControllerConnection _connection;
        readonly string _taskName;

        internal RapidSymbolTable(RobControllerConnection connection, string taskName)
        {
            _connection = connection;
            _taskName = taskName;
        }

        /// <summary>
        /// The symbol a name refers to as seen from a location (a routine sees its own data,
        /// then its module, then the global symbols of the task's other modules, then the
        /// built-ins), or null. The filter is not used.
        /// </summary>
        public RapidSymbol FindSymbolFromLocation(string name, RapidUrl location, object filter)
        {
            RapidDecl symbol = RapidProgram.Use(_connection.Controller, program => program.Resolve(_taskName, location.ModuleName, location.RoutineName, name));
            return symbol == null ? null : new RapidSymbol { Url = symbol.Url };
        }
    }

    public class RapidTaskContext
    {
        public RapidSymbolTable SymbolTable { get; internal set; }
    }

    /// <summary>
    /// A RAPID location "RAPID/&lt;task&gt;[/&lt;module&gt;[/&lt;routine&gt;]]"; anything before the
    /// RAPID segment (such as "/&lt;systemId&gt;/") is skipped, and without a RAPID segment the
    /// parts are task, module and routine.
    /// </summary>
    public class RapidUrl
    {
        public RapidUrl(string url)
        {
            var parts = (url ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            parts = parts.Skip(parts.FindIndex(p => RapidProgram.Same(p, "RAPID")) + 1).ToList();
            TaskName = parts.ElementAtOrDefault(0);
            ModuleName = parts.ElementAtOrDefault(1);
            RoutineName = parts.ElementAtOrDefault(2);
        }

        public string TaskName { get; private set; }
        public string ModuleName { get; private set; }
        public string RoutineName { get; private set; }
    }
}

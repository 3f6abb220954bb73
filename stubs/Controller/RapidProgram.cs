// Stand-in for the robot controller's RAPID program model (RobotStudio.Services.RobApi): tasks, modules, routines and data declarations read from RAPID/<task>/*.mod and *.sys.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace RobotStudio.Services.RobApi
{
    /// <summary>
    /// A symbol of the program: a module, a routine (PROC, FUNC, TRAP), a data declaration
    /// (VAR, PERS, CONST) or a built-in data type. URLs have no leading '/':
    /// <c>RAPID/&lt;task&gt;/&lt;module&gt;[/&lt;routine&gt;][/&lt;data&gt;]</c>, built-in system data
    /// <c>RAPID/&lt;task&gt;/#SYS/&lt;data&gt;</c>, built-in data types <c>RAPID/&lt;type&gt;</c>.
    /// </summary>
    internal class RapidDecl
    {
        internal RobSymbolType Kind;
        internal string Name;
        internal string Url;
        /// <summary>The URL of the enclosing block (module, routine, task or RAPID).</summary>
        internal string Block;
        /// <summary>The task, or null for built-in data types.</summary>
        internal string Task;
        internal bool Local;
        /// <summary>Data: the data type name; FUNC: the return type.</summary>
        internal string DataType;
        internal int[] Dimensions;
        /// <summary>Data: the initial value text after <c>:=</c>, empty when there is none.</summary>
        internal string Value;
        /// <summary>The module the symbol is declared in (the module itself for a module).</summary>
        internal RapidModule Module;
        /// <summary>Data: the routine it is local to, or null for module data.</summary>
        internal RapidDecl Routine;
        /// <summary>1-based position of the first and of the last character of the declaration.</summary>
        internal int StartLine, StartColumn, EndLine, EndColumn;

        internal bool IsData
        {
            get { return (Kind & (RobSymbolType.VariableDeclaration | RobSymbolType.PersistantVariable | RobSymbolType.Constant)) != 0; }
        }
    }

    /// <summary>
    /// A module with its text lines and the routines and data parsed from them.
    /// </summary>
    internal class RapidModule : RapidDecl
    {
        internal List<string> Lines;
        /// <summary>True when the module header has the SYSMODULE attribute.</summary>
        internal bool IsSystem;
        /// <summary>Routines and data of the module, in text order.</summary>
        internal readonly List<RapidDecl> Symbols = new List<RapidDecl>();
    }

    /// <summary>
    /// The RAPID program state of one controller: per task its modules. Built lazily from the
    /// system folder and rebuilt when the controller's LoadCount changes, so modules created or
    /// deleted through the API live until the next load.
    /// </summary>
    internal class RapidProgram
    {
        static readonly string[] BuiltinTypes = { "num", "dnum", "bool", "string", "robtarget", "jointtarget", "tooldata", "wobjdata", "loaddata", "pos", "orient", "pose", "confdata", "speeddata", "zonedata" };
        static readonly string[][] SystemData =
        {
            new[] { "tooldata", "tool0", "[TRUE,[[0,0,0],[1,0,0,0]],[0.001,[0,0,0.001],[1,0,0,0],0,0,0]]" },
            new[] { "wobjdata", "wobj0", "[FALSE,TRUE,\"\",[[0,0,0],[1,0,0,0]],[[0,0,0],[1,0,0,0]]]" },
            new[] { "loaddata", "load0", "[0.001,[0,0,0.001],[1,0,0,0],0,0,0]" }
        };
        static readonly ConditionalWeakTable<VirtualController, RapidProgram> Programs = new ConditionalWeakTable<VirtualController, RapidProgram>();
        static readonly Regex ModuleHeader = new Regex(@"^MODULE\s+(\w+)\s*(?:\(([^)]*)\))?", RegexOptions.IgnoreCase);
        static readonly Regex RoutineHeader = new Regex(@"^(LOCAL\s+)?(PROC|TRAP|FUNC\s+(\w+))\s+(\w+)", RegexOptions.IgnoreCase);
        static readonly Regex RoutineEnd = new Regex(@"^END(PROC|FUNC|TRAP)\b", RegexOptions.IgnoreCase);
        static readonly Regex DataStart = new Regex(@"^((LOCAL|TASK)\s+)?(VAR|PERS|CONST)\s", RegexOptions.IgnoreCase);
        static readonly Regex DataDecl = new Regex(@"^(?:(LOCAL|TASK)\s+)?(VAR|PERS|CONST)\s+(\w+)\s+(\w+)\s*(?:\{([^}]*)\})?\s*(?::=\s*(.*?))?\s*;\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        int _loadCount;

        /// <summary>The tasks (CAB_TASKS order) with their modules, in file-name order.</summary>
        internal readonly Dictionary<string, List<RapidModule>> Tasks = new Dictionary<string, List<RapidModule>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Built-in data types and the built-in system data of every task.</summary>
        internal readonly List<RapidDecl> Builtins = new List<RapidDecl>();

        /// <summary>
        /// Runs <paramref name="action"/> on the controller's current program under its SyncRoot,
        /// (re)loading the program from the system folder first when LoadCount changed.
        /// </summary>
        internal static T Use<T>(VirtualController vc, Func<RapidProgram, T> action)
        {
            lock (vc.SyncRoot)
            {
                RapidProgram program;
                if (!Programs.TryGetValue(vc, out program) || program._loadCount != vc.LoadCount)
                {
                    program = Load(vc);
                    Programs.AddOrUpdate(vc, program);
                }
                return action(program);
            }
        }

        /// <summary>
        /// The modules of a task as RobObjectInfo (RapidModuleInfo, which tells a system module
        /// from a program module), for RobControllerConnection.GetChildren("/RAPID/&lt;task&gt;");
        /// null when the task is unknown.
        /// </summary>
        internal static RobObjectInfo[] GetModuleInfos(VirtualController vc, string taskName)
        {
            return Use(vc, p => p.Tasks.ContainsKey(taskName)
                ? p.Tasks[taskName].Select(m => (RobObjectInfo)new RapidModuleInfo(m.Name) { IsSystem = m.IsSystem }).ToArray()
                : null);
        }

        static RapidProgram Load(VirtualController vc)
        {
            var program = new RapidProgram { _loadCount = vc.LoadCount };
            foreach (string type in BuiltinTypes)
            {
                program.Builtins.Add(new RapidDecl { Kind = RobSymbolType.DataType, Name = type, Url = "RAPID/" + type, Block = "RAPID" });
            }
            foreach (string task in vc.TaskNames)
            {
                string block = "RAPID/" + task + "/#SYS";
                foreach (string[] data in SystemData)
                {
                    program.Builtins.Add(new RapidDecl { Kind = RobSymbolType.PersistantVariable, Task = task, DataType = data[0], Name = data[1], Value = data[2], Url = block + "/" + data[1], Block = block, Dimensions = new int[0] });
                }
                var modules = new List<RapidModule>();
                string folder = Path.Combine(vc.SystemPath, "RAPID", task);
                if (Directory.Exists(folder))
                {
                    var files = Directory.GetFiles(folder).Where(f => f.EndsWith(".mod", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".sys", StringComparison.OrdinalIgnoreCase));
                    foreach (string file in files.OrderBy(f => f, StringComparer.Ordinal))
                    {
                        modules.Add(Parse(task, File.ReadAllLines(file).ToList(), Path.GetFileNameWithoutExtension(file)));
                    }
                }
                program.Tasks[task] = modules;
            }
            return program;
        }

        /// <summary>
        /// Parses a module's text: its header, routines (with their positions) and the data
        /// declarations at module level and at the start of routines. A declaration may span
        /// lines up to its ';'. Comments start with '!' outside strings.
        /// </summary>
        internal static RapidModule Parse(string task, List<string> lines, string defaultName)
        {
            var module = new RapidModule { Kind = RobSymbolType.Module, Task = task, Name = defaultName, Lines = lines, Block = "RAPID/" + task, StartLine = 1, StartColumn = 1 };
            module.Module = module;
            RapidDecl routine = null;
            var statement = new StringBuilder();
            int startLine = 0, startColumn = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                string text = StripComment(lines[i]);
                string trimmed = text.Trim();
                int column = text.Length - text.TrimStart().Length + 1;
                if (trimmed.Length == 0)
                {
                    continue;
                }
                if (statement.Length == 0)
                {
                    Match m;
                    if ((m = ModuleHeader.Match(trimmed)).Success)
                    {
                        module.Name = m.Groups[1].Value;
                        module.IsSystem = m.Groups[2].Value.IndexOf("SYSMODULE", StringComparison.OrdinalIgnoreCase) >= 0;
                        module.StartLine = i + 1;
                        module.StartColumn = column;
                        continue;
                    }
                    if (trimmed.StartsWith("ENDMODULE", StringComparison.OrdinalIgnoreCase))
                    {
                        module.EndLine = i + 1;
                        module.EndColumn = column + trimmed.Length - 1;
                        continue;
                    }
                    if ((m = RoutineHeader.Match(trimmed)).Success)
                    {
                        routine = new RapidDecl { Kind = RobSymbolType.Routine, Task = task, Module = module, Local = m.Groups[1].Success, DataType = m.Groups[3].Success ? m.Groups[3].Value : null, Name = m.Groups[4].Value, StartLine = i + 1, StartColumn = column };
                        module.Symbols.Add(routine);
                        continue;
                    }
                    if (routine != null && RoutineEnd.IsMatch(trimmed))
                    {
                        routine.EndLine = i + 1;
                        routine.EndColumn = column + trimmed.Length - 1;
                        routine = null;
                        continue;
                    }
                    if (!DataStart.IsMatch(trimmed))
                    {
                        continue;
                    }
                    startLine = i + 1;
                    startColumn = column;
                }
                statement.Append(statement.Length == 0 ? "" : " ").Append(trimmed);
                if (!trimmed.EndsWith(";"))
                {
                    continue;
                }
                Match d = DataDecl.Match(statement.ToString());
                statement.Clear();
                if (d.Success)
                {
                    string kind = d.Groups[2].Value.ToUpperInvariant();
                    module.Symbols.Add(new RapidDecl
                    {
                        Kind = kind == "VAR" ? RobSymbolType.VariableDeclaration : kind == "PERS" ? RobSymbolType.PersistantVariable : RobSymbolType.Constant,
                        Task = task, Module = module, Routine = routine, Local = routine != null || Same(d.Groups[1].Value, "LOCAL"),
                        DataType = d.Groups[3].Value, Name = d.Groups[4].Value, Value = d.Groups[6].Value,
                        Dimensions = d.Groups[5].Success ? d.Groups[5].Value.Split(',').Select(ParseDimension).ToArray() : new int[0],
                        StartLine = startLine, StartColumn = startColumn, EndLine = i + 1, EndColumn = column + trimmed.Length - 1
                    });
                }
            }
            module.Url = module.Block + "/" + module.Name;
            foreach (RapidDecl symbol in module.Symbols)
            {
                symbol.Block = symbol.Routine != null ? symbol.Routine.Url : module.Url;
                symbol.Url = symbol.Block + "/" + symbol.Name;
            }
            return module;
        }

        static int ParseDimension(string text)
        {
            int size;
            return int.TryParse(text.Trim(), out size) ? size : 0;
        }

        static string StripComment(string line)
        {
            bool inString = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"')
                {
                    inString = !inString;
                }
                else if (line[i] == '!' && !inString)
                {
                    return line.Substring(0, i);
                }
            }
            return line;
        }

        /// <summary>Every symbol: built-ins, then per task its modules and their symbols.</summary>
        internal IEnumerable<RapidDecl> AllSymbols
        {
            get { return Builtins.Concat(Tasks.Values.SelectMany(t => t).SelectMany(m => new RapidDecl[] { m }.Concat(m.Symbols))); }
        }

        /// <summary>A module of a task, or null.</summary>
        internal RapidModule FindModule(string taskName, string moduleName)
        {
            List<RapidModule> modules;
            return taskName != null && Tasks.TryGetValue(taskName, out modules) ? modules.FirstOrDefault(m => Same(m.Name, moduleName)) : null;
        }

        /// <summary>A routine of a task by name (a routine local to its module included), or null.</summary>
        internal RapidDecl FindRoutine(string taskName, string routineName)
        {
            List<RapidModule> modules;
            return taskName != null && Tasks.TryGetValue(taskName, out modules)
                ? modules.SelectMany(m => m.Symbols).FirstOrDefault(s => s.Kind == RobSymbolType.Routine && Same(s.Name, routineName))
                : null;
        }

        /// <summary>A symbol by its URL (a leading '/' is ignored), or null.</summary>
        internal RapidDecl FindByUrl(string url)
        {
            url = url == null ? null : url.TrimStart('/');
            return AllSymbols.FirstOrDefault(s => Same(s.Url, url));
        }

        /// <summary>
        /// Resolves a name as seen from a scope: the routine's own data, then the module's symbols,
        /// then the global symbols of the task's other modules, then the task's built-in system
        /// data, then the built-in data types. Null when not visible.
        /// </summary>
        internal RapidDecl Resolve(string taskName, string moduleName, string routineName, string name)
        {
            List<RapidModule> modules;
            if (taskName == null || !Tasks.TryGetValue(taskName, out modules))
            {
                return null;
            }
            RapidModule module = FindModule(taskName, moduleName);
            IEnumerable<RapidDecl> ownModule = module == null ? Enumerable.Empty<RapidDecl>() : module.Symbols;
            var candidates = ownModule.Where(s => s.Routine != null && Same(s.Routine.Name, routineName))
                .Concat(ownModule.Where(s => s.Routine == null))
                .Concat(modules.Where(m => m != module).SelectMany(m => m.Symbols).Where(s => s.Routine == null && !s.Local))
                .Concat(modules)
                .Concat(Builtins.Where(s => s.Task == null || Same(s.Task, taskName)));
            return candidates.FirstOrDefault(s => Same(s.Name, name));
        }

        /// <summary>True when a name is taken by a module or by a task-level symbol of the task.</summary>
        internal bool IsTakenInTask(string taskName, string name)
        {
            return Resolve(taskName, null, null, name) != null || Tasks[taskName].SelectMany(m => m.Symbols).Any(s => s.Routine == null && Same(s.Name, name));
        }

        /// <summary>RAPID names compare case-insensitively.</summary>
        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A module as listed by GetChildren("/RAPID/&lt;task&gt;"); RobRapid.IsObjectProgramModule reads
    /// <see cref="IsSystem"/>.
    /// </summary>
    internal class RapidModuleInfo : RobObjectInfo
    {
        internal RapidModuleInfo(string name)
            : base(name)
        {
        }

        internal bool IsSystem;
    }
}

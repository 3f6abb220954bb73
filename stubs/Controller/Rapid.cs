// Stand-in for the robot controller's RAPID program access (RobotStudio.Services.RobApi): modules, symbols, routines and text of the loaded program modules.
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RobotStudio.Services.RobApi
{
    public partial class RobRapid
    {
        /// <summary>
        /// True for a program module listed by GetChildren("/RAPID/&lt;task&gt;"); false for a
        /// system module (SYSMODULE attribute) and for any other object.
        /// </summary>
        public static bool IsObjectProgramModule(RobObjectInfo info)
        {
            var module = info as RapidModuleInfo;
            return module != null && !module.IsSystem;
        }

        /// <summary>
        /// Searches the program's symbols. BlockUrl (null: the whole controller) limits the search
        /// to the symbols under it (Recursive) or directly in it; SymbolTypes filters the kinds;
        /// built-in data types are found only with Builtin, wherever the block is; RegEx is a
        /// regular expression on the whole name, or the name itself with ExactMatch; DataType
        /// keeps data of that type (a type name or a type URL such as "RAPID/num"). A block the
        /// program does not have (such as an unknown task) fails with a RobApiException.
        /// </summary>
        public Task<RobSymbol[]> SearchSymbols(RobSymbolSearchProperties properties)
        {
            return Call(program =>
            {
                string block = properties.BlockUrl == null ? null : properties.BlockUrl.Trim('/');
                if (!string.IsNullOrEmpty(block) && !program.AllSymbols.Any(s => RapidProgram.Same(s.Url, block) || s.Url.StartsWith(block + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    throw NotFound("block " + block);
                }
                string type = properties.DataType == null ? null : properties.DataType.Trim('/');
                Func<string, bool> nameMatches = name => true;
                if (properties.RegEx != null && properties.SearchMethod == RobSymbolSearchMethod.ExactMatch)
                {
                    nameMatches = name => RapidProgram.Same(name, properties.RegEx);
                }
                else if (properties.RegEx != null)
                {
                    nameMatches = new Regex("^(?:" + properties.RegEx + ")$", RegexOptions.IgnoreCase).IsMatch;
                }
                return program.AllSymbols
                    .Where(s => (s.Kind & properties.SymbolTypes) != 0)
                    .Where(s => s.Kind == RobSymbolType.DataType ? properties.Builtin
                        : string.IsNullOrEmpty(block) || (properties.Recursive ? s.Url.StartsWith(block + "/", StringComparison.OrdinalIgnoreCase) : RapidProgram.Same(s.Block, block)))
                    .Where(s => nameMatches(s.Name))
                    .Where(s => type == null || (s.IsData && (RapidProgram.Same(s.DataType, type) || RapidProgram.Same("RAPID/" + s.DataType, type))))
                    .Select(s => s.IsData ? new RobSymbolDataDeclaration { Url = s.Url, Name = s.Name, Dimensions = s.Dimensions, Local = s.Local } : new RobSymbol { Url = s.Url })
                    .ToArray();
            });
        }

        /// <summary>
        /// Removes a module of a task until the next load; a RobApiException when it is unknown.
        /// </summary>
        public Task DeleteModule(string taskName, string moduleName)
        {
            return Call(program =>
            {
                RapidModule module = GetModule(program, taskName, moduleName);
                return program.Tasks[module.Task].Remove(module);
            });
        }

        /// <summary>
        /// The routine of a module whose text contains the position (1-based line and column);
        /// its Url is "RAPID/&lt;task&gt;/&lt;module&gt;/&lt;routine&gt;". A RobApiException when none does.
        /// </summary>
        public Task<RobSymbol> GetRoutine(string taskName, string moduleName, RobPos position)
        {
            return Call(program =>
            {
                RapidDecl routine = GetModule(program, taskName, moduleName).Symbols.FirstOrDefault(s => s.Kind == RobSymbolType.Routine
                    && NotAfter(s.StartLine, s.StartColumn, position.Line, position.Column) && NotAfter(position.Line, position.Column, s.EndLine, s.EndColumn));
                if (routine == null)
                {
                    throw NotFound(string.Format("no routine at {0},{1} in {2}/{3}", position.Line, position.Column, taskName, moduleName));
                }
                return new RobSymbol { Url = routine.Url };
            });
        }

        /// <summary>
        /// The module text from the range's start to its end, both inclusive (1-based lines and
        /// columns; an end column of -1 is the end of the line); lines are joined with "\n".
        /// </summary>
        public Task<string> GetTextRange(string taskName, string moduleName, RobPosExt range)
        {
            return Call(program =>
            {
                var lines = GetModule(program, taskName, moduleName).Lines;
                var text = new StringBuilder();
                for (int line = Math.Max(range.Start.Line, 1); line <= range.End.Line && line <= lines.Count; line++)
                {
                    string content = lines[line - 1];
                    int from = line == range.Start.Line ? Math.Min(Math.Max(range.Start.Column - 1, 0), content.Length) : 0;
                    int to = line == range.End.Line && range.End.Column >= 0 ? Math.Min(range.End.Column, content.Length) : content.Length;
                    text.Append(line > Math.Max(range.Start.Line, 1) ? "\n" : "").Append(content, from, Math.Max(to - from, 0));
                }
                return text.ToString();
            });
        }

        /// <summary>
        /// Runs a query on the connected controller's program; its exceptions fault the task.
        /// </summary>
        Task<T> Call<T>(Func<RapidProgram, T> query)
        {
            try
            {
                return Task.FromResult(RapidProgram.Use(Connection.Controller, query));
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }

        static RapidModule GetModule(RapidProgram program, string taskName, string moduleName)
        {
            RapidModule module = program.FindModule(taskName, moduleName);
            if (module == null)
            {
                throw NotFound(string.Format("module {0}/{1}", taskName, moduleName));
            }
            return module;
        }

        static bool NotAfter(int line1, int column1, int line2, int column2)
        {
            return line1 < line2 || (line1 == line2 && column1 <= column2);
        }

        internal static RobApiException NotFound(string what)
        {
            return new RobApiException(new RobApiResult(-1, RobApiHResult.DATA_RAPID_SYM_NOT_FOUND), "RAPID symbol not found: " + what);
        }
    }

    public class RobSymbol
    {
        public string Url { get; set; }
    }

    public class RobSymbolDataDeclaration : RobSymbol
    {
        public string Name { get; set; }
        public int[] Dimensions { get; set; }
        public bool Local { get; set; }
    }

    public enum RobSymbolSearchMethod
    {
        /// <summary>RegEx is a regular expression that must match the whole name (the default).</summary>
        RegularExpression,
        /// <summary>RegEx is the name itself (case-insensitive).</summary>
        ExactMatch
    }

    public class RobSymbolSearchProperties
    {
        public bool Recursive { get; set; }
        public string BlockUrl { get; set; }
        public RobSymbolType SymbolTypes { get; set; }
        public bool Builtin { get; set; }
        public bool Installed { get; set; }
        public string RegEx { get; set; }
        public string DataType { get; set; }
        public RobSymbolSearchMethod SearchMethod { get; set; }
    }

    [Flags]
    public enum RobSymbolType
    {
        DataType = 1,
        Constant = 2,
        VariableDeclaration = 4,
        PersistantVariable = 8,
        Routine = 16,
        Module = 32,
        Any = DataType | Constant | VariableDeclaration | PersistantVariable | Routine | Module
    }

    public class RobPos
    {
        public RobPos(int line, int column)
        {
            Line = line;
            Column = column;
        }

        public int Line { get; set; }
        public int Column { get; set; }
    }

    public class RobPosExt
    {
        public RobPosExt(RobPos start, RobPos end)
        {
            Start = start;
            End = end;
        }

        public RobPos Start { get; set; }
        public RobPos End { get; set; }
    }

    public class RobDataService
    {
        /// <summary>
        /// The connection this service belongs to.
        /// </summary>
        internal RobControllerConnection Connection { get; set; }

        /// <summary>
        /// The declared value text of a data symbol by its URL (empty when it has no initial
        /// value), or null when there is no such data.
        /// </summary>
        public Task<string> TryGetValue(string url)
        {
            return Task.FromResult(RapidProgram.Use(Connection.Controller, program =>
            {
                RapidDecl data = program.FindByUrl(url);
                return data != null && data.IsData ? data.Value : null;
            }));
        }
    }
}

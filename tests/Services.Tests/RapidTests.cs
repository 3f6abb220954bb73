/*
 * Tests the controller service's RAPID helpers against task T_ROB1 of a started System1. The
 * helpers list data names by type and scope, read a declared value through a scope path, check
 * names, make names unique within one task, and create or delete temporary modules. Rob1 reads the
 * task from the station controller, while Modules asks the controller connection for its module
 * list, so each check is made against what the controller actually holds. StationTest starts a
 * fresh station for every test, so a module one test creates is never seen by another.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using Xunit;

namespace Services.Tests
{
    /// <summary>
    /// J9 RAPID helpers on System1's T_ROB1 (MainModule and DataModule).
    /// </summary>
    public class RapidTests : StationTest
    {
        /// <summary>
        /// The task is looked up by name on every access; First throws if the controller has no
        /// T_ROB1.
        /// </summary>
        private RsTask Rob1
        {
            get { return Ctrl.Tasks.First(t => t.Name == "T_ROB1"); }
        }

        private string[] Modules()
        {
            // Blocks on the connection's children of the task path and keeps the order the
            // connection returns, which the exact comparisons after Skip(2) and in the
            // failed-procedure test rely on.
            return Connection.GetChildren("/RAPID/T_ROB1").Result.Select(m => m.Name).ToArray();
        }

        [Fact]
        public async Task TheHelpersReadAndChangeTheTasksProgram()
        {
            // counter is declared in both modules, offsets is an array, jHome a constant.
            Assert.Equal(new[] { "counter", "step", "speedFactor", "moves" }, Service.GetDataNamesByDataType(Ctrl, Rob1, "MainModule", "main", "num", true));
            // A path without a leading slash that goes down to routine main finds the routine's
            // own moves.
            Assert.Equal("0", await Service.GetDataDeclarationByScope(Ctrl, "RAPID/T_ROB1/MainModule/main", "moves"));
            // A path that starts with the system name is accepted too; the same name counter reads
            // 5 in DataModule's routine pick but 0 at task scope on the next line.
            Assert.Equal("5", await Service.GetDataDeclarationByScope(Ctrl, "/System1/RAPID/T_ROB1/DataModule/pick", "counter"));
            Assert.Equal("0", await Service.GetDataDeclarationByScope(Ctrl, "RAPID/T_ROB1", "counter"));
            // gripper's value is a record aggregate, so only its beginning is compared.
            Assert.StartsWith("[TRUE,[[0,0,100]", await Service.GetDataDeclarationByScope(Ctrl, "RAPID/T_ROB1", "gripper"));
            // moves belongs to routine main, so at module scope nothing is found and null comes
            // back instead of an exception.
            Assert.Null(await Service.GetDataDeclarationByScope(Ctrl, "RAPID/T_ROB1/MainModule", "moves"));
            Assert.Null(await Service.GetDataDeclarationByScope(Ctrl, "RAPID/T_ROB1", "unknown"));

            Assert.True(Service.IsValidRapidName("p_1"));
            // A name must start with a letter and be at most 32 characters long; a 33-character
            // name fails.
            Assert.False(Service.IsValidRapidName("_p") || Service.IsValidRapidName("1p") || Service.IsValidRapidName(new string('p', 33)));
            Assert.False(Service.IsValidRapidCharacter('-'));

            // counter is taken, so suffix 1 is appended; a base that is not a valid name gives the
            // empty string.
            Assert.Equal("counter1", Service.CreateUniqueNameInTask(Rob1, "counter"));
            Assert.Equal("", Service.CreateUniqueNameInTask(Rob1, "1p"));
            string module = "Temp", procedure = "Run";
            // Both names are free, so true is returned with module and procedure unchanged, and
            // the module becomes visible on the controller.
            Assert.True(Service.EnsureTemporaryProcedure(Rob1, ref module, ref procedure));
            Assert.Equal(new[] { "Temp", "Run" }, new[] { module, procedure });
            Assert.Contains("Temp", Modules());
            // Run now exists in Temp, so it is taken; after the module is deleted it becomes free
            // again, which shows uniqueness is checked against the task's current content.
            Assert.Equal("Run1", Service.CreateUniqueNameInTask(Rob1, "Run"));

            Service.DeleteModule(Ctrl, "T_ROB1", "Temp");
            Assert.DoesNotContain("Temp", Modules());
            Assert.Equal("Run", Service.CreateUniqueNameInTask(Rob1, "Run"));
        }

        [Fact]
        public async Task ANameIsUniqueInItsOwnTaskOnly()
        {
            // The identity change function runs System2 unchanged from a temporary copy, which has
            // the two motion tasks.
            await OpenCopy("System2", (file, text) => text);
            RsTask left = Ctrl.Tasks.First(t => t.Name == "T_ROB1"), right = Ctrl.Tasks.First(t => t.Name == "T_ROB2");
            string module = "Temp", procedure = "rightMove";
            Assert.True(Service.EnsureTemporaryProcedure(right, ref module, ref procedure));
            // A procedure in T_ROB2 does not make its name taken in T_ROB1.
            Assert.Equal("rightMove", Service.CreateUniqueNameInTask(left, "rightMove"));
            procedure = "leftMove";
            Assert.True(Service.EnsureTemporaryProcedure(left, ref module, ref procedure));
            // Temp already exists in T_ROB2, yet T_ROB1 keeps the module name unchanged.
            Assert.Equal("Temp", module);
        }

        [Theory]
        // A procedure outside a module sees no local data (routine data, LOCAL module data).
        [InlineData("T_ROB1", "", "num", true, "counter,speedFactor")]
        // TASK data is seen in the whole task.
        [InlineData("T_ROB1", "", "tooldata", true, "tool0,gripper")]
        // An unresolved type searches all of RAPID as well: the task's own system data once.
        [InlineData("T_ROB1", "MainModule", "tooldata", false, "tool0,gripper")]
        // The controller cannot answer for a task it does not have: the built-in names.
        [InlineData("T_X", "MainModule", "num", true, "reg1,reg2,reg3,reg4,reg5")]
        public void TheDataNameListingLeavesOutWhatIsOutOfScope(string taskName, string moduleName, string dataType, bool builtin, string expected)
        {
            // T_X is a new task object the controller does not have, which leads to the built-in
            // fallback case.
            RsTask task = taskName == "T_ROB1" ? Rob1 : new RsTask(taskName, true);
            Assert.Equal(expected.Split(','), Service.GetDataNamesByDataType(Ctrl, task, moduleName, "main", dataType, builtin));
        }

        [Fact]
        public async Task WithoutAConnectionNothingIsListedOrFound()
        {
            RsTask task = Rob1;
            // Once disconnected, listing gives an empty result and lookup gives null, rather than
            // throwing.
            Connection.SetConnected(false);
            Assert.Empty(Service.GetDataNamesByDataType(Ctrl, task, "MainModule", "main", "num", true));
            Assert.Null(await Service.GetDataDeclarationByScope(Ctrl, "RAPID/T_ROB1", "counter"));
        }

        [Theory]
        [InlineData("Tmp", "Tmp1", "Tmp10")]
        // A 32-character name loses its first character for each longer suffix.
        [InlineData("Abcdefghijklmnopqrstuvwxyz012345", "bcdefghijklmnopqrstuvwxyz0123451", "cdefghijklmnopqrstuvwxyz01234510")]
        public void TemporaryModulesTakeTheNextFreeSuffix(string baseName, string second, string eleventh)
        {
            var names = new List<string>();
            // Each call creates a new module while the earlier ones stay, so each iteration must
            // take the next suffix.
            for (int i = 0; i < 11; i++)
            {
                string module = baseName, procedure = "P";
                Assert.True(Service.EnsureTemporaryProcedure(Rob1, ref module, ref procedure));
                names.Add(module);
            }
            // Suffixes count up from 1; a 32-character base drops characters from its front to
            // stay within 32, so "A…345" with "1" drops "A", and with "10" drops "Ab".
            Assert.Equal(new[] { baseName, second, eleventh }, new[] { names[0], names[1], names[10] });
            // The two existing modules come first in the listing, then the created ones in the
            // order they were made.
            Assert.Equal(names, Modules().Skip(2));
        }

        [Fact]
        public void AProcedureThatCannotBeCreatedTakesItsModuleAlong()
        {
            // No declared symbol is called num, but the data type's name cannot be a procedure's.
            string module = "Tmp", procedure = "num";
            // false is returned, both ref arguments keep their values, and no Tmp module is left
            // in the task.
            Assert.False(Service.EnsureTemporaryProcedure(Rob1, ref module, ref procedure));
            Assert.Equal(new[] { "Tmp", "num" }, new[] { module, procedure });
            Assert.Equal(new[] { "DataModule", "MainModule" }, Modules());
        }
    }
}

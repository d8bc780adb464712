using System;
using System.IO;
using Xunit;

namespace UltraDBC.Tests
{
    /// <summary>
    /// Runs the program as a user would, reading what it prints and writes
    /// </summary>
    public sealed class ProgramTests
    {
        private readonly StringWriter console = new StringWriter();

        public ProgramTests()
        {
            Console.SetOut(console);
        }

        [Fact]
        public void IncompleteOrUnknownArgumentsPrintUsage()
        {
            Assert.Equal(1, Program.Main(new[] { "-src", "server", "db", "dbo" }));
            Assert.Equal(1, Program.Main(new[] { "-src", "s", "d", "dbo", "T", "-dst", "s", "d", "dbo", "T", "-what" }));
            Assert.Equal(Properties.Resources.usage + Environment.NewLine + Properties.Resources.usage + Environment.NewLine,
                         console.ToString());
        }
    }
}

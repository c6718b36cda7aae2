/*
 * Checks the command-line entry's exit codes and usage text through the Cli helper, against an
 * empty result store.
 */
using MilaNex.Core;
using Xunit;

namespace MilaNex.Tests
{
    public class CliTests : Sandbox
    {
        [Fact]
        public void No_arguments_prints_the_usage_and_an_unknown_command_exits_2()
        {
            // With no arguments the usage is printed and the exit code is 0.
            var bare = Cli();
            Assert.Equal(0, bare.Code);
            Assert.Contains("history [--days 30]", bare.Output);

            // An unknown command exits 2 and still prints the usage, including the run line.
            var unknown = Cli("measure");
            Assert.Equal(2, unknown.Code);
            Assert.Contains("run --target", unknown.Output);
        }

        [Fact]
        public void History_with_no_runs_names_the_results_folder()
        {
            // With nothing stored, the history command reports zero runs and names the folder it
            // read.
            var h = Cli("history");
            Assert.Equal(0, h.Code);
            Assert.Contains("0 runs in " + ResultStore.Folder, h.Output);
        }
    }
}

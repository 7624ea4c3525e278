using Ixdalin.Vms.Installer.Utility;
using Xunit;

namespace Ixdalin.Tests;

/// <summary>
/// Starts the program as the setup does. The log folder that the setup creates is created here.
/// </summary>
[Collection(ProgramTests.MachineState)]
public class ProgramTests
{
    /// <summary>
    /// The tests that change the log file or the CurrentUser stores, which run one after another.
    /// </summary>
    internal const string MachineState = "log file and certificate stores";

    private static readonly string LogFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Ixdalin\VMS\Log\");

    private static readonly string LogFile = Path.Combine(LogFolder, "BvmsSvcPreReqInstaller.log");

    public ProgramTests()
    {
        Directory.CreateDirectory(LogFolder);
    }

    [Theory]
    [InlineData]
    [InlineData("install-client", "--debug", "extra")]
    [InlineData("unknown")]
    public void BadArgumentsPrintTheUsageAndFail(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(-1, Program.Main(args));
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Contains("USAGE:", output.ToString());
    }

    [Fact]
    public void InstallClientSucceedsAndLogsItsStep()
    {
        Assert.Equal(0, Program.Main(["INSTALL-CLIENT"]));

        Assert.Contains("*** Uninstalling legacy client machine certificates ***", File.ReadAllText(LogFile));
    }

    [Fact]
    public void UninstallRunsEveryStepAndFailsWhenOneFails()
    {
        Assert.Equal(-1, Program.Main(["uninstall", "--debug"]));

        var log = File.ReadAllLines(LogFile);
        Assert.Contains(log, line => line.Contains("[Debug]"));
        // Six certificate removals and six key deletions; here .NET refuses the LocalMachine
        // stores and the key containers, so each one logs an error.
        Assert.Equal(12, log.Count(line => line.Contains("[Error]")));
        Assert.Contains(log, line => line.Contains("[Info] Deleting CNG key 'BvmsLpr_Server_Key'"));
    }
}

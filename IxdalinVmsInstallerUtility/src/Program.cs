/*
 * Lowercases the arguments, opens a log file under the common application data folder, builds one
 * shared logger and the key and certificate services, and runs one Commands operation. Its boolean
 * result becomes exit code 0 or -1, and a wrong argument count or an unknown command prints usage
 * and returns -1.
 */
using Ixdalin.Foundation.Core.Logging;
using Ixdalin.Foundation.Core.Security.Certificates;
using System.Globalization;

namespace Ixdalin.Vms.Installer.Utility;

internal sealed class Program
{
    private static readonly string LogFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        @"Ixdalin\VMS\Log\",
        "BvmsSvcPreReqInstaller.log");

    public static int Main(string[] args)
    {
        // Lowercasing with the invariant culture lets commands and "--debug" match in any letter
        // case.
        args = args.Select(arg => arg.ToLower(CultureInfo.InvariantCulture)).ToArray();

        if (args.Length is > 2 or 0)
        {
            ShowHelp();

            return -1;
        }

        string command = args[0];
        // Contains searches every argument, so "--debug" as the only argument becomes the command
        // and ends up in HandleUnknownCommand.
        LogLevel logLevel = args.Contains("--debug") ? LogLevel.Debug : LogLevel.Info;

        int exitCode;
        // This constructor overwrites the log each run, and all commands run inside the block so
        // their output is written before disposal.
        using (StreamWriter logWriter = new(LogFilePath))
        {
            DelegateLogger logger = DelegateLoggerFactory.CreateTextWriterLogger(
                logLevel,
                logWriter,
                new(),
                formatFuncForConsoleDecoration: null);

            CryptoKeyService cryptoKeyService = new(logger);
            CertificateService certificateService = new(logger);

            Commands commands = new(logger, certificateService, cryptoKeyService);

            bool success = command switch
            {
                "install-client" => commands.InstallClient(),
                "install-server" => commands.InstallServer(),
                "uninstall" => commands.Uninstall(),
                _ => HandleUnknownCommand()
            };

            exitCode = success ? 0 : -1;
        }

        return exitCode;

        bool HandleUnknownCommand()
        {
            ShowHelp();

            return false;
        }
    }

    private static void ShowHelp()
    {
        string executableName = Path.GetFileName(Environment.ProcessPath!);

        Console.WriteLine($"""

            USAGE: {executableName} <install-client|install-server|uninstall> [--debug]

               install-client   Install client certificates.
               install-server   Install server certificates.
               uninstall        Uninstall certificates.

               --debug          Enable debug logging level.

            """);
    }
}

/*
 * Starts ModbusExplorer: a console logger, the user's settings file and the Stonehenge host on the
 * port given as first argument (default 8880); runs until Ctrl+C or SIGTERM.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using QuateLin.Framework.IniFile;
using QuateLin.Stonehenge;

using var loggerFactory = LoggerFactory.Create(b => b.AddConsole().SetMinimumLevel(LogLevel.Information));
var logger = loggerFactory.CreateLogger("ModbusExplorer");

var settingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ModbusExplorer");
Directory.CreateDirectory(settingsFolder);
var settings = new Profile(Path.Combine(settingsFolder, "ModbusExplorer.ini"));
var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8880;

using var stop = new ManualResetEventSlim();
Action<PosixSignalContext> onStop = c => { c.Cancel = true; stop.Set(); };
using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, onStop);
using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onStop);

using var host = new StonehengeHost(logger, logger, settings);
host.Start(port);
stop.Wait();

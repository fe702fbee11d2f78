/*
 * Console entry point that takes a mode and a file name, resolves the file against the current
 * directory, and runs the import or export through DataExchangeService. Every branch ends by
 * printing a message and waiting for a key press. Error lines are shown in red, and ResetColor
 * restores the colour before the text that follows.
 */
using System;
using System.IO;
using System.Reflection;
using Impexpdata.Core;
using log4net;
using log4net.Config;

namespace Impexpdata
{
    class Program
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly DataExchangeService DataExchangeService = new DataExchangeService();

        static void Main(string[] args)
        {
            XmlConfigurator.Configure(); // Setup log configuration
            // With no arguments the full usage text is printed; with only one argument a short
            // error is shown.
            if (args.Length == 0)
            {
                Log.Error("Application arguments not found.");
                MarkMessageAsError();
                Console.WriteLine("Application arguments not found.");
                Console.ResetColor();
                Console.WriteLine("Arguments: impexpdata -import <file name>.");
                Console.WriteLine("Arguments: impexpdata -export <file name>.");
                Console.WriteLine(
                    "<file name> can be absolute or relative. Like C:\\impexpdata\\export.cvs or just export.cvs.");
                Console.WriteLine("Example: impexpdata -import import.csv");
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
            }
            else if (args.Length < 2)
            {
                Log.Error("Application arguments count is invalid.");
                MarkMessageAsError();
                Console.WriteLine("Arguments count is invalid.");
                Console.ResetColor();
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
            }
            else
            {
                // A relative name is joined to Properties.AppPath; for example, 'export.csv' run
                // from C:\tools becomes C:\tools\export.csv.
                var filePath = Path.IsPathRooted(args[1])
                    ? args[1]
                    : Path.Combine(Properties.AppPath, args[1]);
                // Only the end of the extension is checked, and the check is case-sensitive:
                // '.csv' passes, '.CSV' fails, and any extension ending in 'csv', such as '.xcsv',
                // passes.
                if (!Path.GetExtension(filePath).EndsWith("csv"))
                {
                    Log.Error("Application works only with CSV files.");
                    MarkMessageAsError();
                    Console.WriteLine("Application works only with CSV files.");
                    Console.ResetColor();
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadKey();
                }
                else
                {
                    var count = 0;
                    var result = string.Empty;
                    // The mode must match exactly, including case, and any arguments after the
                    // second are ignored.
                    switch (args[0])
                    {
                        case "-import":
                            Log.Info("Start import data...");
                            count = ImportData(filePath);
                            // -1 means the file was missing; 0 is reported as a normal completion
                            // with no items.
                            if (count == -1)
                            {
                                result = "Import data file not found.";
                                break;
                            }

                            result = string.Format("Import process completed. {0} item(s) was processed.", count);
                            Log.Info("Import process completed.");
                            break;
                        case "-export":
                            Log.Info("Start export data...");
                            // Export has no separate failure code, so an empty database and a
                            // failed write both report 0 items.
                            count = ExportData(filePath);
                            result = string.Format("Export process completed. {0} item(s) was processed.", count);
                            Log.Info("Export process completed.");
                            break;
                        default:
                            result = "Wrong process type argument value.";
                            Log.Error(result);
                            break;
                    }

                    Console.WriteLine(result);
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadKey();
                }
            }
        }

        /// <summary>
        /// These wrappers pass the path straight to the shared DataExchangeService instance.
        /// </summary>
        private static int ImportData(string filePath)
        {
            return DataExchangeService.ImportData(filePath);
        }

        private static int ExportData(string filePath)
        {
            return DataExchangeService.ExportData(filePath);
        }

        /// <summary>
        /// Sets the text colour to red; each caller calls Console.ResetColor after writing its
        /// error line.
        /// </summary>
        private static void MarkMessageAsError()
        {
            Console.ForegroundColor = ConsoleColor.Red;
        }
    }
}

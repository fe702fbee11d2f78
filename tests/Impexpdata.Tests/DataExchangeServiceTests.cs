/*
 * Each DataExchangeServiceTests test starts the stub server as a child process, reads the port it
 * prints and points the static Properties.SqlConnectionString at it, then writes a customers.csv
 * that mixes valid and invalid lines. The test imports or exports through DataExchangeService and
 * checks the counts, the rows read back and the exported file. Dispose kills the server process.
 * CsvRulesTests checks the line rules directly and needs no server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Impexpdata.Core;
using Xunit;

namespace Impexpdata.Tests
{
    /// <summary>
    ///     Import and export through the SQL Server stand-in, a new one on a free port for each test
    /// </summary>
    public class DataExchangeServiceTests : IDisposable
    {
        private readonly Process _server;
        private readonly DataExchangeService _service = new DataExchangeService();

        public DataExchangeServiceTests()
        {
            // Port 0 makes the stub pick a free port, and 1=Gold gives its Codes table a single
            // entry, so the CSV's Code 7 has no name.
            var start = new ProcessStartInfo("dotnet", "SqlServer.dll 0 1=Gold") {RedirectStandardOutput = true};
            _server = Process.Start(start);
            // The stub's first line ends in "host:port", so the text after the last colon is the
            // port.
            var port = _server.StandardOutput.ReadLine().Split(':').Last();
            Properties.SqlConnectionString = "Server=127.0.0.1," + port + ";User Id=test;Password=test";
            File.WriteAllLines("customers.csv",
                new[] {"# Id,Name,Notes,Code", "1,Alice,first,1", "", "2,Bob,,7", "3,Carol", "x4,Dave", "5,,no name"});
        }

        public void Dispose()
        {
            _server.Kill();
        }

        [Fact]
        public void ImportCreatesValidCustomersOnce()
        {
            // Three lines are expected to count: Alice, Bob and Carol. The comment line, the empty
            // line, "x4" (a non-numeric Id) and Id 5 (an empty name) are expected to be skipped.
            Assert.Equal(3, _service.ImportData("customers.csv"));
            var customers = _service.GetCustomersFromDatabase();
            Assert.Equal(new[] {"1 Alice first 1 Gold", "2 Bob  7 ", "3 Carol   "},
                customers.Select(c => $"{c.Id} {c.Name} {c.Notes} {c.CodeId} {c.CodeName}"));
            Assert.All(customers, c => Assert.True(c.DateImported.HasValue && !c.DateExported.HasValue));
            // Re-importing the same file is expected to add nothing, because Ids 1 to 3 already
            // exist. A missing file is expected to give -1 rather than throw.
            Assert.Equal(0, _service.ImportData("customers.csv"));
            Assert.Equal(-1, _service.ImportData("missing.csv"));
        }

        [Fact]
        public void ExportWritesCustomersAndStoresExportDate()
        {
            _service.ImportData("customers.csv");
            Assert.Equal(3, _service.ExportData("export.csv"));
            var lines = File.ReadAllLines("export.csv");
            var customers = _service.GetCustomersFromDatabase();
            // Bob's code 7 has no entry in the stub's Codes, so the expected line carries the
            // invalid-code marker. Carol has no code at all, so her code field is expected to be
            // empty.
            var expected = new[] {"1,Alice,first,Gold,", "2,Bob,,!!! INVALID CODE !!!,", "3,Carol,,,"};
            for (var i = 0; i < 3; i++)
            {
                // After the fixed fields, each line is expected to hold the import date as
                // DateTime formats it by default, then an export date that parses.
                Assert.StartsWith(expected[i] + customers[i].DateImported + ",", lines[i]);
                Assert.True(DateTime.TryParse(lines[i].Split(',').Last(), out _));
                Assert.NotNull(customers[i].DateExported);
            }
        }
    }

    public class CsvRulesTests
    {
        private readonly DataExchangeService _service = new DataExchangeService();

        [Fact]
        public void ImportLineNeedsNumericIdAndName()
        {
            Assert.True(_service.IsImportCustomerValid("1,Alice"));
            Assert.False(_service.IsImportCustomerValid("x,Alice"));
            Assert.False(_service.IsImportCustomerValid("1,"));
            Assert.False(_service.IsImportCustomerValid("1"));
        }

        [Fact]
        public void EmptyAndCommentLinesAreRecognised()
        {
            Assert.True(_service.IsEmptyCSVLine(",,,"));
            Assert.False(_service.IsEmptyCSVLine("1,Alice"));
            Assert.True(_service.IsCommentLine("# Id,Name"));
            Assert.False(_service.IsCommentLine("1,#Alice"));
        }
    }
}

/*
 * Runs SQL diagnostic commands against the storage database or the master database, one at a time.
 * RunCommandAsync passes the raw text to ProcessCommand, which turns the TOPSIZE and
 * TOPEXEC/TOPCPU/TOPREADS/TOPWRITES shortcuts into full queries with column labels, and rejects
 * plain SELECTs that lack TOP. The statement then runs on a background task that holds a
 * single-slot semaphore. RunAsync either executes the statement, or creates a CSV report record,
 * opens its stream and writes the rows or the error message into it through SaveStreamAsync.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts.Settings;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using static Dapper.SqlMapper;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections;
using System.Dynamic;
using Cyverex.ServiceManager.Storage.Contracts;
using CsvHelper;
using MoreLinq;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.OData.UriParser;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Resources;
using System.Globalization;

namespace Cyverex.ServiceManager.Storage
{
    class DiagnosticsService : IDiagnosticsService
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IRequestService requestService;
        private readonly IDatabaseConnectionService connectionFactory;
        private readonly IFileSystemService fileSystemService;
        private readonly IEntitySchemaRegistry schemaRegistry;
        /// <summary>
        /// Single-slot gate for the background task. A count of zero is what IsBusy reports, so a
        /// second command sent while one runs is refused with a conflict.
        /// </summary>
        private readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Row limit written into the TOP clause of every generated shortcut query.
        /// </summary>
        private const int defaultTopRowCount = 50;

        public DiagnosticsService (
            ISchema schema,
            IEntitySchemaRegistry schemaRegistry,
            IDatabaseConnectionService connectionFactory,
            IRequestService requestService,
            IFileSystemService fileSystemService,
            ILog logger)
        {
            this.logger = logger;
            this.schema = schema;
            this.connectionFactory = connectionFactory;
            this.requestService = requestService;
            this.fileSystemService = fileSystemService;
            this.schemaRegistry = schemaRegistry;
        }

        /// <summary>
        /// The command is parsed before the busy check, so bad syntax is reported as a bad request
        /// even while another command runs. With wait false, the method returns once the task is
        /// started, and a failure only reaches the log.
        /// </summary>
        public async Task RunCommandAsync (
            string command,
            bool master,
            bool collectOutput,
            int timeout,
            bool wait,
            int maxRows)
        {
            var sqlCmd = ProcessCommand (command);

            if (this.IsBusy ()) {
                throw new ConflictException (Errors.Storage_DiagnosticsInProgress);
            }

            // The semaphore is taken inside the task and released in finally, so a failing
            // statement does not leave the service marked busy.
            var task = Task.Run (async () => {
                await this.locker.WaitAsync ();
                try {
                    this.logger.Warn ($"SQL diagnostics: executing command {command}");
                    await this.RunAsync (sqlCmd, master, collectOutput, timeout, maxRows);
                } catch (Exception e) {
                    this.logger.Error ($"SQL diagnostics: Failed to execute command {command}: {e.Message}");
                    throw;
                } finally {
                    this.locker.Release ();
                }
            });

            if (wait) {
                await task;
            }
        }

        private async Task RunAsync (
            Command command,
            bool master,
            bool collectOutput,
            int timeout,
            int maxRows)
        {

            // The master flag picks which database the statement runs against; the connection is
            // disposed when RunAsync ends.
            using var connection = master ?
                await this.connectionFactory.OpenMasterAsync (null, 0) :
                await this.connectionFactory.OpenAsync (null, 0);

            if (collectOutput) {
                // The name carries a timestamp, and characters the platform rejects in file names
                // are replaced with underscores before the name is used.
                var fileName = $"Storage diagnostics - {DateTime.Now:yyyy-MM-dd HH-mm-ss}.csv";
                foreach (char c in Path.GetInvalidFileNameChars ()) {
                    fileName = fileName.Replace (c, '_');
                }

                // The report record is marked exported as CSV; its name is the file name without
                // the ".csv" extension.
                var outputFile = new report {
                    name = Path.GetFileNameWithoutExtension (fileName),
                    path = fileName,
                    exported = true,
                    format = reportFileFormat.csv
                };

                // The record returned by CreateAsync is used, not the local one, because its
                // object path locates the stream to write.
                outputFile = await this.requestService.CreateAsync<report> (GraphPath.Reports, outputFile);

                using var stream = await requestService.GetStreamAsync (
                    outputFile.GetObjectPath (), false);

                try {
                    // Dapper returns dynamic rows; Take(maxRows) caps how many of them are written
                    // to the file.
                    var data = await connection.QueryAsync (command.Statement, null, null, timeout);
                    await this.SaveStreamAsync (data.Take(maxRows), stream.Content, command.Columns);
                } catch (Exception e) {
                    // On failure the file gets a single Message row, so the report explains what
                    // went wrong, and the exception is rethrown so the task logs it.
                    dynamic errorRow = new ExpandoObject ();
                    errorRow.Message = e.Message;

                    await this.SaveStreamAsync (new object[] { errorRow }, stream.Content, new[] { "Message" });
                    throw;
                }
            } else {
                // Without output collection the statement is only executed and its result is
                // discarded.
                await connection.ExecuteAsync (command.Statement, null, null, timeout);
            }
        }

        /// <summary>
        /// Checks run in order: the TOPSIZE prefix, then the exact shortcut names, then the TOP
        /// rule for SELECTs. For example, "select * from t" is rejected, while "SELECT TOP 10 *
        /// FROM t" and "select top(5) ..." pass unchanged with no column labels.
        /// </summary>
        private Command ProcessCommand (string command)
        {
            // Trimming first means whitespace-only input counts as empty and is rejected.
            command = command.Trim ();
            if (String.IsNullOrEmpty (command)) {
                throw new BadRequestException (Errors.Storage_InvalidDiagnosticsCommand);
            }

            if (command.StartsWith ("TOPSIZE", StringComparison.OrdinalIgnoreCase)) {
                return this.GetTopSizeCommand (command);
            }

            var topSqlCommand = this.GetTopResourceCommand (command);
            if (topSqlCommand != null) {
                return topSqlCommand;
            }

            if (command.StartsWith ("select ", StringComparison.OrdinalIgnoreCase)) {
                var extraSelect = command.Substring ("select".Length).Trim ();
                if (!extraSelect.StartsWith ("top ", StringComparison.OrdinalIgnoreCase)
                    && !extraSelect.StartsWith ("top(", StringComparison.OrdinalIgnoreCase)) {
                    throw new BadRequestException (Errors.Storage_DiagnosticsSelectNoTop);
                }
            }

            return new Command {
                Statement = command
            };
        }

        /// <summary>
        /// Matches the whole command case-insensitively, so "topcpu" sorts by total_cpu_time. Any
        /// other text returns null, and ProcessCommand goes on to its remaining checks.
        /// </summary>
        private Command GetTopResourceCommand (string command)
        {
            string orderBy = null;

            if (string.Equals (command, "TOPEXEC", StringComparison.OrdinalIgnoreCase)) {
                orderBy = "execution_count";
            } else if (string.Equals (command, "TOPCPU", StringComparison.OrdinalIgnoreCase)) {
                orderBy = "total_cpu_time";
            } else if (string.Equals (command, "TOPREADS", StringComparison.OrdinalIgnoreCase)) {
                orderBy = "total_logical_reads";
            } else if (string.Equals (command, "TOPWRITES", StringComparison.OrdinalIgnoreCase)) {
                orderBy = "total_logical_writes";
            } else {
                return null;
            }

            // Reads the plan cache views. The statement offsets are byte positions into nvarchar
            // text, hence the division by 2 and the +1 for SUBSTRING, and an end offset of -1
            // means the end of the batch. Time values are divided by 1000 to turn microseconds
            // into milliseconds.
            var select = $@"SELECT TOP {defaultTopRowCount} SUBSTRING(st.text, (qs.statement_start_offset / 2) + 1, ((CASE statement_end_offset WHEN - 1 THEN DATALENGTH(st.text) ELSE qs.statement_end_offset END - qs.statement_start_offset) / 2) +1) as command,
                execution_count,
                total_cpu_time = total_worker_time / 1000, 
                avg_cpu_time = (total_worker_time / execution_count) / 1000,
                total_time_elapsed = total_elapsed_time / 1000 , 
                avg_time_elapsed = (total_elapsed_time / execution_count) / 1000, 
                avg_physical_reads = total_physical_reads / execution_count,
                avg_logical_reads = total_logical_reads / execution_count,
                last_execution_time,
                query_plan
            FROM sys.dm_exec_query_stats qs
            CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) st
            CROSS APPLY sys.dm_exec_query_plan(qs.plan_handle) qp
            WHERE st.text NOT LIKE 'SELECT TOP 50 SUBSTRING(st.text,%'";

            // The labels become the CSV header and follow the order of the ten selected columns.
            return new Command {
                Statement = select + " ORDER BY " + orderBy + " DESC",
                Columns = new [] {
                    "Command", "ExecutionCount",
                    "TotalCpuTime", "AvgCpuTime",
                    "TotalTimeElapsed", "AvgTimeElapsed",
                    "AvgPhysReads", "AvgLogicalReads",
                    "LastExecutionTime", "Plan"
                }
            };
        }

        /// <summary>
        /// Expects "TOPSIZE &lt;type&gt;", for example "TOPSIZE user", and lists the rows of that
        /// type's table with the largest total text size.
        /// </summary>
        private Command GetTopSizeCommand (string command)
        {
            string className = command.Substring ("TOPSIZE".Length).Trim ();
            if (className.Length == 0) {
                throw new BadRequestException (Errors.Storage_DiagnosticsCommandWrongSyntax);
            }

            var entitySchemaType = this.schema.GetEntityType (className);
            if (entitySchemaType == null) {
                throw new BadRequestException (Errors.Storage_DiagnosticsWrongType);
            }

            // The default storage schema is tried first, then the "history" schema; the type is
            // rejected if neither exists.
            var es = this.schemaRegistry.GetSchema (entitySchemaType, null);

            if (es == null) {
                es = this.schemaRegistry.GetSchema (entitySchemaType, "history");
            }

            if (es == null) {
                throw new BadRequestException (Errors.Storage_DiagnosticsWrongType);
            }

            var excluded = new HashSet<string> { "nTSecurityDescriptor" };

            // Only plain column properties stored as text and not encrypted are measured.
            var stringItems = es.GetProps ()
                .Where (item => (item.Value.Type & PropertyType.Column) != 0 && item.Value.IsTextColumn &&
                    (item.Value.Type & PropertyType.Encrypted) == 0);
            var items = stringItems
                .Where (item => !excluded.Contains (item.Value.Name));

            var selectNamesFullNamesList = items
                .Select (item => "[" + item.Value.ShortColumn + "]");

            // The header starts with rowSize, followed by the property names in the same order as
            // the selected columns.
            var columns = new List<string> { "rowSize" };
            columns.AddRange (items.Select (a => a.Value.Name));

            // Sums DATALENGTH over every text column in stringItems and counts a NULL as 1 byte.
            // For example, an nvarchar value 'abc' (6 bytes) plus a NULL gives a rowsize of 7.
            var sumValues = $"({String.Join ("+", stringItems.Select (a => "isnull(datalength([" + a.Value.ShortColumn + "]), 1)"))}) as rowsize";

            var select = $"select top {defaultTopRowCount} {sumValues}, {string.Join (",", selectNamesFullNamesList)} from {es.TableName}";

            // When the table's entity type differs from the requested type, the rows are narrowed
            // to the requested type through the objectType column, if the schema has one.
            if (entitySchemaType.FullTypeName () != es.EntityTypeName) {
                var objTypeProp = es.GetProperty ("objectType");
                if (!String.IsNullOrEmpty (objTypeProp?.FullColumn)) {
                    select += $" where {objTypeProp?.FullColumn} = '{entitySchemaType.FullTypeName ()}'";
                }
            }

            select += " order by rowsize desc";

            return new Command {
                Statement = select,
                Columns = columns.ToArray ()
            };
        }

        private bool IsBusy () => this.locker.CurrentCount == 0;

        /// <summary>
        /// Header labels are added to an ExpandoObject, and TryAdd keeps the first of any duplicate
        /// names. Any write error is logged and swallowed, so callers never see it. Disposing the
        /// StreamWriter also closes the given stream.
        /// </summary>
        public async Task SaveStreamAsync (IEnumerable<object> rows, Stream stream, string[] columns)
        {
            try {
                using var streamWriter = new StreamWriter (stream, Encoding.UTF8);
                using var csvWriter = new CsvWriter (streamWriter, System.Globalization.CultureInfo.InvariantCulture);

                if (columns?.Any () == true) {
                    dynamic header = new ExpandoObject ();
                    columns.ForEach (c => {
                        ((IDictionary<string, object>)header).TryAdd(c, c);
                    });

                    csvWriter.WriteDynamicHeader (header);
                    await csvWriter.NextRecordAsync ();
                }

                await csvWriter.WriteRecordsAsync (rows);
            } catch (Exception e) {
                this.logger.Error ($"Failed to write diag stream", e);
            }
        }

        /// <summary>
        /// The folder comes from the service settings' folderPath and defaults to "logs".
        /// Environment variables are expanded, and a relative path is resolved against the
        /// executing assembly's directory. The folder is created, and the file name gets the tick
        /// count, which CreateUniqueFilePath turns into a unique path.
        /// </summary>
        private async Task<string> GetStreamPathAsync ()
        {
            var folderPath = (await this.requestService.TryGetAsync (
                    GraphPath.Build (new[] { GraphPath.ServiceSettings, "5BA1BB6E-8147-40B7-BF9D-01B5B70CEF4D" })))
                .Get<string> ("folderPath", null) ?? "logs";

            folderPath = Environment.ExpandEnvironmentVariables (folderPath) ?? "";
            if (!Path.IsPathRooted (folderPath)) {
                folderPath = Path.Combine (Path.GetDirectoryName (Assembly.GetExecutingAssembly ()!.Location)!, folderPath);
            }

            this.fileSystemService.CreateFolder (folderPath, true);

            var fileName = $"{LoggerSettings.DefaultFileName}diag_{Environment.TickCount64}.log";
            var filePath = Path.Combine (folderPath, fileName);
            filePath = this.fileSystemService.CreateUniqueFilePath (filePath);

            return filePath;
        }
    }
}

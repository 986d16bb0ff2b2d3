using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using Cyverex.PolicyManager.Common;
using Xunit;

namespace Cyverex.PolicyManager.Tests
{
    /// <summary>
    /// The service's DbManager called in this process: it makes its databases beside the program's assembly in the
    /// tests' output folder.
    /// </summary>
    // one service at a time: they share the machine's log file and data folder
    [Collection("policy manager service")]
    public class DatabaseEdgeCaseTests
    {
        [Fact]
        public void A_change_record_keeps_an_IPv4_mapped_initiator_address()
        {
            var stored = OnOwnThread(() =>
            {
                var db = GetDbManager();
                var id = db.AddChangeHistory(new ChangesRecord
                {
                    RuleId = Guid.NewGuid().ToString(),
                    ObjectId = Guid.NewGuid().ToString(),
                    Initiator = "admin",
                    InitiatIp = "::ffff:10.1.2.3",
                    ModifiedAt = DateTime.Now
                });
                return id.HasValue ? db.GetChangeHistoryById(id.Value) : null;
            });

            Assert.NotNull(stored);
            Assert.Equal("::ffff:10.1.2.3", stored.InitiatIp);
        }

        private static DbManager GetDbManager()
        {
            // the runner loads System.Data.SQLite from a shadow copy, where Mono looks for its native engine
            var loaded = Path.GetDirectoryName(typeof(SQLiteConnection).Assembly.Location);
            var built = Path.GetDirectoryName(new Uri(typeof(DatabaseEdgeCaseTests).Assembly.CodeBase).LocalPath);
            if (loaded != built)
            {
                File.Copy(Path.Combine(built, "SQLite.Interop.dll"), Path.Combine(loaded, "SQLite.Interop.dll"), true);
            }
            return DbManager.GetDbManager();
        }

        // a thread of its own, without the runner's context: an ambient transaction there would enlist every connection
        private static T OnOwnThread<T>(Func<T> call)
        {
            var result = default(T);
            Exception error = null;
            Thread thread;
            using (ExecutionContext.SuppressFlow())
            {
                thread = new Thread(() => { try { result = call(); } catch (Exception e) { error = e; } });
                thread.Start();
            }
            thread.Join();
            if (error != null)
                throw error;
            return result;
        }
    }
}

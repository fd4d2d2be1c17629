/*
 * Tests TaskCenterDB against a new database made in a temp app-data folder for each test. The
 * tests cover adding and reading a task by id, rewriting content and status, and failing every
 * unfinished task. NewTask is shared with TaskManagerTests to seed the database before a manager
 * is built.
 */
using Brireria.Core.TaskCenter;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.TaskCenter
{
    [Collection(LocalDbCollection.Name)]
    public class TaskCenterDBTests : IDisposable
    {
        private readonly TempAppData _appData = new();

        public TaskCenterDBTests()
        {
            TempAppData.NewDbAtVersion11(_appData);
        }

        public void Dispose() => _appData.Dispose();

        /// <summary>
        /// Content, device serial and device name all embed the id, so tasks read back can be told
        /// apart; every task gets the same fixed time.
        /// </summary>
        internal static CustomTask NewTask(string id, TaskType type, CustomTaskStatus status, string batchId = "", string name = "Morning") => new()
        {
            TaskId = id,
            TaskType = type,
            TaskContent = "{\"id\":\"" + id + "\"}",
            DeviceSn = "SN-" + id,
            DeviceName = "Screen " + id,
            TaskName = name,
            TaskTime = new DateTime(2024, 5, 6, 7, 8, 9),
            TaskStatus = status,
            BatchId = batchId
        };

        [Fact]
        public void AQueuedTaskIsPersistedAndReadBackById()
        {
            var db = new TaskCenterDB();
            var task = NewTask("t1", TaskType.Program, CustomTaskStatus.Pending, "b1");

            Assert.True(db.AddTask(task));

            // Looks up by TaskId; an unknown id gives null rather than an exception.
            var read = db.QueryTaskByGuid("t1");
            Assert.Equal((task.TaskType, task.TaskContent, task.DeviceSn, task.DeviceName, task.TaskName, task.TaskTime, task.TaskStatus, task.BatchId),
                (read.TaskType, read.TaskContent, read.DeviceSn, read.DeviceName, read.TaskName, read.TaskTime, read.TaskStatus, read.BatchId));
            Assert.Null(db.QueryTaskByGuid("missing"));
        }

        [Fact]
        public void StatusUpdatesKeepContentThatWasRewrittenById()
        {
            var db = new TaskCenterDB();
            var task = NewTask("t1", TaskType.Download, CustomTaskStatus.Running);
            db.AddTask(task);

            // Only the database row is rewritten; the task object still holds its original
            // content.
            Assert.True(db.ModifyTaskContentByID("t1", "{\"fileName\":\"log.zip\"}"));
            task.UpdateStatusProgress(CustomTaskStatus.Failed, 40, "timeout");
            // ModifyTask stores status, progress and failure reason, yet the rewritten content
            // survives, so content is not written by this call.
            Assert.True(db.ModifyTask(task));

            var read = db.QueryTaskByGuid("t1");
            Assert.Equal(("{\"fileName\":\"log.zip\"}", CustomTaskStatus.Failed, 40, "timeout"),
                (read.TaskContent, read.TaskStatus, read.Progress, read.TaskFailedReason));
            // A task that was never added is not inserted, and ModifyTask returns false.
            Assert.False(db.ModifyTask(NewTask("missing", TaskType.Program, CustomTaskStatus.Failed)));
        }

        [Fact]
        public void UnfinishedTasksBecomeFailedAndTheFlagSaysWhetherAnyDid()
        {
            var db = new TaskCenterDB();
            db.AddTask(NewTask("pending", TaskType.Program, CustomTaskStatus.Pending));
            db.AddTask(NewTask("transfer", TaskType.Schedule, CustomTaskStatus.TransferingFile));
            db.AddTask(NewTask("done", TaskType.Program, CustomTaskStatus.Completed));
            db.AddTask(NewTask("failed", TaskType.Download, CustomTaskStatus.Failed));

            bool changed = false;
            // Pending and TransferingFile become Failed, Completed is left alone, and an already
            // Failed task stays Failed.
            Assert.True(db.UpdateNonCompletedTasksToFailed(ref changed));
            Assert.True(changed);
            Assert.Equal(new[] { CustomTaskStatus.Failed, CustomTaskStatus.Failed, CustomTaskStatus.Completed, CustomTaskStatus.Failed },
                new[] { "pending", "transfer", "done", "failed" }.Select(id => db.QueryTaskByGuid(id).TaskStatus));

            // Nothing unfinished is left, so the call still returns true but clears the flag.
            Assert.True(db.UpdateNonCompletedTasksToFailed(ref changed));
            Assert.False(changed);
        }
    }
}

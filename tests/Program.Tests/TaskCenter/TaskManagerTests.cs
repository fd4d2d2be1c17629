/*
 * Tests the task managers on a database built for each test. The tests cover what a new manager
 * lists and fails, removing a task, cancelling one, and which batch group progress follows. Tasks
 * are seeded with TaskCenterDBTests.NewTask before a manager is made, since the first test checks
 * what a new manager does with the tasks it finds. Every manager built here is shut down in
 * Dispose before the temp folder is removed.
 */
using System.Reflection;
using Brireria.Core.TaskCenter;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.TaskCenter
{
    /// <summary>
    /// Queuing, running, retrying and the status/progress messages go through
    /// TaskAsyncHelper.ToUiDispatcher / MessageCenter.Publish with a DispatcherPriority, which
    /// loads WPF (WindowsBase) and cannot run here; these tests cover the manager's paths that
    /// stay off WPF.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class TaskManagerTests : IDisposable
    {
        private readonly TempAppData _appData = new();
        /// <summary>
        /// Each manager created is added here so Dispose can shut it down.
        /// </summary>
        private readonly List<AbstractTaskManager> _managers = new();

        public TaskManagerTests()
        {
            TempAppData.NewDbAtVersion11(_appData);
        }

        public void Dispose()
        {
            _managers.ForEach(m => m.Shutdown());
            _appData.Dispose();
        }

        /// <summary>
        /// The tip is recorded instead of saved: SharePreference.SetValue saves through a
        /// WPF-typed helper.
        /// </summary>
        private sealed class TestTaskManager : AbstractTaskManager
        {
            /// <summary>
            /// Tip types, in the order the manager asked to save them.
            /// </summary>
            public List<TaskCenterTipType> Tips { get; } = new();

            protected override void SaveTaskCenterTipConfig(TaskCenterTipType tipType) => Tips.Add(tipType);
        }

        /// <summary>
        /// Build managers through this rather than with new, so each is shut down after the test.
        /// </summary>
        private TestTaskManager NewManager()
        {
            var manager = new TestTaskManager();
            _managers.Add(manager);
            return manager;
        }

        [Fact]
        public void AtStartUnfinishedTasksAreFailedAndAllButDownloadsAreListed()
        {
            var db = new TaskCenterDB();
            // Running is unfinished, so the new manager is expected to fail it.
            db.AddTask(TaskCenterDBTests.NewTask("running", TaskType.Program, CustomTaskStatus.Running));
            db.AddTask(TaskCenterDBTests.NewTask("done", TaskType.Schedule, CustomTaskStatus.Completed));
            // SysLog belongs to the download center: it is failed in the database but not listed
            // by this manager.
            db.AddTask(TaskCenterDBTests.NewTask("log", TaskType.SysLog, CustomTaskStatus.Pending));

            var manager = NewManager();

            var listed = manager.GetAllTasks().OrderBy(t => t.TaskId).ToList();
            Assert.Equal(new[] { ("done", CustomTaskStatus.Completed), ("running", CustomTaskStatus.Failed) },
                listed.Select(t => (t.TaskId, t.TaskStatus)));
            Assert.Equal(CustomTaskStatus.Failed, db.QueryTaskByGuid("log").TaskStatus);
            // A single UnRead_Failed tip is recorded for the tasks failed at start.
            Assert.Equal(new[] { TaskCenterTipType.UnRead_Failed }, manager.Tips);

            // A second manager finds nothing unfinished, so it records no tip.
            Assert.Empty(NewManager().Tips);
        }

        [Fact]
        public void TheDownloadCenterListsTheStoredDownloadsOnly()
        {
            var db = new TaskCenterDB();
            db.AddTask(TaskCenterDBTests.NewTask("program", TaskType.Program, CustomTaskStatus.Completed));
            db.AddTask(TaskCenterDBTests.NewTask("log", TaskType.SysLog, CustomTaskStatus.Failed));
            db.AddTask(TaskCenterDBTests.NewTask("4g", TaskType.DynamicTime, CustomTaskStatus.Completed));

            // a download center of its own, as GetInstance builds it, on this test's database
            var downloads = (DownloadTaskManager)Activator.CreateInstance(typeof(DownloadTaskManager), nonPublic: true)!;
            _managers.Add(downloads);

            // Only the SysLog and DynamicTime tasks are listed; the Program task is left out.
            Assert.Equal(new[] { "4g", "log" }, downloads.GetAllTasks().Select(t => t.TaskId).OrderBy(id => id));
        }

        [Fact]
        public void RemoveTaskDropsItFromTheListAndTheDatabase()
        {
            var db = new TaskCenterDB();
            db.AddTask(TaskCenterDBTests.NewTask("a", TaskType.Program, CustomTaskStatus.Failed));
            db.AddTask(TaskCenterDBTests.NewTask("b", TaskType.Program, CustomTaskStatus.Completed));
            var manager = NewManager();

            Assert.True(manager.RemoveTask(manager.GetAllTasks().Single(t => t.TaskId == "a")));

            Assert.Equal("b", Assert.Single(manager.GetAllTasks()).TaskId);
            // The removal reaches the database, while the other task stays.
            Assert.Null(db.QueryTaskByGuid("a"));
            Assert.NotNull(db.QueryTaskByGuid("b"));
        }

        [Fact]
        public void CancellingARunningTaskOnlyCancelsItsTokenAndLeavesTheStatusToTheExecutor()
        {
            var db = new TaskCenterDB();
            db.AddTask(TaskCenterDBTests.NewTask("a", TaskType.Program, CustomTaskStatus.Completed));
            var manager = NewManager();
            var task = manager.GetAllTasks().Single();
            // This update is written to the database, as the stored row checked below shows.
            manager.UpdateTaskStatusProgress(task, CustomTaskStatus.TransferingFile, 55);
            task.IsExecuting = true;

            manager.CancelTask(task);

            Assert.True(task.Cts.IsCancellationRequested);
            // Neither the task nor its stored row changes status after the cancel.
            Assert.Equal((CustomTaskStatus.TransferingFile, 55), (task.TaskStatus, task.Progress));
            var stored = db.QueryTaskByGuid("a");
            Assert.Equal((CustomTaskStatus.TransferingFile, 55), (stored.TaskStatus, stored.Progress));
        }

        [Fact]
        public void GroupProgressFollowsTheBatchWithTheNewestTask()
        {
            // GetRecentBatchTasks is private; the method that publishes the group progress
            // dispatches through WPF, so the batch choice is checked on its own.
            var method = typeof(AbstractTaskManager).GetMethod("GetRecentBatchTasks", BindingFlags.NonPublic | BindingFlags.Instance)!;
            var manager = NewManager();
            // Every task is dated on the same hour of one day, so the minute alone orders them.
            TaskMetadata Task(string id, string batch, int minute) =>
                new(TaskCenterDBTests.NewTask(id, TaskType.Schedule, CustomTaskStatus.Running, batch)) { TaskTime = new DateTime(2024, 1, 1, 8, minute, 0) };
            // b1's newest task is at minute 9 and b2's at minute 5; the unbatched task at minute 7
            // falls between them.
            var tasks = new List<TaskMetadata> { Task("old1", "b1", 0), Task("new1", "b2", 5), Task("old2", "b1", 9), Task("none", "", 7), Task("new2", "b2", 1) };

            var recent = (List<TaskMetadata>)method.Invoke(manager, new object[] { tasks })!;

            // b1 holds the newest batched task, so its tasks are returned in list order.
            Assert.Equal(new[] { "old1", "old2" }, recent.Select(t => t.TaskId));
            // A b2 task at minute 30 is now the newest, which moves the group to b2.
            tasks.Add(Task("retried", "b2", 30));
            recent = (List<TaskMetadata>)method.Invoke(manager, new object[] { tasks })!;
            Assert.Equal(new[] { "new1", "new2", "retried" }, recent.Select(t => t.TaskId));
        }
    }
}

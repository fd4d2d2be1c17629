using Brireria.Core.TaskCenter;
using Brireria.UI.TaskCenter.ViewModel;
using Program.Tests.TaskCenter;
using Xunit;

namespace Program.Tests.UITaskCenter
{
    /// <summary>
    /// The task center view model builds its tabs as WPF collection views, and its commands (delete,
    /// cancel with a confirm dialog, retry, bulk actions) select tasks from those views and reach
    /// the task manager through the UI dispatcher, so none of them runs here; the Running tab's
    /// filter is the view model's own and is checked on the tasks the manager holds.
    /// </summary>
    public class TaskCenterTabTests
    {
        [Fact]
        public void ATaskShowsOnTheRunningTabFromQueueToLastStageAndLeavesItWhenItEnds()
        {
            var task = new TaskMetadata(TaskCenterDBTests.NewTask("t1", TaskType.Program, CustomTaskStatus.Pending));
            var running = new[]
            {
                CustomTaskStatus.Pending, CustomTaskStatus.Running, CustomTaskStatus.TranscodingProgram, CustomTaskStatus.UploadFile,
                CustomTaskStatus.TransferingFile, CustomTaskStatus.CommandSent, CustomTaskStatus.WaitingConfirm, CustomTaskStatus.Downloading,
            };

            foreach (var status in running)
            {
                task.UpdateStatusProgress(status, 40);
                Assert.True(TaskCenterViewModel.IsRunningTask(task), status.ToString());
            }

            foreach (var status in new[] { CustomTaskStatus.Completed, CustomTaskStatus.Failed })
            {
                task.UpdateStatusProgress(status, 100);
                Assert.False(TaskCenterViewModel.IsRunningTask(task), status.ToString());
            }

            Assert.False(TaskCenterViewModel.IsRunningTask("not a task"));
        }
    }
}

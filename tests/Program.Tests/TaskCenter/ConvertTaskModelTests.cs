/*
 * Checks ConvertTaskModel in both directions: a task becomes an entity with its status stored as
 * an int, then turns back into a task. A null input gives an empty object rather than an
 * exception.
 */
using Brireria.Core.TaskCenter;
using Xunit;

namespace Program.Tests.TaskCenter
{
    public class ConvertTaskModelTests
    {
        [Fact]
        public void TaskAndEntityMapBothWaysWithStatusStoredAsItsNumber()
        {
            var task = new CustomTask
            {
                TaskId = "t1",
                TaskType = TaskType.Schedule,
                TaskContent = "{\"name\":\"s\"}",
                DeviceSn = "SN1",
                DeviceName = "Lobby",
                TaskName = "Morning",
                TaskTime = new DateTime(2024, 5, 6, 7, 8, 9),
                TaskStatus = CustomTaskStatus.Succeeded,
                TaskFailedReason = "none",
                Progress = 40,
                BatchId = "b1"
            };

            // Succeeded is stored as the number of Completed, so both statuses map to one stored
            // value.
            var entity = ConvertTaskModel.ToTaskEntity(task);
            Assert.Equal(("t1", TaskType.Schedule, (int)CustomTaskStatus.Completed, 40, "b1"),
                (entity.Uuid, entity.TaskType, entity.TaskStatus, entity.TaskProgress, entity.BatchId));

            // Every field survives the round trip except the status, which comes back as
            // Completed.
            var back = ConvertTaskModel.ToTaskModel(entity);
            Assert.Equal(
                (task.TaskId, task.TaskType, task.TaskContent, task.DeviceSn, task.DeviceName, task.TaskName, task.TaskTime, CustomTaskStatus.Completed, task.TaskFailedReason, task.Progress, task.BatchId),
                (back.TaskId, back.TaskType, back.TaskContent, back.DeviceSn, back.DeviceName, back.TaskName, back.TaskTime, back.TaskStatus, back.TaskFailedReason, back.Progress, back.BatchId));

            Assert.Null(ConvertTaskModel.ToTaskModel(null).TaskId);
            Assert.Null(ConvertTaskModel.ToTaskEntity(null).Uuid);
        }
    }
}

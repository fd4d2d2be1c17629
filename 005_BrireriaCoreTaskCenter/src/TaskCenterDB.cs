/*
 * Reads and writes taskcenter rows for the task managers, converting between CustomTask and
 * TaskCenterEntity through ConvertTaskModel. Inserts and deletes go through the base data-access
 * methods. The two updates are raw SQL, and each touches only its own columns plus UpdateTime, so
 * a status write and a content write don't overwrite each other. Queries return TaskMetadata, so a
 * manager can add them straight to its list. The cleanup method turns every row that is neither
 * Completed nor Failed into Failed.
 */
using System.Linq.Expressions;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Utils.Models;
using Brireria.Core.TaskCenter.Models.Entity;

namespace Brireria.Core.TaskCenter
{
    /// <summary>
    /// 任务中心数据库访问（taskcenter 表）
    /// </summary>
    public class TaskCenterDB : DataAccessBase<TaskCenterEntity>
    {
        public static TaskCenterDB Instance => NormalSingleton<TaskCenterDB>.Instance;

        public bool AddTask(CustomTask task)
        {
            // Reports success when Insert returns a non-null result.
            return Insert(ConvertTaskModel.ToTaskEntity(task)) != null;
        }

        public bool DeleteTask(CustomTask task)
        {
            var taskId = task.TaskId;
            // The predicate compares Uuid with the captured id, and Delete's result is returned
            // unchanged.
            return Delete(r => r.Uuid == taskId);
        }

        /// <summary>
        /// Writes status, progress and failure reason only, so content written through
        /// ModifyTaskContentByID is kept.
        /// </summary>
        public bool ModifyTask(CustomTask task)
        {
            // Returns true only if at least one row has this uuid. An id with no row affects 0
            // rows and gives false.
            return ExecuteWriteSql(
                "UPDATE taskcenter SET TaskStatus = @TaskStatus, TaskProgress = @TaskProgress, TaskFailedReason = @TaskFailedReason, UpdateTime = @UpdateTime WHERE uuid = @Uuid;",
                new { TaskStatus = (int)task.TaskStatus, TaskProgress = task.Progress, task.TaskFailedReason, UpdateTime = DateTime.Now, Uuid = task.TaskId }) > 0;
        }

        public bool ModifyTaskContentByID(string taskId, string taskContent)
        {
            // Same rule as ModifyTask: an id with no row affects 0 rows and gives false.
            return ExecuteWriteSql(
                "UPDATE taskcenter SET TaskContent = @TaskContent, UpdateTime = @UpdateTime WHERE uuid = @Uuid;",
                new { TaskContent = taskContent, UpdateTime = DateTime.Now, Uuid = taskId }) > 0;
        }

        /// <returns>没有该任务时为 null</returns>
        public CustomTask QueryTaskByGuid(string taskId)
        {
            var entity = SelectByPrimaryKey(taskId);
            return entity == null ? null : ConvertTaskModel.ToTaskModel(entity);
        }

        public List<TaskMetadata> QueryTaskMetas(Expression<Func<TaskCenterEntity, bool>> predicate)
        {
            // Each entity becomes a CustomTask wrapped in a new TaskMetadata, so every returned
            // entry has IsExecuting false and its own fresh cancellation source.
            return Select(predicate).Select(r => new TaskMetadata(ConvertTaskModel.ToTaskModel(r))).ToList();
        }

        public int CountTasks(Expression<Func<TaskCenterEntity, bool>> predicate)
        {
            return Count(predicate);
        }

        /// <summary>
        /// 把未结束（非成功、非失败）的任务改为失败
        /// </summary>
        /// <param name="hasNonCompletedNeedUpdate">有任务被改为失败时为 true</param>
        /// <returns>是否成功</returns>
        public bool UpdateNonCompletedTasksToFailed(ref bool hasNonCompletedNeedUpdate)
        {
            // Statuses are compared as the stored integers 2 and 3. Aliases such as Success or
            // Error have these same values.
            int completed = (int)CustomTaskStatus.Completed;
            int failed = (int)CustomTaskStatus.Failed;
            // Counting first lets the common case, with nothing left unfinished, return success
            // without any write.
            int count = Count(r => r.TaskStatus != completed && r.TaskStatus != failed);
            if (count == 0)
            {
                hasNonCompletedNeedUpdate = false;
                return true;
            }

            // A Pending (0) or Running (1) row becomes 3, for example. Completed and Failed rows
            // are untouched, and progress and failure reason keep their old values.
            int changed = ExecuteWriteSql(
                "UPDATE taskcenter SET TaskStatus = @Failed, UpdateTime = @UpdateTime WHERE TaskStatus <> @Completed AND TaskStatus <> @Failed;",
                new { Failed = failed, Completed = completed, UpdateTime = DateTime.Now });
            hasNonCompletedNeedUpdate = changed > 0;
            // If the count found rows but the update changed none, both the flag and the result
            // are false.
            return changed > 0;
        }
    }
}

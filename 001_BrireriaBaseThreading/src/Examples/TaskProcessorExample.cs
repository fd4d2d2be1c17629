/*
 * Three static async demos that each build a TaskProcessor from options, subscribe to its events,
 * call Start, enqueue async delegates at chosen priorities, then await StopAsync with
 * waitForCompletion set to true. The using declarations dispose each processor when its method
 * returns, after StopAsync has been awaited. BasicUsage also passes a state value, cancels a task
 * by the Guid that Enqueue returned, and prints the counters; the other two submit tasks in loops.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Base.Threading.Examples;

/// <summary>
/// TaskProcessor 使用示例
/// </summary>
public static class TaskProcessorExample
{
    /// <summary>
    /// 基本用法示例
    /// </summary>
    public static async Task BasicUsage()
    {
        // 创建任务处理器
        var options = new TaskProcessorOptions
        {
            WorkerCount = 4,
            BoundedCapacity = 1000,
            DropNewestWhenFull = false
        };
        
        using var processor = new TaskProcessor(options, "DemoProcessor");
        
        // 订阅事件
        processor.TaskCompleted += (s, e) => 
            Console.WriteLine($"任务 {e.TaskId} 完成");
        
        processor.TaskFailed += (s, e) => 
            Console.WriteLine($"任务 {e.TaskId} 失败: {e.Exception.Message}");
        
        // 启动处理器
        processor.Start();
        
        // 提交任务
        processor.Enqueue(async () =>
        {
            Console.WriteLine("执行普通任务...");
            await Task.Delay(100);
        });
        
        processor.Enqueue(async () =>
        {
            Console.WriteLine("执行高优先级任务...");
            await Task.Delay(50);
        }, TaskPriority.High);
        
        // This call uses the stateful overload, with T inferred as string; the Guid it returns is
        // kept so that TryCancel can target this one task.
        var taskToCancel = processor.Enqueue(async (string state) =>
        {
            Console.WriteLine($"执行带状态的任务，状态: {state}");
            await Task.Delay(100);
        }, "自定义状态", TaskPriority.Low);
        
        // 取消特定任务
        processor.TryCancel(taskToCancel);
        
        // 检查状态
        Console.WriteLine($"队列中任务数: {processor.QueuedCount}");
        // Both counts are read while the processor is started and may be working, so the printed
        // values can differ from run to run.
        Console.WriteLine($"运行中任务数: {processor.RunningCount}");
        
        // 优雅关闭
        await processor.StopAsync(waitForCompletion: true);
    }
    
    /// <summary>
    /// 批量任务处理示例
    /// </summary>
    public static async Task BatchProcessing()
    {
        var options = new TaskProcessorOptions
        {
            WorkerCount = Environment.ProcessorCount
        };
        
        using var processor = new TaskProcessor(options, "BatchProcessor");
        
        // The TaskCompleted handler updates this local, and Interlocked.Increment keeps the count
        // correct if handlers fire on several threads at once.
        var completedCount = 0;
        
        processor.TaskCompleted += (s, e) =>
        {
            Interlocked.Increment(ref completedCount);
        };
        
        processor.Start();
        
        // 批量提交任务
        for (var i = 0; i < 100; i++)
        {
            // Copying i gives each lambda its own value; a for loop shares one i across
            // iterations, so capturing it directly would show the value after the loop ended.
            var index = i;
            // i % 3 == 0 sends every third task in as High: indices 0, 3, …, 99 give 34 High and
            // 66 Normal.
            processor.Enqueue(async () =>
            {
                await Task.Delay(10); // 模拟工作
                Console.WriteLine($"任务 {index} 完成");
            }, i % 3 == 0 ? TaskPriority.High : TaskPriority.Normal);
        }
        
        // 等待所有任务完成
        await processor.StopAsync(waitForCompletion: true);
        
        // Printed after StopAsync returns, so it counts the TaskCompleted events raised by then.
        Console.WriteLine($"已完成 {completedCount} 个任务");
    }
    
    /// <summary>
    /// 并发测试
    /// </summary>
    public static async Task ConcurrencyTest()
    {
        Console.WriteLine("=== 并发测试开始 ===");
        
        // The loop below submits five 500 ms tasks to two workers; five is below BoundedCapacity
        // 10, so the queue limit is not reached.
        var options = new TaskProcessorOptions
        {
            WorkerCount = 2, // 2个工作线程
            BoundedCapacity = 10
        };
        
        using var processor = new TaskProcessor(options, "ConcurrencyTest");
        
        processor.TaskCompleted += (s, e) =>
        {
            // The N format prints the Guid as 32 hex digits without hyphens.
            Console.WriteLine($"[EVENT] 任务 {e.TaskId:N} 完成");
        };
        
        processor.Start();
        
        // 提交5个耗时任务
        for (var i = 0; i < 5; i++)
        {
            var taskNum = i + 1;
            // i < 2 makes tasks 1 and 2 High and tasks 3 to 5 Normal.
            processor.Enqueue(async () =>
            {
                Console.WriteLine($"[TASK {taskNum}] 开始执行");
                await Task.Delay(500); // 模拟耗时
                Console.WriteLine($"[TASK {taskNum}] 执行完成");
            }, i < 2 ? TaskPriority.High : TaskPriority.Normal);
        }
        
        Console.WriteLine($"任务已提交，等待完成...");
        
        // 等待所有任务完成
        await processor.StopAsync(waitForCompletion: true);
        
        Console.WriteLine("=== 并发测试结束 ===");
    }
}

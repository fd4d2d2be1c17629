namespace Nova.GrabText
{
    /// <summary>
    /// 截取事件阶段(grabtext --json-events 的 event 字段;非事件行为 Log)。
    /// </summary>
    public enum GrabTextPhase
    {
        Log,
        Ready,
        TaskStarted,
        PageProgress,
        TaskFinished,
        AllFinished,
    }
}

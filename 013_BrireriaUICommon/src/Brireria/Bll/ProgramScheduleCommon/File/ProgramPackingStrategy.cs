namespace Brireria.Bll.ProgramScheduleCommon.File
{
    /// <summary>
    /// 节目打包方式
    /// </summary>
    public enum ProgramPackingStrategy
    {
        /// <summary>加入导出目录里的包（保留已有的指令文件，包待后续导出补全）</summary>
        ToBeCompleted
    }
}

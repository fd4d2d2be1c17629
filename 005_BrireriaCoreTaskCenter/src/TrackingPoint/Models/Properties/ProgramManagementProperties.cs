/*
 * Holds the fields for program-management tracking events. The typed constructor stores the
 * operation and terminal enums as text through OperationTypeConverter. The caller sets the other
 * fields directly, and WithSolution sets the resolution pair and returns the same instance so it
 * can be chained.
 */
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;

namespace Brireria.Base.TrackingPoint.Models.Properties
{
    /// <summary>
    /// 节目管理埋点属性
    /// </summary>
    public class ProgramManagementProperties : BaseTrackingProperties
    {
        /// <summary>
        /// Leaves every field at its default, null strings and zero sizes, for object-initializer
        /// use.
        /// </summary>
        public ProgramManagementProperties()
        {
        }

        public ProgramManagementProperties(ProgramManagementOperationType operationType, Enums.TerminalType terminalType)
        {
            OperationType = OperationTypeConverter.ToOperationTypeString(operationType);
            TerminalType = OperationTypeConverter.ToTerminalTypeString(terminalType);
        }

        public string OperationType { get; set; }

        /// <summary>操作模块（改动范围）</summary>
        public string OperationModule { get; set; }

        public string TerminalType { get; set; }

        public string ScreenTerminal2 { get; set; }

        public string ProgramId { get; set; }

        public string ProgramName { get; set; }

        public string OperationResult { get; set; }

        /// <summary>失败原因；成功或无原因时为 "-1"</summary>
        public string Cause { get; set; }

        public int ResolutionWidth { get; set; }

        public int ResolutionHeight { get; set; }

        /// <summary>分辨率，高在前，如 1080*1920</summary>
        public string Solution { get; set; }

        /// <summary>分辨率来源，如 "自定义"、"指定终端"</summary>
        public string SolutionSizeType { get; set; }

        /// <summary>
        /// Sets both resolution fields together and returns this, so a call such as new
        /// ProgramManagementProperties(op, terminal).WithSolution(s, t) fits in one expression.
        /// </summary>
        public ProgramManagementProperties WithSolution(string solution, string solutionSizeType)
        {
            Solution = solution;
            SolutionSizeType = solutionSizeType;
            return this;
        }
    }
}

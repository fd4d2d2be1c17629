/*
 * Converts tracking enums to the strings sent in reports, and one string back to TerminalType.
 * Member names are used exactly as written, so renaming a member changes the reported value.
 */
using Brireria.Base.TrackingPoint.Models.Enums;

namespace Brireria.Base.TrackingPoint.Helper
{
    /// <summary>
    /// 埋点枚举与上报字符串的转换：上报值为枚举名称
    /// </summary>
    public static class OperationTypeConverter
    {
        public static string ToTerminalTypeString(TerminalType terminalType) => terminalType.ToString();

        /// <summary>
        /// 名称无法识别时为 Standard
        /// </summary>
        public static TerminalType ToTerminalType(string terminalType) =>
            Enum.TryParse(terminalType, out TerminalType result) ? result : TerminalType.Standard;

        /// <summary>
        /// For ProgramManagementOperationType, the reported text includes the Chinese member names
        /// as written.
        /// </summary>
        public static string ToOperationTypeString(ProgramManagementOperationType operationType) => operationType.ToString();

        public static string ToActionStateString(ActionState actionState) => actionState.ToString();

        public static string ToChangeRangeName(ChangeRange changeRange) => changeRange.ToString();

        /// <summary>
        /// 失败原因转为上报的原因：去掉首尾空白；没有原因时为 "-1"
        /// </summary>
        public static string MapReasonToCause(string reason) =>
            string.IsNullOrWhiteSpace(reason) ? "-1" : reason.Trim();
    }
}

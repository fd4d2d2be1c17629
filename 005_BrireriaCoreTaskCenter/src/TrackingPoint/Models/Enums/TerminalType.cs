/*
 * Terminal kinds for tracking; ProgramManagementProperties turns a member into its TerminalType
 * text through OperationTypeConverter.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：终端类型
    /// </summary>
    public enum TerminalType
    {
        Standard,
        P,
        PC,
        Windows,
        Capsule,
        DecodeBox,
        SendCard,
        ReceiveCard,
        SignalMachine,
        AdvertisingMachine,
        DeviceScreen,
        CloudEndpoint,
        LocalEndpoint
    }
}

/*
 * Holds the relative request path CBBSPECURL, used for exporting chip information.
 */
namespace brireria.Core.Program.Protocol
{
    public static class ProgramRequestUrl
    {
        public const string CBBSPECURL = "/Admin/ChipInfo/exportChipInfo";
    }

}

/*
 * JSON body of a web event report, parsed by AiAgentViewModel.OnReportEvent.
 */
using Newtonsoft.Json;

namespace Brireria.UI.Cloud.AIAgent.ViewModels
{
    public class ReportEventBody
    {
        [JsonProperty("operation_type_var")]
        public string? OperationTypeVar;

        [JsonProperty("time")]
        public string? Time;

        [JsonProperty("value")]
        public string? Value;
    }
}

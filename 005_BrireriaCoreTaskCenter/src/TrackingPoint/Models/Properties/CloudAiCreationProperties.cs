/*
 * Extra fields carried with an AI-creation tracking event: a program name and a free-form value.
 */
namespace Brireria.Base.TrackingPoint.Models.Properties
{
    /// <summary>
    /// AI 创作埋点属性
    /// </summary>
    public class CloudAiCreationProperties : BaseTrackingProperties
    {
        public string ProgramName { get; set; }

        public string Value { get; set; }
    }
}

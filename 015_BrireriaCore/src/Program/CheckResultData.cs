/*
 * Plain holder for one check result's tips text, regex text, image and text brush.
 */
using System.Windows.Media;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Brireria.Core.Program
{
    public class CheckResultData
    {
        public string TipsInfo { get; set; }
        public string RegexInfo { get; set; }

        public ImageSource IamgePath { get; set; }

        public SolidColorBrush TextColor { get; set; }
    }
}

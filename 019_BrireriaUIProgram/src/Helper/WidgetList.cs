/*
 * JSON drag payload with keys "widgets", "width" and "height", which TabItemDragHandler fills in
 * and serializes.
 */
using Brireria.Core.Program.Model.Data;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Brireria.UI.Program.Helper
{
	internal class WidgetList
	{
		[JsonProperty("widgets")]
		public List<WidgetData> WidgetDataList { get; set; }

		[JsonProperty("width")]
		public int Width { get; set; }

		[JsonProperty("height")]
		public int Height { get; set; }

		public WidgetList(List<WidgetData> widgetDatas)
		{
			WidgetDataList = widgetDatas;
		}
	}
}

/*
 * Supplies the drag-source side of GongSolutions drag-and-drop for widget items. CanStartDrag
 * decides which items may start a drag. StartDrag marks the pressed item checked and hands it to
 * one of two builders by item type; each builder packs WidgetData into a WidgetList, serializes it
 * to JSON and puts the string in the drag payload with a Move effect. ProgramWidth, ProgramHeight
 * and ProgramType feed the sizing, so they should be set before a drag begins. Every drag gets an
 * operation id that the later callbacks reuse only to tie their log lines together.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.AnalogClockMedia;
using Brireria.UI.Program.Models;
using GongSolutions.Wpf.DragDrop;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using WidgetMediaType = Brireria.UI.Program.Models.WidgetTabType;

namespace Brireria.UI.Program.Helper
{
	// 媒体拖拽控制
	public class TabItemDragHandler : GongSolutions.Wpf.DragDrop.IDragSource
	{
		/// <summary>
		/// Overwritten by each StartDrag, so the later callbacks log the id of the most recent drag
		/// started on this instance.
		/// </summary>
		private string _currentDragOpId = string.Empty;
		/// <summary>
		/// Static, so the counter is shared by all handler instances; Interlocked.Increment keeps
		/// ids distinct across them.
		/// </summary>
		private static long _dragSequence = 0;

		public TabItemDragHandler()
		{
		}


		/// <summary>
		/// 控件上播放类型
		/// </summary>
		public Core.Program.Model.Data.ProgramType ProgramType { get; set; }

		public void StartDrag(IDragInfo dragInfo)
		{
			try
			{
				// Example id: "drag-143005.123-7" for the seventh drag, started at 14:30:05.123.
				_currentDragOpId = $"drag-{DateTime.Now:HHmmss.fff}-{Interlocked.Increment(ref _dragSequence)}";
				// 关键观测点1：确认拖拽触发时机和源数据类型
				NLogHelper.LogInfo("[DragTrace] StartDrag begin, opId=" + _currentDragOpId);
				// On a non-widget or null source item it returns before Data or Effects are set.
				if (!(dragInfo.SourceItem is AbsDragWidgetItem sourceItem))
				{
					NLogHelper.LogWarn("[DragTrace] StartDrag sourceItem is null, opId=" + _currentDragOpId);
					return;
				}
				if (dragInfo.SourceCollection == null)
				{
					NLogHelper.LogWarn("[DragTrace] StartDrag sourceCollection is null, opId=" + _currentDragOpId);
					return;
				}
				// A media item that cannot go on screen stops here, before IsChecked is set, so it
				// never joins the checked selection.
				if (sourceItem is DragWidgetItem<WidgetMediaStore> item)
				{
					WidgetMediaStore? itemData = item.ItemData;
					if (itemData != null && !itemData.CanAddToScreen)
					{
						return;
					}
				}
				// Checking the pressed item first makes sure the IsChecked filter in
				// OnDragFileOver includes it.
				sourceItem.IsChecked = true;
				NLogHelper.LogInfo("[DragTrace] StartDrag sourceType=" + sourceItem.GetType().Name + ", opId=" + _currentDragOpId);
				// Any other AbsDragWidgetItem subtype is logged but gets no payload.
				if (sourceItem is DragWidgetItem<WidgetMediaStore> dragItem)
				{
					OnDragFileOver(dragInfo, dragItem);
				}
				else if (sourceItem is DragWidgetItem<DragItemData> dragItem2)
				{
					OnDragItemOver(dragInfo, dragItem2);
				}
				NLogHelper.LogInfo($"[DragTrace] StartDrag prepared effects={dragInfo.Effects}, hasData={dragInfo.Data != null}, opId={_currentDragOpId}");
			}
			catch (Exception ex)
			{
				// Exceptions are logged and swallowed, so a failed drag does not escape the drag
				// library's callback.
				NLogHelper.LogError(LogModuleType.Program, "MediumDropSource.StartDrag", ex);
			}
		}

		public int ProgramWidth;
		public int ProgramHeight;

		private void OnDragItemOver(IDragInfo dragInfo, DragWidgetItem<DragItemData> dragItem)
		{
			if (dragItem == null || dragItem.ItemData == null || !dragItem.ItemData.IsEnable)
			{
				return;
			}
			WidgetList dragItemList = new WidgetList(new List<WidgetData>());
			(int, int) properties = WidgetDataManager.Instance.GetWidgetWidthAndHeight(dragItem.ItemData.MediaType, this.ProgramWidth, this.ProgramHeight);
			dragItemList.Width = properties.Item1;
			dragItemList.Height = properties.Item2;
			// The shorter program side is passed in, e.g. 1080 for a 1920x1080 program.
			WidgetData? widgetData = WidgetDataManager.Instance.CreateWidgetData(dragItem, Math.Min(ProgramWidth, ProgramHeight), ProgramType, dragItemList.Height);
			if (widgetData == null)
			{
				return;
			}
			if (ProgramType.IsJtProgram() && dragItem.ItemData.MediaType == Core.Program.Models.Enums.MediaTypeEnum.AnalogClock)
			{
				// Paths are rewritten on the object CopyObject returns; if it or its AnalogClock
				// metadata is null, the unchanged widgetData is added instead.
				WidgetData? newWidgetData = iJsonConvert.CopyObject(widgetData);
				AnalogClock? analogClock = newWidgetData?.GetMetadata<AnalogClock>();
				if (newWidgetData != null && analogClock != null)
				{
					// Each hand and the background get BackgroundImgPath and a backslash in front,
					// e.g. "x.png" becomes BackgroundImgPath + "\x.png".
					analogClock.HourHand.Drawable = AnalogClock.BackgroundImgPath + "\\" + analogClock.HourHand.Drawable;
					analogClock.MinuteHand.Drawable = AnalogClock.BackgroundImgPath + "\\" + analogClock.MinuteHand.Drawable;
					analogClock.SecondHand.Drawable = AnalogClock.BackgroundImgPath + "\\" + analogClock.SecondHand.Drawable;
					analogClock.Background.Drawable = AnalogClock.BackgroundImgPath + "\\" + analogClock.Background.Drawable;
					dragItemList.WidgetDataList.Add(newWidgetData);
				}
				else
				{
					dragItemList.WidgetDataList.Add(widgetData);
				}
			}
			else
			{
				dragItemList.WidgetDataList.Add(widgetData);
			}
			if (dragItemList.WidgetDataList.Count == 0)
			{
				return;
			}
			string widgetDataJson = iJsonConvert.SerializeObject(dragItemList, Formatting.None);
			dragInfo.Data = widgetDataJson;
			dragInfo.DataObject = widgetDataJson;
			dragInfo.Effects = DragDropEffects.Move;
		}

		private void OnDragFileOver(IDragInfo dragInfo, DragWidgetItem<WidgetMediaStore> mediaItem)
		{
			if (dragInfo.SourceCollection == null)
			{
				return;
			}
			List<DragWidgetItem<WidgetMediaStore>> sourceMediaItems = new List<DragWidgetItem<WidgetMediaStore>>();
			// SourceCollection is non-generic; only DragWidgetItem<WidgetMediaStore> entries are
			// kept.
			foreach (object item in dragInfo.SourceCollection)
			{
				if (item is DragWidgetItem<WidgetMediaStore> dragItem)
				{
					sourceMediaItems.Add(dragItem);
				}
			}
			if (sourceMediaItems.Count == 0)
			{
				return;
			}
			List<DragWidgetItem<WidgetMediaStore>> checkedMediaItems = sourceMediaItems.Where(n => n.IsChecked).ToList();
			if (checkedMediaItems.Count == 0)
			{
				return;
			}
			WidgetList dragItemList = new WidgetList(new List<WidgetData>());
			// A Media item drags every checked item at once. Any other type drags only the
			// pressed one.
			List<DragWidgetItem<WidgetMediaStore>> toAdd = ((mediaItem.Type == WidgetMediaType.Media) ? checkedMediaItems : new List<DragWidgetItem<WidgetMediaStore>>
			{
				mediaItem
			}.Where((DragWidgetItem<WidgetMediaStore> x) => x != null).ToList());
			// Items with null data or CanAddToScreen false are skipped, as are null
			// CreateWidgetData results; if nothing remains, no payload is set.
			foreach (DragWidgetItem<WidgetMediaStore> item in toAdd)
			{
				if (item == null || item.ItemData == null || !item.ItemData.CanAddToScreen)
				{
					continue;
				}
				WidgetData? widgetData = WidgetDataManager.Instance.CreateWidgetData(item);
				if (widgetData != null)
				{
					dragItemList.WidgetDataList.Add(widgetData);
				}
			}
			if (dragItemList.WidgetDataList.Count == 0)
			{
				return;
			}
			// Integer division: a 1920x1080 program gives 960x540, and an odd 1081 gives 540.
			dragItemList.Width = ProgramWidth / 2;
			dragItemList.Height = ProgramHeight / 2;
			string widgetDataJson = iJsonConvert.SerializeObject(dragItemList, Formatting.None);
			dragInfo.Data = widgetDataJson;
			dragInfo.DataObject = widgetDataJson;
			dragInfo.Effects = DragDropEffects.Move;
		}

		public bool CanStartDrag(IDragInfo dragInfo)
		{
			if (!(dragInfo.SourceItem is AbsDragWidgetItem))
			{
				return false;
			}
			// Only Media-type items are checked for loading and screen eligibility; every other
			// AbsDragWidgetItem passes.
			if (dragInfo.SourceItem is DragWidgetItem<WidgetMediaStore> dragItem && dragItem.Type == WidgetMediaType.Media)
			{
				if (dragItem.ItemData == null || !dragItem.ItemData.IsLoadcompleted)
				{
					return false;
				}
				if (dragItem.ItemData?.IsLoadcompleted == false)
				{
					return false;
				}
				if (dragItem.ItemData?.CanAddToScreen != true)
				{
					return false;
				}
			}
			return true;
		}

		public void Dropped(IDropInfo dropInfo)
		{
			NLogHelper.LogInfo("[DragTrace] Source Dropped, opId=" + _currentDragOpId + ", targetItemType=" + (dropInfo.TargetItem?.GetType().Name ?? "null"));
		}

		public void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo)
		{
			NLogHelper.LogInfo($"[DragTrace] DragDropOperationFinished, opId={_currentDragOpId}, operationResult={operationResult}, hasData={dragInfo?.Data != null}");
			// Clears the effect once the operation ends, whatever the result.
			dragInfo.Effects = DragDropEffects.None;
		}

		public void DragCancelled()
		{
			NLogHelper.LogInfo("[DragTrace] DragCancelled, opId=" + _currentDragOpId);
		}

		public bool TryCatchOccurredException(Exception exception)
		{
			// Returning false reports that the exception was not handled here.
			return false;
		}
	}
}

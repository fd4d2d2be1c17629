/*
 * Attaches AI status dots and tooltip data to the programs in the left-hand list, and pins a
 * device's related program to the top. RefreshAllProgramAiStatus snapshots PlayLists and stamps
 * each program with a new generation number in _aiStatusRefreshGenerations. It then fetches each
 * status, plus a scene-name map from TryBuildPageNameMap, off the calling thread. Results whose
 * generation has since been superseded are dropped before ApplyAiStatus stores them.
 * RelatedProgram clears every related flag before moving the chosen program to index 0 and
 * selecting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using BLL.Program;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll;
using Brireria.Bll.Interface;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.Helper;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.View;
using Brireria.UI.Program.ViewModel;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Program.ViewModel.LeftProgramList
{
	/// <summary>
	/// 左侧本地节目列表 ContentControl 的 ViewModel 基类
	/// </summary>
	public abstract partial class LocalProgramListUCViewModel : ViewModelBase
	{
		private static void ApplyAiStatus(ProgramModel target, AiProgramStatusDto dto, IReadOnlyDictionary<string, string> names = null)
		{
			// A null dto yields AiProgramDotKind.None, so a missing status clears the dot instead
			// of keeping the old one.
			target.AiStatusKind = dto?.DotKind ?? AiProgramDotKind.None;
			target.AiStatusDto = dto;
			target.AiStatusTipNames = names;
		}

		/// <summary>应用 tooltip 文案 via AiStatusTipTextBuilder;name resolver 优先 PageNameMap,fallback uuid.</summary>
		internal static string BuildAiStatusTip(
			IReadOnlyDictionary<string, string> names,
			AiProgramStatusDto dto,
			Func<string, string> resolveResource = null)
		{
			// With no status there is no tooltip at all, not an empty one.
			if (dto == null)
			{
				return null;
			}

			// When names is null or lacks a uuid, the raw uuid is shown, so a failed map prefetch
			// still gives a readable tip.
			return AiStatusTipTextBuilder.BuildLines(
				dto,
				uuid => names != null && names.TryGetValue(uuid, out var n) ? n : uuid,
				resolveResource);
		}

		/// <summary> 节目→素材名 (PageName 优先, 缺失时 fallback Scene.Name, 再 fallback uuid). </summary>
		internal static IReadOnlyDictionary<string, string> TryBuildPageNameMap(
			string playListUuid,
			Func<string, PlayListData> getPlayList = null)
		{
			try
			{
				// The getPlayList parameter lets callers supply the playlist; otherwise the
				// PlayListService singleton is asked.
				var playList = (getPlayList ?? new Func<string, PlayListData>(NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid))(playListUuid);
				var map = new Dictionary<string, string>(StringComparer.Ordinal);
				if (playList?.SceneItems != null)
				{
					foreach (var s in playList.SceneItems)
					{
						// Null scene entries are skipped so one bad item does not abort the whole
						// map.
						if (s == null)
						{
							continue;
						}

						var pageName = s.Page?.Name;
						// A scene with a blank page name "Intro" falls back to its own Name; if
						// that is also blank, the map stores its uuid string. A repeated uuid
						// keeps the last scene's name.
						map[s.Uuid.ToString()] = !string.IsNullOrWhiteSpace(pageName)
							? pageName
							: (!string.IsNullOrWhiteSpace(s.Name) ? s.Name : s.Uuid.ToString());
					}
				}

				return map;
			}
			catch (Exception ex)
			{
				NLogHelper.LogWarn(
					LogModuleType.Program,
					$"【AiStatus】PageNameMap prefetch failed pl={playListUuid}: {ex.Message}");
				// Returning null rather than an empty map tells BuildAiStatusTip to fall back to
				// uuids.
				return null;
			}
		}

		/// <summary>批量拉取全部节目的 AI 状态 — 后台执行, 过期代次的结果丢弃.</summary>
		protected void RefreshAllProgramAiStatus()
		{
			var snapshot = PlayLists?.ToList();
			if (snapshot == null || snapshot.Count == 0)
			{
				return;
			}

			var generations = new Dictionary<string, long>(StringComparer.Ordinal);
			foreach (var program in snapshot)
			{
				// The counter is shared across calls. If a first refresh stamps program A with 5
				// and a later one stamps it with 9, the first refresh's result for A is dropped
				// when it arrives.
				var generation = ++_aiStatusRefreshGenerationSeq;
				generations[program.Uuid] = generation;
				_aiStatusRefreshGenerations[program.Uuid] = generation;
			}

			TaskAsyncHelper.Run(() =>
			{
				var feed = AiBeautifyServices.AiStatusFeed;
				if (feed == null)
				{
					// With no feed, the completion callback gets null and leaves every program
					// unchanged.
					return null;
				}

				var list = new List<(ProgramModel Program, AiProgramStatusDto Status, IReadOnlyDictionary<string, string> Names)>();
				foreach (var p in snapshot)
				{
					// Each status call is awaited synchronously on the background task, so
					// programs are fetched one after another.
					var dto = feed.GetProgramStatusAsync(p.Uuid).ConfigureAwait(false).GetAwaiter().GetResult();
					// Only fetch scene names when result would actually render a dot.
					var names = dto?.DotKind == AiProgramDotKind.None
						? null
						: TryBuildPageNameMap(p.Uuid);
					list.Add((p, dto, names));
				}

				return list;
			}, results =>
			{
				if (results == null)
				{
					return;
				}

				foreach (var (program, dto, names) in results)
				{
					// A program is skipped only when both generations are known and differ. A uuid
					// missing from either dictionary still gets its result applied.
					if (_aiStatusRefreshGenerations.TryGetValue(program.Uuid, out var latestGeneration)
						&& generations.TryGetValue(program.Uuid, out var capturedGeneration)
						&& latestGeneration != capturedGeneration)
					{
						NLogHelper.LogDebug(
							LogModuleType.Program,
							$"【AiStatus】Drop stale bulk refresh pl={program.Uuid} gen={capturedGeneration} current={latestGeneration}");
						continue;
					}

					ApplyAiStatus(program, dto, names);
				}
			}, useDispatcher: false);
		}

		///<summary>
		/// 清理左侧节目的关联状态（不改变当前选中项）
		/// </summary>
		public void ClearRelatedPrograms()
		{
			var programModels = PlayLists;
			// ToList materializes the matches before the flags are cleared. The selected program
			// is not touched.
			programModels?.Where((x) => x.IsRelatedPrograms)
				.ToList()
				.ForEach(
					(x) =>
					{
						x.IsRelatedPrograms = false;
					}
				);
		}



		/// <summary>
		/// 置顶关联节目并设置为当前选中节目
		/// </summary>
		public void TopSelectedRelatedProgram(ProgramModel related)
		{
			NLogHelper.LogInfo("置顶移动关联节目" + related.Uuid);
			TaskAsyncHelper.ToUiDispatcher(() =>
			{
				related.IsRelatedPrograms = true;
				// Moving the item to index 0 and then selecting it keeps the pinned program
				// visible and active in one dispatcher pass.
				PlayLists?.Move(PlayLists.IndexOf(related), 0);
				SelectedProgram = related;
				SelectedProgramModel(related);
			});
		}

		public void RelatedProgram(string sn, string uuid, bool isTop = true)
		{
			NLogHelper.LogDebug($"关联节目sn={sn},uuid={uuid},isTop={isTop}");
			// Clearing first ensures at most one program set through this path carries the related
			// flag.
			ClearRelatedPrograms();
			if (isTop)
			{
				var related = PlayLists?.FirstOrDefault((x) => x.Uuid == uuid);
				if (related != null)
				{
					TopSelectedRelatedProgram(related);
				}
			}

			// The device relation is updated whether or not the program was found in the local
			// list or pinned.
			NormalSingleton<PlayListService>.Instance.UpdateDeviceRelatedProgram(sn, uuid, 0);
		}

		/// <summary>
		/// Groups four loading decisions: whether to pin a related program and which uuid, whether
		/// to create a default program, and whether parallel editing is allowed.
		/// </summary>
		private readonly record struct RelatedLoadPlan(bool PinRelatedToTop, string PinUuid, bool CreateDefaultProgram, bool CanParallelEdit);
	}
}

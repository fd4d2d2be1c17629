/*
 * Turns items dragged from the media and text panels into drag data for the AI beautify editor,
 * and reads that data back on the drop side. CanStartDrag accepts photo media items, text-property
 * items and text components. StartDrag then puts a widget-list JSON string from
 * CreateDemoWidgetListJson on the drag, sized against half the canvas reported by
 * ProgramSizeProvider. A separate payload path (CreatePayload, CreateSerializedPayload,
 * CreateDataObject) serialises an AiBeautifyEditorDragPayload under a custom data format. The
 * static TryGetPayload and TryParsePayload read that format or Unicode text and validate it, so
 * both sides must use the same format name and JSON options.
 */
using System;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Media;
using GongSolutions.Wpf.DragDrop;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models.Enum;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.Helper
{
    public sealed class AiBeautifyEditorDragHandler : IDragSource
    {
        /// <summary>
        /// Camel case on write and case-insensitive names on read, so a payload serialised here
        /// parses back in TryParsePayload even if property names arrive in other casing.
        /// </summary>
        private static readonly JsonSerializerOptions PayloadJsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Supplies the program canvas size. When it is unset, or returns a non-finite or
        /// non-positive size, TryGetDragBounds fails and the drag is refused.
        /// </summary>
        internal Func<Size>? ProgramSizeProvider { get; set; }

        /// <summary>
        /// Checks the source in order. A photo media item carries its id, path, name and pixel
        /// size. A text component is carried as is. A text-property panel item gets the multiline
        /// default component. Anything else, including a media item of another file type, yields
        /// null.
        /// </summary>
        public AiBeautifyEditorDragPayload? CreatePayload(object? sourceItem)
        {
            if (sourceItem is DragWidgetItem<WidgetMediaStore> mediaItem
                && mediaItem.ItemData is { FileExtendType: MediaStoreType.PhotoSource } mediaStore)
            {
                return new AiBeautifyEditorDragPayload(
                    AiBeautifyEditorElementType.Image,
                    mediaStore.GuidStr,
                    mediaStore.FilePath,
                    mediaStore.FileName,
                    mediaStore.Width,
                    mediaStore.Height,
                    null);
            }

            if (sourceItem is AiBeautifyTextComponent textComponent
                && textComponent.ElementType == AiBeautifyEditorElementType.Text)
            {
                return new AiBeautifyEditorDragPayload(
                    AiBeautifyEditorElementType.Text,
                    null,
                    null,
                    null,
                    null,
                    null,
                    textComponent);
            }

            if (sourceItem is DragWidgetItem<DragItemData> textItem
                && textItem.ItemData is { MediaType: MediaTypeEnum.TextProperty })
            {
                return new AiBeautifyEditorDragPayload(
                    AiBeautifyEditorElementType.Text,
                    null,
                    null,
                    null,
                    null,
                    null,
                    AiBeautifyTextComponent.MultilineDefault);
            }

            return null;
        }

        /// <summary>
        /// Stores the serialised payload under the custom format; autoConvert false keeps it from
        /// being offered under other formats. Returns null when the item has no payload.
        /// </summary>
        public IDataObject? CreateDataObject(object? sourceItem)
        {
            var serialized = CreateSerializedPayload(sourceItem);
            if (serialized is null)
            {
                return null;
            }

            var dataObject = new DataObject();
            dataObject.SetData("Brireria.AiBeautify.EditorComponent/v1", serialized, false);
            return dataObject;
        }

        public string? CreateSerializedPayload(object? sourceItem)
        {
            var payload = CreatePayload(sourceItem);
            return payload is null ? null : JsonSerializer.Serialize(payload, PayloadJsonOptions);
        }

        /// <summary>
        /// Reuses an IDataObject that already holds a valid payload. Otherwise it wraps raw data, a
        /// payload object or a JSON string, only if that data parses and validates. dataObject is
        /// null whenever the result is false.
        /// </summary>
        internal static bool TryCreateDataObject(object? data, out IDataObject? dataObject)
        {
            if (data is IDataObject existing && TryGetPayload(existing, out _))
            {
                dataObject = existing;
                return true;
            }

            dataObject = null;
            if (!TryParsePayload(data, out _))
            {
                return false;
            }

            var wrapped = new DataObject();
            // The raw data is stored unchanged, so TryGetPayload later parses it the same way
            // again.
            wrapped.SetData("Brireria.AiBeautify.EditorComponent/v1", data, false);
            dataObject = wrapped;
            return true;
        }

        /// <summary>
        /// Accepts a payload instance or a non-blank JSON string. An instance is handed back even
        /// when invalid, but the result is then false. Any other type, null or whitespace gives
        /// false with a null payload.
        /// </summary>
        internal static bool TryParsePayload(object? data, out AiBeautifyEditorDragPayload? payload)
        {
            if (data is AiBeautifyEditorDragPayload directPayload)
            {
                payload = directPayload;
                return IsValidPayload(directPayload);
            }

            payload = null;
            if (data is not string text || string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Malformed JSON and unsupported member types are reported as false instead of thrown;
            // other exceptions still propagate.
            try
            {
                payload = JsonSerializer.Deserialize<AiBeautifyEditorDragPayload>(text, PayloadJsonOptions);
                return payload is not null && IsValidPayload(payload);
            }
            catch (JsonException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// An image needs a non-blank source path and text needs a text component; every other
        /// element type fails. For example, an image payload with a blank SourcePath is rejected
        /// even when its sizes are set.
        /// </summary>
        private static bool IsValidPayload(AiBeautifyEditorDragPayload payload) =>
            payload.ElementType switch
            {
                AiBeautifyEditorElementType.Image =>
                    !string.IsNullOrWhiteSpace(payload.SourcePath),
                AiBeautifyEditorElementType.Text =>
                    payload.Text is not null,
                _ => false
            };

        /// <summary>
        /// The custom format takes priority over Unicode text. If a drag carries both and the
        /// custom entry is invalid, the text entry is not tried.
        /// </summary>
        internal static bool TryGetPayload(IDataObject dataObject, out AiBeautifyEditorDragPayload? payload)
        {
            if (dataObject.GetDataPresent("Brireria.AiBeautify.EditorComponent/v1", false))
            {
                return TryParsePayload(dataObject.GetData("Brireria.AiBeautify.EditorComponent/v1", false), out payload);
            }

            if (dataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                return TryParsePayload(dataObject.GetData(DataFormats.UnicodeText) as string, out payload);
            }

            payload = null;
            return false;
        }

        /// <summary>
        /// The drag carries the widget-list JSON string, not the editor payload, as both Data and
        /// DataObject, and offers only Copy. A null result or any exception leaves the drag with no
        /// allowed effect; exceptions are also logged.
        /// </summary>
        public void StartDrag(IDragInfo dragInfo)
        {
            try
            {
                var widgetListJson = CreateDemoWidgetListJson(dragInfo.SourceItem);
                if (widgetListJson is null)
                {
                    dragInfo.Effects = DragDropEffects.None;
                    return;
                }

                dragInfo.Data = widgetListJson;
                dragInfo.DataObject = widgetListJson;
                dragInfo.Effects = DragDropEffects.Copy;
            }

            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify_EditorPanels, "【AiBeautify】【EditorPanels】创建编辑器拖拽数据失败。", ex);
                dragInfo.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Builds a one-item widget list for the drop target. Images are fitted inside half the
        /// canvas; text takes the component's font and colour and the full half-canvas bounds.
        /// Returns null for unsupported items or when no canvas size is available.
        /// </summary>
        public string? CreateDemoWidgetListJson(object? sourceItem)
        {
            if (sourceItem is DragWidgetItem<WidgetMediaStore> mediaItem
                && mediaItem.ItemData is { FileExtendType: MediaStoreType.PhotoSource } mediaStore)
            {
                // The bounds are checked first, so an image drag without a canvas size is refused
                // instead of being sized arbitrarily.
                if (!TryGetDragBounds(out var maxWidth, out var maxHeight))
                {
                    return null;
                }

                // Example: a 4000x2000 photo on a 1920x1080 canvas gets bounds of 960x540. The
                // scale is min(1, 0.24, 0.27) = 0.24, which gives 960x480.
                var (imageWidth, imageHeight) = FitWithin(mediaStore.Width, mediaStore.Height, maxWidth, maxHeight);

                var widgetList = new
                {
                    items = new[]
                    {
                        new
                        {
                            // Each call generates a new GUID, so two drags of the same file
                            // produce distinct widgets. Both sourceId and tag hold the file path.
                            order = 0,
                            guid = Guid.NewGuid().ToString(),
                            name = mediaStore.FileName,
                            typeId = "PICTURE",
                            type2 = "PICTURE",
                            sourceId = mediaStore.FilePath,
                            tag = mediaStore.FilePath,
                            interval = 10000,
                            zorder = 1
                        }
                    },
                    width = imageWidth,
                    height = imageHeight
                };

                return JsonSerializer.Serialize(widgetList);
            }

            // A component dragged from the editor is used directly. A text-property panel item
            // falls back to the multiline default, and any other item leaves this null.
            AiBeautifyTextComponent? textComponent = null;
            if (sourceItem is AiBeautifyTextComponent component
                && component.ElementType == AiBeautifyEditorElementType.Text)
            {
                textComponent = component;
            }
            else if (sourceItem is DragWidgetItem<DragItemData> textItem
                && textItem.ItemData is { MediaType: MediaTypeEnum.TextProperty })
            {
                textComponent = AiBeautifyTextComponent.MultilineDefault;
            }

            if (textComponent is null || !TryGetDragBounds(out var width, out var height))
            {
                return null;
            }

            return BuildTextDropJson(
                textComponent.Text,
                textComponent.FontFamily,
                textComponent.FontSize,
                textComponent.TextColor,
                width,
                height);
        }

        /// <summary>
        /// The text is both the item name and the effect text's picPath. The font family, size and
        /// colour sit in a single textFont entry. Serialising with default options keeps
        /// anonymous-type names such as font_info and font_color_value exactly as written.
        /// </summary>
        internal static string BuildTextDropJson(
            string text,
            string fontFamily,
            double fontSize,
            string textColor,
            int width,
            int height)
        {
            var widgetList = new
            {
                items = new[]
                {
                    new
                    {
                        order = 0,
                        guid = Guid.NewGuid().ToString(),
                        name = text,
                        typeId = "RICH_TEXT",
                        type2 = "RICH_TEXT",
                        interval = 10000,
                        zorder = 1,
                        textProperty = new
                        {
                            textData = new
                            {
                                effectText = new[]
                                {
                                    new
                                    {
                                        // effectText nests effectids and ids arrays, each holding
                                        // one entry, and that entry uses id 0, the same id as the
                                        // single textFont entry below.
                                        effectids = new[]
                                        {
                                            new
                                            {
                                                ids = new[]
                                                {
                                                    new
                                                    {
                                                        id = 0,
                                                        picPath = text
                                                    }
                                                }
                                            }
                                        }
                                    }
                                },
                                textFont = new[]
                                {
                                    new
                                    {
                                        id = 0,
                                        fontStyle = new
                                        {
                                            font_info = new
                                            {
                                                fontFamilies = new[] { fontFamily },
                                                size = fontSize
                                            },
                                            font_color_value = textColor
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                width,
                height
            };

            return JsonSerializer.Serialize(widgetList);
        }

        /// <summary>
        /// Both outputs are 0 on failure. Size.Empty has negative infinite sides, so a missing
        /// provider fails the positive-size check. On success each side is half the canvas, at
        /// least 1; for example, a 1921x1081 canvas gives 960x540.
        /// </summary>
        private bool TryGetDragBounds(out int width, out int height)
        {
            width = height = 0;
            var canvas = ProgramSizeProvider?.Invoke() ?? Size.Empty;
            if (!double.IsFinite(canvas.Width)
                || canvas.Width <= 0
                || !double.IsFinite(canvas.Height)
                || canvas.Height <= 0)
            {
                return false;
            }

            width = HalfCanvasLimit(canvas.Width);
            height = HalfCanvasLimit(canvas.Height);
            return true;
        }

        /// <summary>
        /// Floors half the length and clamps it to at least 1 before the cast, so a 1-pixel side
        /// still yields 1.
        /// </summary>
        private static int HalfCanvasLimit(double length) =>
            (int)Math.Clamp(Math.Floor(length / 2), 1, int.MaxValue);

        /// <summary>
        /// Scales an image uniformly into the bounds without enlarging it. A non-positive pixel
        /// width or height takes the full bounds instead. For example, 400x300 inside 960x540 stays
        /// 400x300 because the scale is capped at 1.
        /// </summary>
        internal static (int Width, int Height) FitWithin(int pixelWidth, int pixelHeight, int maxWidth, int maxHeight)
        {
            if (pixelWidth <= 0 || pixelHeight <= 0)
            {
                return (maxWidth, maxHeight);
            }

            const double maximumScale = 1d;
            var scale = Math.Min(maximumScale, Math.Min((double)maxWidth / pixelWidth, (double)maxHeight / pixelHeight));
            // The floor of 1 keeps a very thin image from collapsing. For example, 5000x2 inside
            // 960x540 gives a scale of 0.192, and the height round(0.384) = 0 is raised to 1.
            var width = Math.Max(1, (int)Math.Round(pixelWidth * scale));
            var height = Math.Max(1, (int)Math.Round(pixelHeight * scale));
            return (width, height);
        }

        /// <summary>
        /// Stricter than CreatePayload: photo items must also have IsExist set, and text-property
        /// items must have IsEnable set. Text components need only the Text element type.
        /// </summary>
        public bool CanStartDrag(IDragInfo dragInfo) =>
            dragInfo.SourceItem is DragWidgetItem<WidgetMediaStore> mediaItem
                && mediaItem.ItemData is { FileExtendType: MediaStoreType.PhotoSource, IsExist: true }
            || dragInfo.SourceItem is DragWidgetItem<DragItemData> textItem
                && textItem.ItemData is { MediaType: MediaTypeEnum.TextProperty, IsEnable: true }
            || dragInfo.SourceItem is AiBeautifyTextComponent textComponent
                && textComponent.ElementType == AiBeautifyEditorElementType.Text;

        public void Dropped(IDropInfo dropInfo)
        {
        }

        /// <summary>
        /// Clears the effects after every drag operation, whatever the result.
        /// </summary>
        public void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo)
        {
            dragInfo.Effects = DragDropEffects.None;
        }

        public void DragCancelled()
        {
        }

        /// <summary>
        /// Returning false reports any exception raised during the drag as not handled by this
        /// source.
        /// </summary>
        public bool TryCatchOccurredException(Exception exception) => false;
    }
}

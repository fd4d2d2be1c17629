/*
 * Rich-text widget metadata with change-notifying properties for the editor, plus a constructor
 * that builds structured content from plain text. The plain-text constructor creates one style
 * with key 0 and one paragraph per input line, each holding a single segment that points at that
 * style. It leaves RichText and the picture list null. IsLoadingInfo is excluded from JSON, so it
 * exists only in memory.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.Enums;
using Newtonsoft.Json;

namespace Brireria.Core.Program.Models.JsonModel.RichText
{
    /// <summary>
    /// 富文本（多行文字）组件元数据；下发时可转为图片组（PictureListSource）
    /// </summary>
    public class RichTextInfo : ViewModelBase
    {
        public RichTextInfo()
        {
        }

        /// <summary>
        /// 一段纯文本：一个样式（Key 0，给定字号）、每行一个段落
        /// </summary>
        public RichTextInfo(string text, int fontSize)
        {
            // Content has no initializer on this class, so it must be created before styles and
            // paragraphs can be added.
            Content = new RichTextContent();
            // Every segment built below uses AttributeKey 0, so this one style sets the font size
            // for all of the text.
            Content.TextAttributes.Add(new TextAttribute { Key = 0, TextInfo = new TextInfo { Font = new CustomFont { Size = fontSize } } });
            // Null text becomes an empty string and so gives one empty paragraph. CRLF is
            // normalised first so that Windows line breaks do not leave a trailing carriage
            // return. For example, "a\r\nb\n" yields three paragraphs: "a", "b" and an empty one.
            foreach (var lineText in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                var paragraph = new Paragraph();
                var line = new Line();
                line.Segs.Add(new Seg { AttributeKey = 0, Content = lineText });
                paragraph.Lines.Add(line);
                Content.Paragraphs.Add(paragraph);
            }
        }

        /// <summary>
        /// 是否正在加载属性
        /// </summary>
        [JsonIgnore]
        public bool IsLoadingInfo { get; set; }

        public RichTextContent Content { get => _content; set => SetProperty(ref _content, value); }
        private RichTextContent _content;

        /// <summary>
        /// 编辑器中的富文本文档
        /// </summary>
        public string RichText { get => _richText; set => SetProperty(ref _richText, value); }
        private string _richText;

        public SwitchingType Type { get => _type; set => SetProperty(ref _type, value); }
        private SwitchingType _type;

        /// <summary>
        /// 字号随窗口自适应
        /// </summary>
        public bool IsAutoFontSize { get => _isAutoFontSize; set => SetProperty(ref _isAutoFontSize, value); }
        private bool _isAutoFontSize;

        /// <summary>
        /// 文字锐利化（开启时不做点对点转图）
        /// </summary>
        public bool TextAntialiasing { get => _textAntialiasing; set => SetProperty(ref _textAntialiasing, value); }
        private bool _textAntialiasing;

        public float LineSpacing { get => _lineSpacing; set => SetProperty(ref _lineSpacing, value); }
        private float _lineSpacing;

        public int LetterSpacing { get => _letterSpacing; set => SetProperty(ref _letterSpacing, value); }
        private int _letterSpacing;

        /// <summary>
        /// 垂直对齐："TOP"、"CENTER"、"BOTTOM"
        /// </summary>
        public string VerTextAlignment { get => _verTextAlignment; set => SetProperty(ref _verTextAlignment, value); }
        private string _verTextAlignment;

        /// <summary>
        /// 转为图片组后的图片
        /// </summary>
        public ObservableCollection<PictureItem> PictureListSource { get => _pictureListSource; set => SetProperty(ref _pictureListSource, value); }
        private ObservableCollection<PictureItem> _pictureListSource;
    }
}

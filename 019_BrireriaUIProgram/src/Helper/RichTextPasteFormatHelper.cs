/*
 * Inserts plain text into a WPF RichTextBox as formatted runs and paragraphs, and checks or
 * rebuilds a document that holds no text. Capture reads character and paragraph formatting from
 * the first or last text character of a range, filling any missing property from a fallback
 * snapshot. ApplyCharacterFormat and ApplyParagraphFormat write that snapshot onto new inlines and
 * paragraphs. InsertPlainText splits the text with SplitLines, deletes the selection, gets a start
 * position from PrepareInsertionPosition, and creates one Run per line with paragraph breaks
 * between them. NeedsMinimalUnit, IsMinimalUnit and ResetToMinimalUnit detect and build a document
 * made of one paragraph holding one empty run.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Brireria.UI.Program.Helper;

public static class RichTextPasteFormatHelper
{
    /// <summary>
    /// Treats "\r\n", a lone "\r" and a lone "\n" each as one break. For example, "a\r\nb\n" gives
    /// ["a", "b", ""], and empty input gives [""], so the list is never empty.
    /// </summary>
    public static List<string> SplitLines(string text)
    {
        var result = new List<string>();
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r')
            {
                result.Add(text.Substring(start, i - start));
                // Steps over the '\n' of a "\r\n" pair so the pair counts as one break, not two
                // with an empty line between them.
                if (i + 1 < text.Length && text[i + 1] == '\n') i++;
                start = i + 1;
            }
            else if (text[i] == '\n')
            {
                result.Add(text.Substring(start, i - start));
                start = i + 1;
            }
        }
        // Adds the text after the last break even when it is empty, so a trailing break produces a
        // final empty line.
        result.Add(text.Substring(start));
        return result;
    }

    /// <summary>
    /// useTypingWhenEmpty 为 true（或未给）时同上：空选区读光标处的输入格式；为 false 时空选区直接取 fallbackFactory 的格式
    /// </summary>
    public static TextFormatSnapshot Capture(TextRange range, Func<TextFormatSnapshot> fallbackFactory,
        bool? useTypingWhenEmpty)
        => useTypingWhenEmpty == false && range.IsEmpty ? fallbackFactory() : Capture(range, fallbackFactory);

    /// <summary>
    /// Reads each property from a one-character range, or from the whole range when it has no text
    /// character. A range with mixed values returns UnsetValue, which fails the type checks and
    /// falls back. fallbackFactory runs at most once, and only if some property is missing.
    /// </summary>
    public static TextFormatSnapshot Capture(
        TextRange range,
        Func<TextFormatSnapshot> fallbackFactory,
        bool fromLastCharacter = false)
    {
        TextRange characterRange = fromLastCharacter
            ? GetLastCharacterRange(range)
            : GetFirstCharacterRange(range);
        // For an empty range, or one without text, the formatting at the range itself is used.
        TextRange format = characterRange ?? range;
        TextFormatSnapshot fallback = null;

        // Background and decorations fall back only on UnsetValue (mixed values), so a real null
        // value, such as no background, is kept as null.
        var background = format.GetPropertyValue(TextElement.BackgroundProperty);
        var decorations = format.GetPropertyValue(Inline.TextDecorationsProperty);
        // Uses the paragraph of the sampled character first, then tries the paragraph at the
        // original range start.
        var paragraph = GetParagraph(format.Start) ?? GetParagraph(range.Start);

        return new TextFormatSnapshot
        {
            FontFamily = format.GetPropertyValue(TextElement.FontFamilyProperty) as FontFamily
                         ?? EnsureFallback().FontFamily,
            FontSize = format.GetPropertyValue(TextElement.FontSizeProperty) is double v && v > 0
                ? v
                : EnsureFallback().FontSize,
            Foreground = format.GetPropertyValue(TextElement.ForegroundProperty) as Brush
                         ?? EnsureFallback().Foreground,
            Background = background == DependencyProperty.UnsetValue
                ? EnsureFallback().Background
                : background as Brush,
            FontWeight = format.GetPropertyValue(TextElement.FontWeightProperty) is FontWeight weight
                ? weight
                : EnsureFallback().FontWeight,
            FontStyle = format.GetPropertyValue(TextElement.FontStyleProperty) is FontStyle style
                ? style
                : EnsureFallback().FontStyle,
            FontStretch = format.GetPropertyValue(TextElement.FontStretchProperty) is FontStretch stretch
                ? stretch
                : EnsureFallback().FontStretch,
            TextDecorations = decorations == DependencyProperty.UnsetValue
                ? EnsureFallback().TextDecorations
                : decorations as TextDecorationCollection,
            TextAlignment = paragraph?.TextAlignment ?? EnsureFallback().TextAlignment
        };

        // Caches the factory result in fallback so repeated misses share one snapshot.
        TextFormatSnapshot EnsureFallback()
        {
            return fallback ??= fallbackFactory();
        }
    }

    /// <summary>
    /// A null family or brush, or a size of 0 or less, leaves the inline's inherited value. Weight,
    /// style and stretch are always assigned. Null or empty decorations clear them, and an unfrozen
    /// collection is cloned so the inline does not share a mutable collection with the snapshot.
    /// </summary>
    public static void ApplyCharacterFormat(Inline inline, TextFormatSnapshot format)
    {
        if (format.FontFamily != null) inline.FontFamily = format.FontFamily;
        if (format.FontSize > 0) inline.FontSize = format.FontSize;
        if (format.Foreground != null) inline.Foreground = format.Foreground;
        if (format.Background != null) inline.Background = format.Background;
        inline.FontWeight = format.FontWeight;
        inline.FontStyle = format.FontStyle;
        inline.FontStretch = format.FontStretch;
        inline.TextDecorations = format.TextDecorations != null && format.TextDecorations.Count > 0
            ? (format.TextDecorations.IsFrozen ? format.TextDecorations : format.TextDecorations.CloneCurrentValue())
            : null;
    }

    /// <summary>
    /// A null paragraph is ignored, because GetParagraph-style lookups can return null.
    /// </summary>
    public static void ApplyParagraphFormat(Paragraph paragraph, TextFormatSnapshot format, double lineHeight)
    {
        if (paragraph == null) return;
        paragraph.TextAlignment = format.TextAlignment;
        paragraph.LineHeight = lineHeight;
    }

    /// <summary>
    /// Returns null and leaves the document untouched for null or empty text. Otherwise it returns
    /// the last inserted run and moves the caret to its end. For "a\nb", run "a" goes at the
    /// insertion point, a paragraph break follows it, and run "b" starts the new paragraph.
    /// </summary>
    public static Run InsertPlainText(
        RichTextBox richTextBox,
        string text,
        TextFormatSnapshot format,
        double lineHeight)
    {
        if (string.IsNullOrEmpty(text)) return null;

        richTextBox.Document ??= new FlowDocument();
        var lines = SplitLines(text);

        // Wraps the deletion and every insert in one change block, and the finally clause closes
        // it even if an insert throws.
        richTextBox.BeginChange();
        try
        {
            // The selection is deleted first so the insertion position is computed on the document
            // after the deletion.
            if (!richTextBox.Selection.IsEmpty)
                richTextBox.Selection.Text = string.Empty;

            var insertAt = PrepareInsertionPosition(richTextBox);
            Run lastRun = null;
            for (int i = 0; i < lines.Count; i++)
            {
                var run = new Run(lines[i], insertAt);
                ApplyCharacterFormat(run, format);
                ApplyParagraphFormat(run.ElementStart.Paragraph, format, lineHeight);
                lastRun = run;
                if (i < lines.Count - 1)
                    insertAt = run.ElementEnd.InsertParagraphBreak();
            }
            if (lastRun != null) richTextBox.CaretPosition = lastRun.ContentEnd;
            return lastRun;
        }
        finally
        {
            richTextBox.EndChange();
        }
    }

    /// <summary>
    /// Returns true for a textless document with at most one block that is not already the minimal
    /// shape. Examples are a document with zero blocks, or a single empty paragraph with no runs or
    /// with several empty runs.
    /// </summary>
    public static bool NeedsMinimalUnit(FlowDocument document)
    {
        return document.Blocks.Count <= 1
               && HasNoText(document)
               && !IsMinimalUnit(document);
    }

    public static bool IsMinimalUnit(FlowDocument document)
    {
        return document.Blocks.Count == 1
               && document.Blocks.FirstBlock is Paragraph paragraph
               && paragraph.Inlines.Count == 1
               && paragraph.Inlines.FirstInline is Run run
               && string.IsNullOrEmpty(run.Text);
    }

    /// <summary>
    /// Discards every existing block, then formats both the new paragraph and its empty run and
    /// returns the run.
    /// </summary>
    public static Run ResetToMinimalUnit(FlowDocument document, TextFormatSnapshot format, double lineHeight)
    {
        document.Blocks.Clear();
        var paragraph = new Paragraph();
        ApplyParagraphFormat(paragraph, format, lineHeight);
        var run = new Run(string.Empty);
        ApplyCharacterFormat(run, format);
        paragraph.Inlines.Add(run);
        document.Blocks.Add(paragraph);
        return run;
    }

    public static bool HasNoText(FlowDocument document)
    {
        // A limit of 0 stops the walk at the first text symbol found.
        return CountTextUpTo(document, 0) == 0;
    }

    /// <summary>
    /// Adds up text run lengths while walking context positions, and returns as soon as the sum
    /// exceeds limit. The result is exact only when it is at most limit. With limit 3 and runs "ab"
    /// and "cd", it returns 4 after the second run.
    /// </summary>
    public static int CountTextUpTo(FlowDocument document, int limit)
    {
        int count = 0;
        for (var pointer = document.ContentStart;
             pointer != null && pointer.CompareTo(document.ContentEnd) < 0;
             pointer = pointer.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (pointer.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text)
                continue;
            count += pointer.GetTextRunLength(LogicalDirection.Forward);
            if (count > limit)
                return count;
        }
        return count;
    }

    /// <summary>
    /// Only Right and Center map to their own keys; Left, Justify and any other value give "LEFT".
    /// </summary>
    public static string ToAlimentKey(TextAlignment alignment)
    {
        return alignment switch
        {
            TextAlignment.Right => "RIGHT",
            TextAlignment.Center => "CENTER",
            _ => "LEFT"
        };
    }

    public static Paragraph GetParagraph(TextPointer pointer)
    {
        // A pointer outside a paragraph has a null Paragraph, so the next forward insertion
        // position is tried. The result can still be null.
        return pointer.Paragraph ?? pointer.GetInsertionPosition(LogicalDirection.Forward).Paragraph;
    }

    /// <summary>
    /// Finds the first context position before range.End with text ahead of it and returns a range
    /// covering exactly one symbol. Returns null when the range is empty or holds no text.
    /// </summary>
    private static TextRange GetFirstCharacterRange(TextRange range)
    {
        if (range.IsEmpty) return null;
        for (var pointer = range.Start;
             pointer != null && pointer.CompareTo(range.End) < 0;
             pointer = pointer.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (pointer.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text)
                continue;
            var next = pointer.GetPositionAtOffset(1, LogicalDirection.Forward);
            return next == null ? null : new TextRange(pointer, next);
        }
        return null;
    }

    /// <summary>
    /// Mirror of GetFirstCharacterRange, walking backward from range.End to find the last text
    /// symbol.
    /// </summary>
    private static TextRange GetLastCharacterRange(TextRange range)
    {
        if (range.IsEmpty) return null;
        for (var pointer = range.End;
             pointer != null && pointer.CompareTo(range.Start) > 0;
             pointer = pointer.GetNextContextPosition(LogicalDirection.Backward))
        {
            if (pointer.GetPointerContext(LogicalDirection.Backward) != TextPointerContext.Text)
                continue;
            var previous = pointer.GetPositionAtOffset(-1, LogicalDirection.Backward);
            return previous == null ? null : new TextRange(previous, pointer);
        }
        return null;
    }

    /// <summary>
    /// Returns where the first inserted run goes. A document with no blocks gets a new paragraph.
    /// </summary>
    private static TextPointer PrepareInsertionPosition(RichTextBox richTextBox)
    {
        var document = richTextBox.Document;
        if (document.Blocks.Count == 0)
        {
            var paragraph = new Paragraph();
            document.Blocks.Add(paragraph);
            return paragraph.ContentStart;
        }

        var insertionPosition = richTextBox.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);
        // An empty Run at the caret is removed, and insertion happens next to its neighbour or at
        // the paragraph start. This keeps an empty run, such as the one ResetToMinimalUnit
        // creates, from staying beside the pasted text.
        if (insertionPosition.Parent is Run run && string.IsNullOrEmpty(run.Text)
            && run.Parent is Paragraph parentParagraph)
        {
            var previousInline = run.PreviousInline;
            var nextInline = run.NextInline;
            parentParagraph.Inlines.Remove(run);
            return previousInline?.ElementEnd
                   ?? nextInline?.ElementStart
                   ?? parentParagraph.ContentStart;
        }

        // If the caret position is not inside a paragraph, a new paragraph is appended at the end
        // of the document.
        if (insertionPosition.Paragraph == null)
        {
            var paragraph = new Paragraph();
            document.Blocks.Add(paragraph);
            return paragraph.ContentStart;
        }

        return insertionPosition;
    }
}

/*
 * Copies a CSS string character by character while dropping every @import and @font-face rule,
 * matched case-insensitively. Comments and quoted strings are copied or skipped as whole units, so
 * rule names, semicolons or braces inside them never start or end a rule. Each Skip or Copy helper
 * returns the index just after the unit it consumed, and the main loop carries on from there.
 * Unclosed comments, strings or rules, or an @import that reaches a brace, raise
 * InvalidDataException instead of returning partial CSS.
 */
using System;
using System.IO;
using System.Text;

namespace Brireria.Core.AiBeautify.Asset;

/// <summary>
/// 移除 CSS 中的网络型 @ 规则（<c>@import</c>、<c>@font-face</c>）。
/// 规则内的分号和花括号属于该规则，不能按普通声明处理。
/// </summary>
internal static class AiBeautifyCssAtRuleStripper
{
    private const string ImportRule = "@import";
    private const string FontFaceRule = "@font-face";

    public static string RemoveImportsAndFontFaces(string css)
    {
        // Null or empty input is returned as is, so null stays null.
        if (string.IsNullOrEmpty(css)) return css;
        var result = new StringBuilder(css.Length);
        var index = 0;
        while (index < css.Length)
        {
            if (StartsComment(css, index)) index = CopyComment(css, index, result);
            else if (css[index] is '"' or '\'') index = CopyQuoted(css, index, result);
            else if (StartsRule(css, index, ImportRule)) index = SkipImport(css, index + ImportRule.Length);
            else if (StartsRule(css, index, FontFaceRule)) index = SkipFontFace(css, index + FontFaceRule.Length);
            else { result.Append(css[index]); index++; }
        }
        return result.ToString();
    }

    /// <summary>@import 是单语句规则，其中的分号不会影响外层声明边界。</summary>
    private static int SkipImport(string css, int index)
    {
        // Parentheses are counted so a semicolon inside url(...) does not end the rule. In
        // "@import url(a;b.css);" only the last semicolon, at depth 0, ends it, and the index past
        // it is returned, so that semicolon is dropped as well.
        var parenDepth = 0;
        while (index < css.Length)
        {
            if (StartsComment(css, index)) index = SkipComment(css, index);
            else if (css[index] is '"' or '\'') index = SkipQuoted(css, index);
            else
            {
                switch (css[index])
                {
                    case '(': parenDepth++; break;
                    // Clamping at zero keeps a stray closing parenthesis from pushing the depth
                    // below zero and hiding a later semicolon.
                    case ')': parenDepth = Math.Max(0, parenDepth - 1); break;
                    case ';' when parenDepth == 0: return index + 1;
                    case '{' when parenDepth == 0:
                        throw new InvalidDataException("CSS @import 规则缺少结束分号。");
                }
                index++;
            }
        }
        throw new InvalidDataException("CSS @import 规则未闭合。");
    }

    /// <summary>@font-face 的声明块内任何分号都不能提前结束规则。</summary>
    private static int SkipFontFace(string css, int index)
    {
        // The prelude before the opening brace may not contain a semicolon, so "@font-face;"
        // throws rather than being dropped as a statement.
        while (index < css.Length && css[index] != '{')
        {
            if (StartsComment(css, index)) index = SkipComment(css, index);
            else if (css[index] is '"' or '\'') index = SkipQuoted(css, index);
            else
            {
                if (css[index] == ';')
                    throw new InvalidDataException("CSS @font-face 规则缺少声明块。");
                index++;
            }
        }
        if (index >= css.Length) throw new InvalidDataException("CSS @font-face 规则缺少左花括号。");
        // Depth starts at 1 for the brace just passed, so every nested brace must close before the
        // rule ends after the matching '}'.
        var depth = 1;
        index++;
        while (index < css.Length)
        {
            if (StartsComment(css, index)) index = SkipComment(css, index);
            else if (css[index] is '"' or '\'') index = SkipQuoted(css, index);
            else
            {
                switch (css[index])
                {
                    case '{': depth++; break;
                    case '}':
                        depth--;
                        if (depth == 0) return index + 1;
                        break;
                }
                index++;
            }
        }
        throw new InvalidDataException("CSS @font-face 规则未闭合。");
    }

    private static int CopyComment(string css, int index, StringBuilder output)
    {
        var end = FindCommentEnd(css, index);
        output.Append(css, index, end - index);
        return end;
    }

    private static int SkipComment(string css, int index) => FindCommentEnd(css, index);

    private static int FindCommentEnd(string css, int index)
    {
        var end = css.IndexOf("*/", index + 2, StringComparison.Ordinal);
        if (end < 0) throw new InvalidDataException("CSS 注释未闭合。");
        return end + 2;
    }

    private static int CopyQuoted(string css, int index, StringBuilder output)
    {
        var end = FindQuotedEnd(css, index);
        output.Append(css, index, end - index);
        return end;
    }

    private static int SkipQuoted(string css, int index) => FindQuotedEnd(css, index);

    private static int FindQuotedEnd(string css, int index)
    {
        var quote = css[index++];
        while (index < css.Length)
        {
            // A backslash skips the next character, so an escaped quote such as \" does not close
            // the string; a trailing backslash moves past the end and leads to the unclosed-string
            // error.
            if (css[index] == '\\') index += 2;
            else if (css[index] == quote) return index + 1;
            else index++;
        }
        throw new InvalidDataException("CSS 字符串未闭合。");
    }

    private static bool StartsComment(string css, int index) =>
        index + 1 < css.Length && css[index] == '/' && css[index + 1] == '*';

    private static bool StartsRule(string css, int index, string rule)
    {
        // The name must be followed by the end of input or a non-identifier character, so
        // "@imports" or "@font-face-x" stay as ordinary text.
        if (index + rule.Length > css.Length || !css.AsSpan(index, rule.Length).Equals(rule, StringComparison.OrdinalIgnoreCase)) return false;
        var end = index + rule.Length;
        return end >= css.Length || !IsIdentifierCharacter(css[end]);
    }

    private static bool IsIdentifierCharacter(char value) => char.IsLetterOrDigit(value) || value is '-' or '_';
}

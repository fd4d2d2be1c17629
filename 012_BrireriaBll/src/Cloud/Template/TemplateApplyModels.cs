/*
 * Result types for applying a template: TemplateApplyProgress carries a percent and a message for
 * IProgress reports, and TemplateApplyResult is built through Fail or Ok.
 */
using System;
using System.Collections.Generic;

namespace Brireria.BLL.Cloud.Template
{
    public readonly record struct TemplateApplyProgress(int Percent, string Message);

    public sealed class TemplateApplyResult
    {
        public bool IsSuccess { get; init; }

        public string ErrorMessage { get; init; }

        public string TemplatePolotnoJsonText { get; init; }

        public static TemplateApplyResult Fail(string errorMessage) =>
            new() { IsSuccess = false, ErrorMessage = errorMessage };

        /// <summary>
        /// Ok swaps a null warnings list for an empty array, so a result from Ok never carries null
        /// Warnings; Fail leaves Warnings at its empty default.
        /// </summary>
        public static TemplateApplyResult Ok(string polotnoJson, IReadOnlyList<string> warnings = null) =>
            new()
            {
                IsSuccess = true,
                TemplatePolotnoJsonText = polotnoJson,
                Warnings = warnings ?? Array.Empty<string>()
            };

        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    }
}

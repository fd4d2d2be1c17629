namespace Brireria.Core.Program.PolotnoImport.Model;

/// <summary>节目转换进度（与列表导入的 <see cref="PolotnoImportProgress"/> 区分）。</summary>
public readonly record struct PolotnoTransformProgress(
    int Percent,
    string Message,
    PolotnoTransformPhase Phase);

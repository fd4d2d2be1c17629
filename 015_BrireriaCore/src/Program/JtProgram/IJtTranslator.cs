/*
 * Converts data into traffic-protocol text and models, reporting JtTranslatorCode outcomes.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.Core.Program.JtProgram;

/// <summary>
/// 交通协议转换器
/// </summary>
public interface IJtTranslator
{
    string ToTrafficProtocol();
    JtTranslatorCode ToTrafficModel<T>(T translateData);

}

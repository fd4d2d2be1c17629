using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.Core.Program.Convert;

/// <summary>
/// 发布协议序列化：未显式命名（JsonProperty）的成员按小驼峰写出，与设备协议字段一致；
/// DesUnit.Protocol 为各协议文件的正文，已单独写成文件，不写入清单。
/// </summary>
public class PublishContractResolver : DefaultContractResolver
{
    public PublishContractResolver()
    {
        NamingStrategy = new CamelCaseNamingStrategy();
    }

    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        JsonProperty property = base.CreateProperty(member, memberSerialization);
        if (member.DeclaringType == typeof(DesUnit) && member.Name == nameof(DesUnit.Protocol))
        {
            property.ShouldSerialize = _ => false;
        }
        return property;
    }
}

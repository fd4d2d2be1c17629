using System.Windows.Controls;

namespace Brireria.UI.Common.Component.Controls;

/// <summary>
/// 开关式勾选框
/// </summary>
public class BulletCheckBox : CheckBox
{
}

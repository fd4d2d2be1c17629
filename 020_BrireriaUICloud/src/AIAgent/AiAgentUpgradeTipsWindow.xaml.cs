/*
 * Modal upgrade prompt: ShowTips opens it over the given owner and blocks until the confirm button
 * closes it.
 */
using System.Windows;

namespace Brireria.UI.Cloud.AIAgent
{
    /// <summary>
    /// 智能体页面要求升级客户端时的提示
    /// </summary>
    public partial class AiAgentUpgradeTipsWindow : Window
    {
        private AiAgentUpgradeTipsWindow()
        {
            InitializeComponent();
        }

        public static void ShowTips(Window owner)
        {
            new AiAgentUpgradeTipsWindow { Owner = owner }.ShowDialog();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

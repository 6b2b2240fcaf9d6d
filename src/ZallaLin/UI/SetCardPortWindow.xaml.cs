/*
 * Code-behind of a WPF dialog; InitializeComponent loads the markup its controls come from.
 */
using System.Windows;

namespace ZallaLin.UI
{
    /// <summary>
    /// 选择发送卡片遥控的Gama实例，绑定到SetCardPortViewModel。
    /// </summary>
    public partial class SetCardPortWindow : Window
    {
        public SetCardPortWindow()
        {
            InitializeComponent();
        }
    }
}

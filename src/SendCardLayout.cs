/*
 * Canvas attributes of a launch card that let a double-click choose the Gama instance the card
 * sends to. The dialog lists port minus 52231 entries after ServerMonitor has had port, and a
 * confirmed choice sets the owner's ConnectTo and re-solves it.
 */
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;
using NSSynchronize;
using ZallaLin.Evtanix.Components;
using ZallaLin.UI;

public class SendCardLayout<T, TSys> : GH_ComponentAttributes
    where T : IGH_Goo
{
    public SendCardLayout(GH_Component owner) : base(owner)
    {
    }

    public EvtanixLaunchComponent<T, TSys> OwnerCard => Owner as EvtanixLaunchComponent<T, TSys>;

    /// <summary>
    /// 双击卡片，选择遥控的Gama实例：Gama(#N)监听端口52230+N，从52231起依次占用。
    /// </summary>
    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, MouseEventArgs e)
    {
        int port = 52231;
        ServerMonitor.GetCurrentNonOccupiedPort("Gama", ref port);
        SetCardPortViewModel viewModel = new SetCardPortViewModel();
        viewModel.DataList = Enumerable.Range(1, port - 52231).Select(q => string.Format("Gama(#{0})", q)).ToList();

        SetCardPortWindow window = new SetCardPortWindow();
        window.DataContext = viewModel;
        window.ShowDialog();

        if (viewModel.IsConfirmed && viewModel.ListBoxSelectedItem != null)
        {
            // The list index maps back to a port: if port came back as 52234, the list is Gama(#1)
            // to Gama(#3), and picking Gama(#2), index 1, gives 52232.
            OwnerCard.ConnectTo = (ushort)(52231 + viewModel.DataList.IndexOf(viewModel.ListBoxSelectedItem));
            OwnerCard.ExpireSolution(true);
        }
        return GH_ObjectResponse.Handled;
    }
}

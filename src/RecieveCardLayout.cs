/*
 * Grasshopper attributes for a ZallaLinComponent<T> that keep the default layout and drawing and,
 * after each render, call WindowViewHelper.ShowIdOnRhinoDeck with the canvas; OwnerCard gives the
 * owner cast to ZallaLinComponent<T>, or null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZallaLin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using System.Windows.Controls;
using System.Windows.Forms;
using ZallaLin.Grasshopper.Components;

public class RecieveCardLayout<T> : GH_ComponentAttributes
{
    public RecieveCardLayout(GH_Component owner) : base(owner)
    {
    }

    protected override void Layout()
    {
        base.Layout();
    }

    public ZallaLinComponent<T> OwnerCard => Owner as ZallaLinComponent<T>;

    protected override void Render(Grasshopper.GUI.Canvas.GH_Canvas canvas, System.Drawing.Graphics graphics, Grasshopper.GUI.Canvas.GH_CanvasChannel channel)
    {
        base.Render(canvas,graphics,channel);
        WindowViewHelper.ShowIdOnRhinoDeck(canvas);
    }
}

/*
 * Draws this instance's number at the top-left of the canvas's visible region, in bold 16-point
 * grey text; the number is portId minus 51120, so port 51124 shows #4.
 */
using System.Drawing;
using Evtanix;
using Grasshopper.GUI.Canvas;

namespace ZallaLin
{
    public static class WindowViewHelper
    {
        /// <summary>
        /// 在画布上显示本实例的编号#N，端口51121为#1。
        /// </summary>
        public static void ShowIdOnRhinoDeck(GH_Canvas canvas)
        {
            string id = string.Format("#{0}", EvtanixComponentManager.portId - 51120);
            using (Font font = new Font(FontFamily.GenericSansSerif, 16f, FontStyle.Bold))
            {
                canvas.Graphics.DrawString(id, font, Brushes.DimGray, canvas.Viewport.VisibleRegion.Location);
            }
        }
    }
}

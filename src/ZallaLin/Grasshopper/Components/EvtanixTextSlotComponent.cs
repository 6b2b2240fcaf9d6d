/*
 * Declares an empty class with no base type, members or behavior beyond a parameterless
 * constructor.
 */
using Evtanix;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Drawing.Drawing2D;

namespace ZallaLin.Grasshopper.Components
{
    public class EvtanixTextSlotComponent
    {
        public EvtanixTextSlotComponent()
        {
        }
    }
}

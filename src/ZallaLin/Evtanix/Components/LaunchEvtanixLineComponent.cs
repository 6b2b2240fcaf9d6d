/*
 * Grasshopper component that takes one line and passes it to the shared launch base, which
 * converts it to a native pointer through the line converter.
 */
using System;
using Grasshopper.Kernel;
using Evtanix;
using Grasshopper.Kernel.Types;
using System.Drawing;

namespace ZallaLin.Evtanix.Components
{
    public class LaunchEvtanixLineComponent : EvtanixLaunchComponent<GH_Line, IntPtr>
    {
        public LaunchEvtanixLineComponent()
          : base("发送直线", "发送直线", "建立与GAMA直线的连接", "Evtanix", "LaunchGeometry")
        {
            allocateUnmanagedRegion = true;
            m_DeleveryFun = EvtanixDataManager.ConvertGhLineToIntPtr;
            // The line, plane and vector senders set this flag too, while the mesh sender sets
            // only the allocation flag.
            marshalUnmanagedRegion = true;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddLineParameter("直线", "直线", "与GAMA连接的直线", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs are defined wholly by the base class, and this type adds only the input.
            base.RegisterOutputParams(pManager);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            base.SolveInstance(DA);
        }


        protected override Bitmap Icon => ZallaLin.Properties.Resources.LineImport.ToBitmap();

        public override Guid ComponentGuid
        {
            get { return new Guid("5BB63EFE-8306-4971-93E2-CA439E3CB252"); }
        }
    }
}

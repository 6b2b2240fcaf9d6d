/*
 * Grasshopper component that takes one vector and passes it to the shared launch base, which
 * converts it to a native pointer with the vector converter.
 */
using System;
using Grasshopper.Kernel;
using Evtanix;

using Grasshopper.Kernel.Types;
using System.Drawing;

namespace ZallaLin.Evtanix.Components
{
    public class LaunchEvtanixVectorComponent : EvtanixLaunchComponent<GH_Vector, IntPtr>
    {
        public LaunchEvtanixVectorComponent()
          : base("发送向量", "发送向量", "建立与GAMA向量的连接", "Evtanix", "LaunchGeometry")
        {
            // Both flags are set, as in the line and plane senders, while the mesh sender sets
            // only the allocation flag.
            allocateUnmanagedRegion = true;
            m_DeleveryFun = EvtanixDataManager.ConvertGhVectorToIntPtr;
            marshalUnmanagedRegion = true;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddVectorParameter("向量", "向量", "向量", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Solving and output are left wholly to the base class.
            base.SolveInstance(DA);
        }


        protected override Bitmap Icon => ZallaLin.Properties.Resources.VectorImport.ToBitmap();

        public override Guid ComponentGuid
        {
            get { return new Guid("89924F94-0888-48BA-8A34-C64E8025A99D"); }
        }
    }
}

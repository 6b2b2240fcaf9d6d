/*
 * Grasshopper component that takes one mesh and hands it to the shared launch base, which turns it
 * into a native pointer with the mesh converter.
 */
using System;
using Grasshopper.Kernel;
using Evtanix;
using Grasshopper.Kernel.Types;
using System.Drawing;


namespace ZallaLin.Evtanix.Components
{
    public class LaunchEvtanixMeshComponent : EvtanixLaunchComponent<GH_Mesh, IntPtr>
    {
        public LaunchEvtanixMeshComponent()
          : base("发送Mesh", "发送Mesh", "建立与GAMAMesh的连接", "Evtanix", "LaunchGeometry")
        {
            // Only the allocation flag is set here; unlike the line, plane and vector senders,
            // marshalUnmanagedRegion is left at its base default.
            allocateUnmanagedRegion = true;
            m_DeleveryFun = EvtanixDataManager.ConvertGHMeshToIntPtr;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "与GAMA连接的Mesh", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
        }

        /// <summary>
        /// All solving happens in the base, and this override just forwards to it.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            base.SolveInstance(DA);
        }

        protected override Bitmap Icon => ZallaLin.Properties.Resources.meshImport.ToBitmap();

        public override Guid ComponentGuid
        {
            get { return new Guid("F8FFB65A-E0D5-4229-9181-3CD7B3145652"); }
        }
    }
}

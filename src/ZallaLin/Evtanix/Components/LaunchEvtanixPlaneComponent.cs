/*
 * Grasshopper component that takes one plane and passes it to the shared launch base, which
 * converts it to a native pointer through the plane converter.
 */
using System;
using Grasshopper.Kernel;
using Evtanix;
using Grasshopper.Kernel.Types;
using System.Drawing;

namespace ZallaLin.Evtanix.Components
{
    public class LaunchEvtanixPlaneComponent : EvtanixLaunchComponent<GH_Plane, IntPtr>
    {
        public LaunchEvtanixPlaneComponent()
          : base("发送平面", "发送平面", "建立与GAMA平面的连接", "Evtanix", "LaunchGeometry")
        {
            // Both flags are set, matching the line and vector senders, whose converters also
            // yield IntPtr.
            allocateUnmanagedRegion = true;
            m_DeleveryFun = EvtanixDataManager.ConvertGhPlaneToIntPtr;
            marshalUnmanagedRegion = true;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Item access, so each solve receives one plane.
            pManager.AddPlaneParameter("平面", "平面", "平面", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            base.SolveInstance(DA);
        }


        protected override Bitmap Icon => ZallaLin.Properties.Resources.PlaneImport.ToBitmap();

        /// <summary>
        /// Fixed id Grasshopper stores in saved definitions; changing it orphans existing
        /// instances.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("8E82D2E1-7982-4384-9B79-DB232E788F3C"); }
        }
    }
}

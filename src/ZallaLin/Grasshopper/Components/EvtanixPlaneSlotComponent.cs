/*
 * Receives planes through the shared unmanaged path. The base class calls GetPlanes to fetch a
 * flat array, splits it into branches using the message's path names and counts, and outputs the
 * result as a plane tree. The input is the base class's optional pulse parameter.
 */
using Evtanix;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using System;
using System.Drawing;

namespace ZallaLin.Grasshopper.Components
{
    public class EvtanixPlaneSlotComponent : ZallaLinComponent<Plane>
    {
        public EvtanixPlaneSlotComponent() : base("接收平面", "接收平面", "接收Gama发送的平面"
            , "Evtanix", "RetriveGeometry")
        {
            // True makes RetriveObjects use getFunction rather than JSON details.
            this.allocateUnmanagedRegion = true;//启用Unmanaged内存申请
            getFunction = EvtanixDataManager.GetPlanes;
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            base.RegisterInputParams(pManager);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter
            (
                "平面", "平面", "接收Gama发送的平面", GH_ParamAccess.tree
            );
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            base.SolveInstance(DA);
            // Runs after the base solve has written the output; keeps the old value when no
            // message is stored.
            this.CreatedBy = base.message?.messageFromPort ?? this.CreatedBy;
        }

        protected override Bitmap Icon => Properties.Resources.PlaneExport.ToBitmap();
        public override Guid ComponentGuid => new Guid("1010897E-615E-45E9-9FAA-ADD2C171204F");
    }
}

/*
 * Grasshopper component with one circle-list output; the constructor passes
 * EvtanixDataManager.GetCircles and an unmanaged-region flag to the inherited base, whose solve
 * runs before CreatedBy is updated.
 */
using Grasshopper.Kernel;
using ZallaLin.Grasshopper.Components;
using System;

namespace Evtanix
{
    public class EvtanixCircleSlotComponent : ZallaLin.Grasshopper.Components.ZallaLinComponent<Rhino.Geometry.Circle>
    {
        public EvtanixCircleSlotComponent()
          : base("接收圆", "接收圆",
              "接收Gama发送的圆",
              "Evtanix", "RetriveGeometry")
        {
            allocateUnmanagedRegion = true;
            // Assigned in the constructor, so it is in place before the first SolveInstance call.
            getFunction = EvtanixDataManager.GetCircles;
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            
            // Only the inherited inputs are registered; this component adds none.
            base.RegisterInputParams(pManager);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCircleParameter("圆", "圆", "接收Gama发送的圆", GH_ParamAccess.list);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            base.SolveInstance(DA);
            // If message or its messageFromPort is null, CreatedBy keeps its previous value.
            CreatedBy = message?.messageFromPort ?? CreatedBy;
        }
        protected override System.Drawing.Bitmap Icon => ZallaLin.Properties.Resources.ExportCircle.ToBitmap();

        public override Guid ComponentGuid
        {
            // Grasshopper identifies saved instances of the component by this GUID, so it must not
            // change.
            get { return new Guid("DEF8BA58-1466-4BA9-9406-B24509A4BA4F"); }
        }
    }
}

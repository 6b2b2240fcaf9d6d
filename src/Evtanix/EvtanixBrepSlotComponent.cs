using System;
using Grasshopper.Kernel;
using Rhino.Geometry;

using ZallaLin.Grasshopper.Components;

namespace Evtanix
{
    /// <summary>
    /// Evtanix BrepSlotComponent
    /// </summary>
    public class EvtanixBrepSlotComponent : ZallaLin.Grasshopper.Components.ZallaLinComponent<Brep>
    {
        /// <summary>
        /// Initializes a new instance of the EvtanixBrepSlotComponent.cs class.
        /// </summary>
        public EvtanixBrepSlotComponent()
          : base("接收Brep", "接收Brep", "接收Gama发送的Brep", "Evtanix", "RetriveGeometry")
        {
            // GetBreps does not hand back the received Brep. It rebuilds each one as a trimmed
            // planar Brep from its edges, and zero entries come back as null.
            this.allocateUnmanagedRegion = true;
            this.getFunction = EvtanixDataManager.GetBreps;
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            base.RegisterInputParams(pManager);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "Brep", "接收Gama发送的Brep", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            base.SolveInstance(DA);
            // Keeps CreatedBy unchanged when no message has arrived yet.
            CreatedBy = message?.messageFromPort ?? CreatedBy;
        }

        protected override System.Drawing.Bitmap Icon => ZallaLin.Properties.Resources.BrepExport.ToBitmap();

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            // Documents that already contain this component locate it by this GUID.
            get { return new Guid("ECFC7C37-BB91-4906-9BD4-39B8337E9D1E"); }
        }

    }
}

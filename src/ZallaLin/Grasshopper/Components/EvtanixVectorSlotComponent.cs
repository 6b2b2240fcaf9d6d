using Evtanix;

using ZallaLin.Properties;

using Grasshopper.Kernel;

using Rhino.Geometry;


using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace ZallaLin.Grasshopper.Components
{
    /// <summary>
    /// Receives vectors sent back by Evtanix; the base class does the fetch through getFunction and
    /// this class only declares the tree output.
    /// </summary>
    public class EvtanixVectorSlotComponent : ZallaLinComponent<Vector3d>
    {

        public EvtanixVectorSlotComponent() : base("接收向量", "接收向量", "接收Gama发送的向量", "Evtanix", "RetriveGeometry")
        {
           
            allocateUnmanagedRegion = true;
            getFunction = EvtanixDataManager.GetVectors;

        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            base.RegisterInputParams(pManager);
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {

            pManager.AddVectorParameter("向量", "向量", "接收Gama发送的向量", GH_ParamAccess.tree);



        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {

            base.SolveInstance(DA);
            // message is filled by HandleEvtanixMessage or SetInitCode; a card placed before any message has none.
            CreatedBy = message?.messageFromPort ?? CreatedBy;
        }

        protected override Bitmap Icon => Resources.VectorExport.ToBitmap();



        public override Guid ComponentGuid => new Guid("{87D844DE-9F6C-488C-AFC0-2DF9C69EFCAA}");
    }
}

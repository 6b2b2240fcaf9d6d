/*
 * Exposes arcs received from another application as a Grasshopper output tree. The constructor
 * turns on the unmanaged-region flag and gives the base EvtanixDataManager.GetArcs as its reader.
 * GetArcs copies Arc structs out of native memory, keyed by braced component and instance GUID
 * strings.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;

using ZallaLin.Grasshopper.Components;

namespace Evtanix
{
    /// <summary>
    /// 二维圆弧接收端
    /// </summary>
    public class EvtanixArcSlotComponent : ZallaLin.Grasshopper.Components.ZallaLinComponent<Arc>
    {
        public EvtanixArcSlotComponent()
          : base("接收圆弧", "接收圆弧", "接收Gama发送的圆弧",
                 "Evtanix", "RetriveGeometry")
        {
            this.allocateUnmanagedRegion = true;
            // GetArcs returns null rather than an empty array when the native side hands back a
            // zero pointer.
            this.getFunction = EvtanixDataManager.GetArcs;
        }

        /// <summary>
        /// 输入的属性面板
        /// </summary>
        /// <param name="pManager"></param>
        protected override void RegisterInputParams(GH_InputParamManager pManager) => base.RegisterInputParams(pManager);


        /// <summary>
        /// 输出的属性面板
        /// </summary>
        /// <param name="pManager"></param>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddArcParameter("圆弧", "圆弧", "接收Gama发送的圆弧", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            base.SolveInstance(DA);
            // A null message leaves CreatedBy as it was instead of clearing it.
            CreatedBy = message?.messageFromPort ?? CreatedBy;
        }

        protected override System.Drawing.Bitmap Icon => ZallaLin.Properties.Resources.ArcExport.ToBitmap();

        /// <summary>
        /// 组件的GUID
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("C5C9CFDC-4EA5-4D1C-9A26-08F530AB8FB5"); }
        }

    }
}

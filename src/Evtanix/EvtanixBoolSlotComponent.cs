/*
 * Exposes boolean values received from another application as a Grasshopper output tree. Unlike
 * the arc and brep receivers, it leaves the unmanaged-region flag off and sets no reader function,
 * so its values do not pass through EvtanixDataManager's native-memory readers.
 */
using System;
using Grasshopper.Kernel;

using ZallaLin.Grasshopper.Components;

namespace Evtanix
{
    /// <summary>
    /// 布尔类型的数据接收端
    /// </summary>
    public class EvtanixBoolSlotComponent : ZallaLin.Grasshopper.Components.ZallaLinComponent<bool>
    {
        /// <summary>
        /// 初始化组件
        /// </summary>
        public EvtanixBoolSlotComponent()
          : base("接收布尔值", "接收布尔值", "接收Gama发送的布尔值",
                "Evtanix", "RetriveBasic")
        {
            // Booleans are plain values, so the flag stays false. The arc and brep receivers set
            // it true and supply a reader.
            this.allocateUnmanagedRegion = false;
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
            pManager.AddBooleanParameter("布尔值", "布尔值", "接收Gama发送的布尔值", GH_ParamAccess.tree);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            base.SolveInstance(DA);
            // When message is null the previous CreatedBy is kept, so a solve without a new
            // message does not clear it.
            CreatedBy = message?.messageFromPort ?? CreatedBy;
        }

        protected override System.Drawing.Bitmap Icon => ZallaLin.Properties.Resources.boolImport.ToBitmap();

        /// <summary>
        /// 组件的GUID
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("2C666521-D72C-446B-BD0C-1A7040945407"); }
        }
    }
}

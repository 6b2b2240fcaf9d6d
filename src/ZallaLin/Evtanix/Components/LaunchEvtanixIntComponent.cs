/*
 * Grasshopper component that takes one integer and hands it to the shared launch base, which
 * converts it with the integer converter and does all solving and output.
 */
using System;
using Grasshopper.Kernel;
using Evtanix;
using Grasshopper.Kernel.Types;
using System.Drawing;

namespace ZallaLin.Evtanix.Components
{
    public class LaunchEvtanixIntComponent : EvtanixLaunchComponent<GH_Integer, Int32>
    {
        public LaunchEvtanixIntComponent()
          : base("发送整数", "发送整数", "发送整数", "Evtanix", "LaunchBasic")
        {
            // Kept false because the delivered type is a plain Int32, while the geometry senders,
            // which deliver IntPtr, set it true.
            allocateUnmanagedRegion = false;
            m_DeleveryFun = EvtanixDataManager.ConvertGHIntToInt;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("整数", "整数", "整数", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            base.SolveInstance(DA);
        }


        protected override Bitmap Icon => ZallaLin.Properties.Resources.IntImport.ToBitmap();

        /// <summary>
        /// Fixed id Grasshopper uses to recognise saved instances.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("5CF486FC-1E78-4599-9155-3E39CA10416D"); }
        }
    }
}

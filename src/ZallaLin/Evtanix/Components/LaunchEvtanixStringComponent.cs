/*
 * Grasshopper component that takes one text item and hands it to the shared launch base, which
 * delivers it as a managed String through the string converter.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Evtanix;
using System;
using System.Drawing;

namespace ZallaLin.Evtanix.Components
{
    public class LaunchEvtanixStringComponent : EvtanixLaunchComponent<GH_String, String>
    {
        public LaunchEvtanixStringComponent()
          : base("发送字符串", "发送字符串", "发送字符串", "Evtanix", "LaunchBasic")
        {
            // False, as in the integer sender, since String is a managed type rather than an
            // IntPtr.
            allocateUnmanagedRegion = false;
            m_DeleveryFun = EvtanixDataManager.ConvertGHStringToString;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Item access, so each solve gets one string.
            pManager.AddTextParameter("字符串", "字符串", "与GAMA连接的字符串", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            base.SolveInstance(DA);
        }

        protected override Bitmap Icon => ZallaLin.Properties.Resources.StrImport.ToBitmap();

        /// <summary>
        /// Fixed component id, which must stay stable.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("517BD1B8-35F7-449F-87A3-15C06918A7DA"); }
        }
    }
}

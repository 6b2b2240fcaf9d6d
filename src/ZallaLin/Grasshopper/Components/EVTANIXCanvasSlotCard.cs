/*
 * Acts as the canvas-level receiver slot. It restores a tree of GUIDs sent as JSON and uses that
 * tree to decide whether to signal a named cross-process event. It then blocks the Grasshopper
 * solve until another event fires, and passes a message event downstream. SolveInstance fixes the
 * order: read data only when nothing feeds the input, run SetOriginCardConditions, then wait
 * either on the upstream pulse's handle or on the named receive event. The tree's branches are
 * read by index: branch 0 lists slot component GUIDs, branch 1 launch component GUIDs and branch 2
 * the event GUID.
 */
using Evtanix;
using ZallaLin.Evtanix.Components;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ZallaLin.Grasshopper.Components
{
    public class EVTANIXCanvasSlotCard : ZallaLinComponent<Guid>
    {
        public EVTANIXCanvasSlotCard() : base(
            "接收GAMA画布", "接收GAMA画布", "接收Gama发送的画布"
            , "Evtanix", "RetriveBasic")
        {
            // False makes the inherited RetriveObjects deserialize JSON details; getFunction stays
            // null for this class and is never called.
            this.allocateUnmanagedRegion = false;//禁用Unmanaged内存申请
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter
           (
               "数据脉冲", "数据脉冲", "接收的gama画布的数据脉冲", GH_ParamAccess.item
           );
            // Optional so the card can solve with nothing wired in; an unwired input is exactly
            // what makes RebuildComponent return true for this class.
            this.Params.Input[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter
            (
                "数据脉冲", "数据脉冲", "接收的gama画布的数据脉冲", GH_ParamAccess.item
            );
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Keeps the previous CreatedBy while no message has been stored yet.
            this.CreatedBy = base.message?.messageFromPort ?? this.CreatedBy;
            MessageEvent evtanixIncomingDataEvent = null;
            // False when the pulse input is unwired or empty, which selects the WaitForMessageSent
            // branch below.
            bool canvasEventReceived = DA.GetData(0, ref evtanixIncomingDataEvent);

            if (RebuildComponent())
            {
                RetriveObjects();
            }
            SetOriginCardConditions();

            if (canvasEventReceived)
            {
                WaitForMessageBack(evtanixIncomingDataEvent);
            }
            else
            {
                WaitForMessageSent();
            }
            // Outputs the MessageEvent built in HandleEvtanixMessage; it is null until a message
            // for this instance has been handled.
            DA.SetData(0, this.canvasEvent);
        }

        private void SetOriginCardConditions()
        {
            List<IGH_DocumentObject> documentObjects = EvtanixComponentManager.Instance.evtanixComponents;
            bool componentReceiving = false;
            // At least three branches are required because branch 1 and branch 2 are read by index
            // below.
            if (ComponentData.Paths.Count < 3) return;
            var LaunchEvtanixCanvasComponents = ComponentData?.Branch(1);
            if (LaunchEvtanixCanvasComponents == null) return;

            foreach (var documentObject in documentObjects)
            {
                if (documentObject is LaunchEvtanixCanvasComponent)
                {
                    LaunchEvtanixCanvasComponent launchEvtanixComponent = (LaunchEvtanixCanvasComponent)documentObject;
                    if (LaunchEvtanixCanvasComponents.Contains(launchEvtanixComponent.EvtanixInstanceGuid))
                    {
                        componentReceiving = true;
                        break;
                    }
                }
            }

            // The event is signaled only when no registered launch component's instance GUID
            // appears in branch 1; its name is the first GUID of branch 2.
            if (!componentReceiving)
            {
                Guid evtanixEventGuid = ComponentData.Branch(2).First();
                IntPtr evtanixDevent = UnsafeEvtanixDiapatcherMethods.OpenEVTANIXEvent(evtanixEventGuid.ToString());
                if (evtanixDevent != IntPtr.Zero)
                {
                    UnsafeEvtanixDiapatcherMethods.SetEVTANIXEvent(evtanixDevent);
                    UnsafeEvtanixDiapatcherMethods.CloseEVTANIXEvent(evtanixDevent);
                }
            }
        }
        private void WaitForMessageSent()
        {
            #region 判断是否进入等待状态
            // Waits only when branch 0 exists and the number of output-side components equals the
            // number of entries in branch 0; for example, 3 listed slots with 2 wired returns
            // without blocking.
            bool canvasComponentOutputConnectedExisted = componentData.BranchCount > 0 && GetOutputSideComponents().Count() == componentData.Branch(0).Count();
            if (!canvasComponentOutputConnectedExisted) return;
            #endregion

            IntPtr gamevent = UnsafeEvtanixDiapatcherMethods.OpenEVTANIXEvent(receiveEventMessage.ToString());
            if (gamevent != IntPtr.Zero)
            {
                // Blocks the solving thread, with the largest timeout value the call accepts,
                // until the event named by receiveEventMessage (set by PreBuild from getMessageId)
                // is signaled.
                UnsafeEvtanixDiapatcherMethods.WaitEVTANIXEvent(gamevent, ulong.MaxValue);
            }
            UnsafeEvtanixDiapatcherMethods.CloseEVTANIXEvent(gamevent);
        }

        private void WaitForMessageBack(MessageEvent lanunchMessageEvent)
        {
            // Uses the handle carried by the upstream card's pulse and closes it here once the
            // wait returns.
            IntPtr gamevent = lanunchMessageEvent.eventHandler;
            if (gamevent != IntPtr.Zero)
            {
                UnsafeEvtanixDiapatcherMethods.WaitEVTANIXEvent(gamevent, ulong.MaxValue);
                UnsafeEvtanixDiapatcherMethods.CloseEVTANIXEvent(gamevent);
            }
        }

        protected override Bitmap Icon => Properties.Resources.file_Export.ToBitmap();

        public override Guid ComponentGuid => new Guid("95179615-7AF4-4B0B-9A71-3F55DB89F75E");
    }
}

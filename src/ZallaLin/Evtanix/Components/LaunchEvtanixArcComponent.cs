/*
 * Defines the Grasshopper cards that send Grasshopper values to Evtanix. Most senders derive from
 * EvtanixLaunchComponent with a Goo input type and a delivered value type. Their constructor sets
 * whether an unmanaged region is allocated and which converter m_DeleveryFun holds, and they
 * register one tree input and hand solving to the base class. The canvas sender solves on its own:
 * it gathers Evtanix instance guids from upstream launch cards and downstream canvas slot cards
 * into a branched tree, creates named events, sends on a background thread and outputs a
 * MessageEvent at once.
 */
using Evtanix;
using ZallaLin.Grasshopper.Components;
using ZallaLin.Properties;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace ZallaLin.Evtanix.Components
{
    /// <summary>
    /// Sends arcs: each GH_Arc becomes an IntPtr through ConvertGhArcToIntPtr, with both
    /// allocateUnmanagedRegion and marshalUnmanagedRegion turned on.
    /// </summary>
    public class LaunchEvtanixArcComponent : EvtanixLaunchComponent<GH_Arc,IntPtr>
    {
        
        public LaunchEvtanixArcComponent() : base("发送圆弧","发送圆弧" ,"建立与GAMA圆弧的连接","Evtanix", "LaunchGeometry")
        {
            // The flags and converter are set in the constructor, so they are already in place
            // when the base SolveInstance first runs.
            this.allocateUnmanagedRegion = true;
            m_DeleveryFun =  EvtanixDataManager.ConvertGhArcToIntPtr;
            this.marshalUnmanagedRegion = true;
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {

            // Tree access hands the whole data tree to the base solve, so branch paths are kept
            // rather than the card running once per item.
            pManager.AddArcParameter("圆弧", "圆弧", "圆弧", GH_ParamAccess.tree);
         
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // The card adds no outputs of its own; whatever the base registers is the full output
            // set.
            base.RegisterOutputParams(pManager);
           
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
           
            base.SolveInstance(DA);
            // The target number is ConnectTo minus a fixed offset, and the message is rebuilt on
            // every solve after the base send.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, string.Format(" 当前本卡片正在遥控Gama(#{0}),双击卡片可修改遥控目标",this.ConnectTo-52230));
         
        }

         protected override Bitmap Icon =>  Resources.ArcImport.ToBitmap();
      


        /// <summary>
        /// Grasshopper identifies the card in saved definitions by this Guid, so changing it breaks
        /// files that already contain the card.
        /// </summary>
        public override Guid ComponentGuid => new Guid("{F6DFD725-63FE-446D-A823-F1C59BBF0D4F}");
    }



    /// <summary>
    /// Sends booleans as plain bool values through ConvertGhBoolToBool, so no unmanaged region is
    /// requested.
    /// </summary>
    public class LaunchEvtanixBoolComponent : EvtanixLaunchComponent<GH_Boolean,bool>
    {
        public LaunchEvtanixBoolComponent() : base("发送布尔值","发送布尔值" ,"建立与GH布尔值的连接","Evtanix","LaunchBasic")
        {

            this.allocateUnmanagedRegion = false;
            m_DeleveryFun = EvtanixDataManager.ConvertGhBoolToBool;
            }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("布尔值", "布尔值", "布尔值", GH_ParamAccess.tree);
           
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
           
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
          
            base.SolveInstance(DA);
        }

        protected override Bitmap Icon => Resources.boolExport.ToBitmap();


        public override Guid ComponentGuid => new Guid("{E3916050-8B95-4674-A058-4193ED24814A}");
    }
    /// <summary>
    /// Sends Breps through ConvertGHBrepToIntPtr into an allocated unmanaged region;
    /// marshalUnmanagedRegion is left at whatever the base sets.
    /// </summary>
    public class LaunchEvtanixBrepComponent : EvtanixLaunchComponent<GH_Brep,IntPtr>
    {
        public LaunchEvtanixBrepComponent() : base("发送Brep","发送Brep" ,"建立与GamaBrep的连接","Evtanix","LaunchGeometry")
        {
            allocateUnmanagedRegion = true;
            m_DeleveryFun = EvtanixDataManager.ConvertGHBrepToIntPtr;
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {

            pManager.AddBrepParameter("Brep", "Brep", "Brep", GH_ParamAccess.tree);
            
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
          
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
           
            base.SolveInstance(DA);
         
           
        }

        protected override Bitmap Icon => Resources.BrepImport.ToBitmap();




        public override Guid ComponentGuid => new Guid("{2A11A4F3-4800-45DA-A8E2-953F244732B9}");
    }





    /// <summary>
    /// Synchronises several cards: instead of sending its own input values, it sends the guids of
    /// the cards around it and signals the downstream canvas slot cards when done.
    /// </summary>
    public class LaunchEvtanixCanvasComponent : EvtanixLaunchComponent<GH_ObjectWrapper,Guid>
    {
    
        public LaunchEvtanixCanvasComponent() : base("发送GH画布","发送GH画布" ,"同步多个卡片的数据传递。","Evtanix","LaunchBasic")
        {

                allocateUnmanagedRegion = true;
            // The converter unboxes Value as a Guid, so a wrapper holding any other type, or null,
            // throws instead of being converted.
            m_DeleveryFun = (guidGoo) => { return (Guid)guidGoo.Value; };

        }

        public override Guid ComponentGuid => new Guid("{B5514CB7-064D-4EB0-86D9-CBA6B1754965}");
    

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            
            // List access is used because the pulses only gate the solve; their contents are never
            // read.
            pManager.AddGenericParameter("数据脉冲", "数据脉冲", "接收的gama画布的数据脉冲", GH_ParamAccess.list);
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {

         
            List<GH_ObjectWrapper> pulses = new List<GH_ObjectWrapper>();
            // With no pulse data the solve stops here, and the output is left unset for this run.
            if (!DA.GetDataList<GH_ObjectWrapper>(0, pulses))
            {
                return;
            }

                GH_Structure< GH_ObjectWrapper> guidTree = new GH_Structure<GH_ObjectWrapper>();
                // Only sources wired into input 0 whose owning object implements ILaunchCard are
                // kept; these are the cards told to launch before the tree is sent.
                List<ILaunchCard> evtanixLaunchCards = base.Params.Input[0].Sources.Where(q => {
                    return q.Attributes.Parent.DocObject is ILaunchCard;
                }).Where(q => q != null).Select(q => { 
                    return q.Attributes.Parent.DocObject as ILaunchCard; }).ToList();
               // Branch 0 holds the Evtanix instance guids of the upstream launch cards.
               List< GH_ObjectWrapper> branchList= evtanixLaunchCards.Select(q =>
                {
                    GH_ObjectWrapper gH_ObjectWrapper = new GH_ObjectWrapper();
                    gH_ObjectWrapper.Value = q.EvtanixInstanceGuid;
                    return gH_ObjectWrapper;
                }).ToList();
                guidTree.AppendRange(branchList);

            // Only downstream objects that are EVTANIXCanvasSlotCard are kept, and each is reduced
            // to its Evtanix instance guid.
            List<IGH_DocumentObject> documentObjects = this.GetOutputSideComponents();
           List< GH_ObjectWrapper> canvasGuid = documentObjects.Where(q =>{ return q is EVTANIXCanvasSlotCard; }).Where(q => q != null).Select(q => { 
                 
                   GH_ObjectWrapper gH_ObjectWrapper = new GH_ObjectWrapper();
                            gH_ObjectWrapper.Value = ((EVTANIXCanvasSlotCard)q).EvtanixInstanceGuid;
                            return gH_ObjectWrapper;

            }).ToList();
            // Example: two slot cards downstream give branch 1 two guids and branch 2 one event
            // guid. With none, the tree keeps only branch 0 and outPutReceiveEvent stays
            // IntPtr.Zero.
            bool hasLaunchMessage = canvasGuid.Count>0 ;
           

            var eventGuid = System.Guid.NewGuid();
            IntPtr outPutReceiveEvent = IntPtr.Zero;
                if (hasLaunchMessage)
                {
                      guidTree.AppendRange(canvasGuid, new GH_Path(1));
                       guidTree.AppendRange(new List<GH_ObjectWrapper> { new GH_ObjectWrapper() { Value = eventGuid } }, new GH_Path(2));
                // The event is named by the same guid string stored in branch 2, which is the name
                // SetOriginCardConditions later opens on slot cards.
                outPutReceiveEvent = UnsafeEvtanixDiapatcherMethods.CreateEVTANIXEvent(eventGuid.ToString());
            }
            
                // A fresh name is made on each solve, so this run's event never shares a name with
                // an earlier run's.
                this.receiveEventMessage = System.Guid.NewGuid();
            
               var receiveMessageEvent=UnsafeEvtanixDiapatcherMethods.CreateEVTANIXEvent(receiveEventMessage.ToString());
                // Sending runs off the UI thread so the canvas does not block while Evtanix answers.
                System.Threading.Thread sendThread = new(() =>
                {
                try
                    {
                        foreach (var cardItem in evtanixLaunchCards)
                        {
                            // Upstream cards launch first, so their data is sent before the guid
                            // tree that refers to them.
                            cardItem.LaunchMessageByCanvasProxy();
                        }

                        // The guid tree goes through the shared send path with the Guid unboxing
                        // converter.
                        SolveEvtanixInstance(guidTree, m_DeleveryFun);


                    // The event is set before it is closed so waiters are released, and it is also
                    // set in the catch block. Nothing waiting on it is left hanging when Evtanix is
                    // not running.
                    UnsafeEvtanixDiapatcherMethods.SetEVTANIXEvent(receiveMessageEvent);
                    UnsafeEvtanixDiapatcherMethods.CloseEVTANIXEvent(receiveMessageEvent);
                    // Slot cards are signalled only on the success path, after the tree has been
                    // sent.
                    SetOriginCardConditions();

                }
                catch (Exception ex)
                    {

                    // Any exception, not only a missing Evtanix, is reported with this message and
                    // its own text. The handle is set and closed here too.
                    RhinoApp.WriteLine("Gama未启动，请启动Gama: {0}", ex.Message);
                    UnsafeEvtanixDiapatcherMethods.SetEVTANIXEvent(receiveMessageEvent);
                    UnsafeEvtanixDiapatcherMethods.CloseEVTANIXEvent(receiveMessageEvent);
                    
                    }


                });
                // The thread is not joined: SolveInstance returns while sending may still be
                // running.
                sendThread.Start();

            // The MessageEvent is output straight away, carrying the event handle (IntPtr.Zero
            // when no slot card was found) and its guid, so downstream cards get it before the
            // send ends.
            global::Evtanix.MessageEvent messageEvent = new MessageEvent();
            messageEvent.eventHandler = outPutReceiveEvent;
            messageEvent.eventGuid = eventGuid;
            DA.SetData(0,messageEvent);


        }
        /// <summary>
        /// Scans every component known to EvtanixComponentManager for slot cards whose branch 1
        /// lists this card's instance guid, then opens, sets and closes the named event whose guid
        /// is first in that card's branch 2. It runs on the send thread.
        /// </summary>
        private void SetOriginCardConditions()
        {
            var documents = EvtanixComponentManager.Instance.evtanixComponents;
            foreach (var documentItem in documents)
            {
                if (documentItem is EVTANIXCanvasSlotCard)
                {
                   var canvasCardItem = (EVTANIXCanvasSlotCard)documentItem;
                    // At least three branches are needed, since branches 1 and 2 are both read
                    // below.
                    if(canvasCardItem.ComponentData.BranchCount<3) continue;
                   var registeredLaunchGuids = canvasCardItem.ComponentData?.Branch(1);
                    if (registeredLaunchGuids == null) continue;
                    if (registeredLaunchGuids.Contains(this.EvtanixInstanceGuid))
                    {
                        // Only the first item of branch 2 is used; in the layout built by
                        // SolveInstance that branch holds a single event guid.
                        var eventGuid = canvasCardItem.ComponentData.Branch(2).First();
                        var eventHandle = UnsafeEvtanixDiapatcherMethods.OpenEVTANIXEvent(eventGuid.ToString());
                        // The handle is opened only long enough to set it and is closed at once,
                        // so the event object itself is not kept alive here.
                        UnsafeEvtanixDiapatcherMethods.SetEVTANIXEvent(eventHandle);
                        UnsafeEvtanixDiapatcherMethods.CloseEVTANIXEvent(eventHandle);
                    }

                }
            }
        }
        protected override Bitmap Icon => Resources.file_Import.ToBitmap();
      

    }

    /// <summary>
    /// Sends circles through ConvertGhCircleToPtr into an allocated unmanaged region.
    /// </summary>
    public class LaunchEvtanixCircleComponent : EvtanixLaunchComponent<GH_Circle,IntPtr>
    {
        public LaunchEvtanixCircleComponent() : base("发送圆","发送圆" ,"建立与GAMA圆的连接","Evtanix","LaunchGeometry")
        {
            this.allocateUnmanagedRegion = true;
            m_DeleveryFun = EvtanixDataManager.ConvertGhCircleToPtr;
            // Like the arc sender, the circle sender also sets marshalUnmanagedRegion.
            this.marshalUnmanagedRegion = true;
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {

            pManager.AddCircleParameter("圆", "圆", "圆形", GH_ParamAccess.tree);
            
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
            
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            
            base.SolveInstance(DA);
         
            
        }

        protected override Bitmap Icon => Resources.ImportCircle.ToBitmap();




        public override Guid ComponentGuid => new Guid("{4AAF45F4-F95E-43DA-AB0B-D4411DEEBD42}");
    }

    /// <summary>
    /// Sends curves through ConvertGHCurveToIntPtr into an allocated unmanaged region, with no
    /// marshal flag set here.
    /// </summary>
    public class LaunchEvtanixCurveComponent : EvtanixLaunchComponent<GH_Curve,IntPtr>
    {
     
        public LaunchEvtanixCurveComponent() : base("发送曲线","发送曲线" ,"建立GH与GAMA曲线的连接","Evtanix","LaunchGeometry")
        {
            allocateUnmanagedRegion = true;
            m_DeleveryFun =  EvtanixDataManager.ConvertGHCurveToIntPtr;
        }

        public override Guid ComponentGuid => new Guid("{E7CBAA6A-AE89-450B-AE03-BB4B86096BBB}");
    

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {

            pManager.AddCurveParameter("曲线", "曲线", "与GAMA连接的曲线", GH_ParamAccess.tree);
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
           
            base.SolveInstance(DA);
        }

        protected override Bitmap Icon => Resources.CurveImport.ToBitmap();

        
    }






    /// <summary>
    /// Sends numbers as plain double values through ConvertGHDoubleToDouble, so no unmanaged region
    /// is requested.
    /// </summary>
    public class LaunchEvtanixDoubleComponent : EvtanixLaunchComponent<GH_Number,double>
    {
        public LaunchEvtanixDoubleComponent() : base("发送浮点数","发送浮点数" ,"发送浮点数","Evtanix", "LaunchBasic")
        {
            this.allocateUnmanagedRegion = false;
            m_DeleveryFun = EvtanixDataManager.ConvertGHDoubleToDouble;
  }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {

            pManager.AddNumberParameter("浮点数", "浮点数", "浮点数", GH_ParamAccess.tree);
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
          
            base.SolveInstance(DA);
        }

        protected override Bitmap Icon => Resources.DoubleImport.ToBitmap();


        public override Guid ComponentGuid => new Guid("{FE65AA35-E3B2-432A-8DB3-ECE02C754B4F}");
    }
}

using System;

using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using IPgwRemoteMessageProtocol;

namespace Evtanix
{
    /// <summary>
    /// The response card of the evtanix message.
    /// </summary>
    public abstract class EvtanixResponseCard : GH_Component
    {
        /// <summary>
        /// The GUID of GHA document.
        /// </summary>
        private Guid m_EvtanixInstanceGuid;

        /// <summary>
        /// The EvtanixMessageEventArgs represent the type, content of the message sent from the specific EvtanixCanvas.
        /// You need to find the componennt which can respond such type of the message, so that please refer to the belows code:
        /// <code>
        /// protected override void SolveInstance(IGH_DataAccess DA)
        /// {
        ///    base.SolveInstance(DA);
        ///    CreatedBy = message?.messageFromPort ?? CreatedBy;
        /// } 
        /// </code>
        /// </summary>
        protected EvtanixMessageEventArgs message;

        /// <summary>
        /// The SendEventGuid is defined by the sender, outputed by the slot component.
        /// </summary>
        protected Guid sendEventMessage;

        /// <summary>
        /// The ReceiveEventGuid is defined by the receiver.
        /// 本组件与Sender之间的桥梁
        /// </summary>
        protected Guid receiveEventMessage;

        /// <summary>
        /// Indicating whether the slot output unmanaged region.
        /// </summary>
        protected bool allocateUnmanagedRegion;

        /// <summary>
        /// Indicating whether the slot component is both as input and output,
        /// like the Brep App do.
        /// </summary>
        protected bool marshalUnmanagedRegion;

        /// <summary>
        /// Handles the evtanix message sent by another Evtanix Application instance.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public abstract void HandleEvtanixMessage(EvtanixComponentManager sender, EvtanixMessageEventArgs e);

        public abstract void LinkEvtanixCanvas();

        /// <summary>
        /// Only marshalUnmanagedRegion is set here. allocateUnmanagedRegion keeps its default of
        /// false unless a subclass sets it, as the slot constructors do.
        /// </summary>
        protected EvtanixResponseCard(string name, string nickname, string description, string category, string subCategory) : base(name, nickname, description, category, subCategory)
        {
            // A slot that is both input and output sets this to true after the base constructor
            // runs.
            this.marshalUnmanagedRegion = false;
        }

        /// <summary>
        /// Obtaining the ZallaLinComponent downstream.
        /// </summary>
        /// <returns>The List of the IGH_DocumentObject downstream.</returns>
        protected List<IGH_DocumentObject> GetOutputSideComponents()
        {
            // Only the first output's recipients whose parent is an EvtanixResponseCard are kept.
            // There is no Distinct, so a component with two inputs wired to this output appears
            // twice. This throws if the component has no outputs.
            return base.Params.Output[0].Recipients.
                Where(q => q.Attributes.Parent?.DocObject as EvtanixResponseCard != null).
                Where((IGH_Param q) => q != null).Select((IGH_Param q) => q.Attributes.Parent.DocObject).ToList();
        }

        /// <summary>
        /// Obtaining the ZallaLinComponent upstream.
        /// </summary>
        /// <returns>The List of the IGH_DocumentObject upstream.</returns>
        protected List<IGH_DocumentObject> GetInputSideComponents()
        {
            // The mirror of GetOutputSideComponents, covering the first input's sources only.
            // Duplicates are kept the same way, and this throws if there are no inputs.
            return base.Params.Input[0].Sources.
                Where(q => q.Attributes.Parent?.DocObject as EvtanixResponseCard != null).
                Where((IGH_Param q) => q != null).Select((IGH_Param q) => q.Attributes.Parent.DocObject).ToList();
        }

        /// <summary>
        /// The EvtanixInstanceGuid represent a specific instance of GH_Document, as a unique identifier.
        /// </summary>
        /// <returns>The guid associated with GH_Document ancestor instance.</returns>
        public Guid EvtanixInstanceGuid
        {
            get
            {
                return m_EvtanixInstanceGuid;
            }
            set
            {
                m_EvtanixInstanceGuid = value;
            }
        }

        /// <summary>
        /// Getting the event message which registered in the EvtanixComponentManager;
        /// 上游发送数据过来时，在此事件中订阅；
        /// </summary>
        public Guid ReceiveEventMessage
        {
            // Read-only here. Subclasses set receiveEventMessage directly.
            get { return receiveEventMessage; }
        }
    }
}

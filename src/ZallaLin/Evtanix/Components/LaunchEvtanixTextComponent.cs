/*
 * Plain class holding only an empty constructor, with no Grasshopper base.
 */
namespace ZallaLin.Evtanix.Components;

public class LaunchEvtanixTextComponent
{
        public LaunchEvtanixTextComponent()
   {
    }
}

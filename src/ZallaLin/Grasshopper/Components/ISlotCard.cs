/*
 * Contract for an object that links itself to a canvas in one call.
 */
namespace ZallaLin.Grasshopper.Components;

public interface ISlotCard
{
    void LinkEvtanixCanvas();
}

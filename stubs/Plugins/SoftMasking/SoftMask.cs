// Stand-in for the SoftMask plug-in (SoftMasking): an inert UI component (the game only imports its namespace).
namespace SoftMasking
{
    public partial class SoftMask : UnityEngine.EventSystems.UIBehaviour { }
}

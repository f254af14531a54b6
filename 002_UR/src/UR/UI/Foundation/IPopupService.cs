/*
 * Declares popup opening, answering and closing keyed by LayerEntry, plus a presenter told of
 * either an answer or a cancel.
 */
using UnityEngine.UIElements;

namespace UR.UI.Foundation
{
    public interface IPopupService
    {
        LayerEntry Open(LayerRequest request);

        void Answer(LayerEntry entry, object answer);

        void Close(LayerEntry entry);
    }

    public interface IPopupPresenter
    {
        void OnAnswer(LayerEntry entry, object answer);
        void OnCancel(LayerEntry entry);
    }
}

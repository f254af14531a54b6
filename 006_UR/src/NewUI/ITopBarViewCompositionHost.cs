/*
 * Gives a TopBar composition the document and bar element. It also offers steps to mount the root,
 * add the avatar, identity, wallet, chat, nav slot, club chat and menu, and attach the bar.
 */
using UnityEngine.UIElements;

namespace NewUI
{
    public interface ITopBarViewCompositionHost
    {
        void MountRoot();
        UIDocument document { get; }
        VisualElement bar { get; }
        void AddAvatar();
        void AddIdentity();
        void AddWallet();
        void AddChat();
        void AddNavSlot();
        void AddClubChat();
        void AddMenu();
        void AttachBar();
    }
}

/*
 * Player id and balance, FAQ state and actions, and an asynchronous load of bet amounts that the
 * slot machine screen reads from its host.
 */
using System.Collections.Generic;

namespace UR.Game.Screens.SlotMachine {
    public interface ISlotMachineServices {
        long PlayerId { get; }
        long Clintz { get; }

        bool FaqSeen { get; }
        void MarkFaqSeen();
        void ShowFaq();

        void LoadBets(System.Action<List<int>> done);
    }
}

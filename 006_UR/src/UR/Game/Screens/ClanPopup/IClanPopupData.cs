/*
 * Gives the ClanPopup its clans, rift availability and factions, rift info loading with a done
 * callback, per-clan ClanProgress and screen views by id.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.ClanPopup
{
    public interface IClanPopupData
    {
        IEnumerable<Clan> Clans { get; }
        bool RiftAvailable { get; }
        List<RiftFaction> Factions { get; }
        void LoadRiftInfos(Action done);
        ClanProgress Progress(Clan c);
        void ScreenView(string id);
    }
}

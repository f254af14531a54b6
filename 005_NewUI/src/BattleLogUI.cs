/*
 * Keeps battle log text with the newest entry first, and pushes it to the current fight HUD when
 * one exists.
 */
using UnityEngine;

public class BattleLogUI : MonoBehaviour
{
    public static BattleLogUI Instance;
    string log = "";

    public BattleLogUI()
    {
        // The most recently constructed instance becomes the shared one.
        Instance = this;
    }

    public void ClearLogs()
    {
        log = "";
    }

    public void AddToLog(string l)
    {
        // Adding "B" after "A" gives "B\n\nA".
        log = l + "\n\n" + log;
        // While the HUD or its log panel is absent, entries still accumulate and appear on the
        // next toggle.
        if (UITKLive() && NewUI.FightHud.Current.IsBattleLogShown())
        {
            NewUI.FightHud.Current.SetBattleLogText(log);
        }
    }

    private static bool UITKLive()
    {
        return NewUI.FightHud.Current != null;
    }

    public void OnBattleLog()
    {
        if (UITKLive())
        {
            NewUI.FightHud.Current.ToggleBattleLog(log);
        }
    }

    public void OnBattleLogInResult()
    {
        OnBattleLog();
    }
}

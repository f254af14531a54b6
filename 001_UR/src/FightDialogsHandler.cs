/*
 * Fetches the character dialogues for the current battle or the current rift from the server and
 * passes them to a callback as a list. Both methods send the battle's or rift's ID, build one
 * CharacterDialogue per entry of the "characterDialogues" array, and handle errors the same way.
 */
using System;
using System.Collections.Generic;

public class FightDialogsHandler
{
    public static void GetDialogsForBattle(Action<List<CharacterDialogue>> onDialogsReceived)
    {
        string call = "characterdialogues.getForBattle";

        Dictionary<string, object> parameters = new Dictionary<string, object>();
        // The ID comes from the battle that is current when the request is built, not when the
        // reply arrives.
        parameters.Add("id", BattleMng.Instance.CurrentBattle.ID);

        API.DoSingleApiCall(new APICall(call, parameters, (data, errors) =>
        {
            // On any error the callback still fires, with an empty list, so a failure looks the
            // same to callers as a battle with no dialogues.
            if (errors != null && errors.HasErrors())
            {
                onDialogsReceived?.Invoke(new List<CharacterDialogue>());

                return;
            }

            List<CharacterDialogue> dialogs = new List<CharacterDialogue>();

            // A reply without this key also gives an empty list rather than an error.
            if (data.Exist("characterDialogues"))
            {
                foreach (var dialogData in data.Get("characterDialogues") as List<object>)
                {
                    dialogs.Add(new CharacterDialogue(new Data(dialogData)));
                }
            }

            onDialogsReceived?.Invoke(dialogs);
        }));
    }

    public static void GetDialogsForTheRift(Action<List<CharacterDialogue>> onDialogsReceived)
    {
        string call = "characterdialogues.getForTheRift";

        Dictionary<string, object> parameters = new Dictionary<string, object>();
        // As for battles, the rift's ID is read when the call is made, and errors give an empty
        // list.
        parameters.Add("id", RiftMng.Instance.CurrentRift.ID);

        API.DoSingleApiCall(new APICall(call, parameters, (data, errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                onDialogsReceived?.Invoke(new List<CharacterDialogue>());
                return;
            }

            List<CharacterDialogue> dialogs = new List<CharacterDialogue>();

            if (data.Exist("characterDialogues"))
            {
                foreach (var dialogData in data.Get("characterDialogues") as List<object>)
                {
                    dialogs.Add(new CharacterDialogue(new Data(dialogData)));
                }
            }

            onDialogsReceived?.Invoke(dialogs);
        }));
    }
}

/*
 * Wraps the preset API calls: paged listing, loading one preset, copying one into a deck,
 * publishing, liking and deleting. Each method builds an APICall and queues it with
 * API.DoSingleApiCall. On an API error, each shows the first message in a popup and returns
 * without the success callback. CopyPreset also checks matchmaking before sending and validates
 * the returned deck ID. When DecksView has its decks loaded, CopyPreset fetches the decks again
 * and adds the new copy to LoadedDecks.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PresetsHandler : MonoBehaviour
{
    /// <summary>
    /// Every filter, sort and paging value is sent on each call, including zero filters.
    /// </summary>
    public static void GetPresetsList(int page, System.Action<List<Preset>, bool> onPresetsListReceived, string sortBy = "date", int nbPerPage = 20, long filterPlayer = 0, string orderBy = "desc", int filterClan1 = 0, int filterFormat = 0)
    {
        APICall apiCall = new APICall("presets.list", new Dictionary<string, object>() { { "page", page }, { "nbPerPage", nbPerPage }, { "sortBy", sortBy }, { "orderBy", orderBy }, { "filterClan1", filterClan1 }, { "filterFormat", filterFormat }, { "filterPlayer", filterPlayer } }, (data, errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }

            List<Preset> presets = new List<Preset>();

            foreach (object o in data.Get("presets") as List<object>)
            {
                presets.Add(new Preset(new Data(o)));
            }

            if (onPresetsListReceived != null)
            {
                // The flag is false when the response lacks "hasNextPage".
                onPresetsListReceived(presets, data.Exist("hasNextPage") ? data.Get<bool>("hasNextPage") : false);
            }
        });

        API.DoSingleApiCall(apiCall);
    }

    /// <summary>
    /// Fills the passed Preset in place with SetData from the "preset" sub-object. The callback
    /// takes no argument, so the caller reads the updated preset from that same instance.
    /// </summary>
    public static void GetPreset(Preset preset, System.Action onPresetLoaded)
    {
        APICall apiCall = new APICall("presets.get", new Dictionary<string, object>() { { "id", preset.ID } }, (data, errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }

            preset.SetData(data.GetData("preset"));

            if (onPresetLoaded != null)
            {
                onPresetLoaded();
            }
        });

        API.DoSingleApiCall(apiCall);
    }

    public static void CopyPreset(int presetID, System.Action<int> onPresetCopied, string name = null, System.Action onFailed = null)
    {
        // Copie refusée tant que le joueur est en file d'attente
        if (MatchmakingMng.RefuseIfInQueue())
        {
            // Nothing is sent in this case, and only onFailed is invoked.
            onFailed?.Invoke();
            return;
        }

        Dictionary<string, object> apiParameters = new Dictionary<string, object>() { { "id", presetID} };
        // The name is sent only if it has non-blank text, and it is trimmed first: "  Aggro "
        // becomes "Aggro". Otherwise the key is omitted.
        if (!string.IsNullOrWhiteSpace(name))
        {
            apiParameters["name"] = name.Trim();
        }
        APICall apiCall = new APICall("presets.copy", apiParameters, (data, errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                // onFailed runs before the popup is shown.
                onFailed?.Invoke();
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }

            // On ne transmet que un deckID valide renvoyé par l'API
            object rawId = data.Get("deckID");
            // The ID is accepted only if it parses to a value from 1 to int.MaxValue, which keeps
            // the later cast to int from overflowing. Missing values, 0, "abc" and 3000000000 all
            // lead to the failure popup.
            if (rawId == null || !long.TryParse(rawId.ToString(), out long newDeckID) || newDeckID <= 0 || newDeckID > int.MaxValue)
            {
                onFailed?.Invoke();
                Popups.Instance.Show(T._("Error"), T._("The deck could not be copied."));
                return;
            }

            // The copy is a new deck: once the decks are loaded (My decks), it joins them as the server lists it.
            DecksView decks = DecksView.Instance;
            // Updated only when the deck view exists and has loaded its decks; otherwise there is
            // no local list to keep in step.
            if (decks != null && decks.AreDecksLoaded)
                CollectionHandler.GetDecks(decks.gameObject, list =>
                {
                    Deck copy = list.Find(d => d.ID == newDeckID);
                    // Adds the copy under a key one above the current largest. DefaultIfEmpty
                    // makes an empty dictionary count as 0, so the first key is 1. Nothing is
                    // added if the fetched list lacks the new ID.
                    if (copy != null) decks.LoadedDecks.Add(decks.LoadedDecks.Keys.DefaultIfEmpty().Max() + 1, copy);
                });

            // Called at once, without waiting for the GetDecks refresh above, which may finish
            // later.
            if (onPresetCopied != null)
            {
                onPresetCopied((int)newDeckID);
            }
        });

        API.DoSingleApiCall(apiCall);
    }

    public static void PublishPreset(string name, string description, List<Dictionary<string, object>> charactersData, System.Action onPresetPublished)
    {
        // charactersData is sent exactly as the caller built it.
        APICall apiCall = new APICall("presets.publish", new Dictionary<string, object>() { { "name", name }, { "description", description }, { "charactersData", charactersData } }, (data, errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }

            if (onPresetPublished != null)
            {
                onPresetPublished();
            }
        });

        API.DoSingleApiCall(apiCall);
    }

    public static void LikePreset(int presetID, System.Action<int, bool> onPresetLiked)
    {
        APICall apiCall = new APICall("presets.like", new Dictionary<string, object>() { { "id", presetID } }, (data, errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }

            if (onPresetLiked != null)
            {
                // The score goes through Convert.ToInt32, and hasLiked defaults to false when
                // absent.
                onPresetLiked(System.Convert.ToInt32(data.Get("score")), data.Exist("hasLiked") ? data.Get<bool>("hasLiked") : false);
            }
        });

        API.DoSingleApiCall(apiCall);
    }

    public static void DeletePreset(int presetID, System.Action onPresetDeleted)
    {
        // onPresetDeleted runs only after the server reports no error.
        APICall apiCall = new APICall("presets.delete", new Dictionary<string, object>() { { "id", presetID } }, (data, errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }

            if (onPresetDeleted != null)
            {
                onPresetDeleted();
            }
        });

        API.DoSingleApiCall(apiCall);
    }
}

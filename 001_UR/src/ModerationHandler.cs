using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Handler chargé de signaler des contributions jugées abusives
/// au back-office du jeu
/// L'API exige un type d'objet, un identifiant et un motif parmi les constantes ci-dessous.
/// </summary>
public class ModerationHandler : MonoBehaviour
{
    /// <summary>
    /// Messages privés
    /// </summary>
    public const string OBJECT_PRIVATE_MESSAGE = "privateMessage";

    /// <summary>
    /// Sujets du forum
    /// </summary>
    public const string OBJECT_FORUM_TOPIC = "forumTopic";

    /// <summary>
    /// Messages de discussion du forum
    /// </summary>
    public const string OBJECT_FORUM_POST = "forumPost";

    /// <summary>
    /// Temoignages du spot du joueur
    /// </summary>
    public const string OBJECT_SPOT_POST = "spotPost";

    /// <summary>
    /// Discussions des clans
    /// </summary>
    public const string OBJECT_CLUB_CHAT = "clubChat";

    /// <summary>
    /// Motifs de signalement acceptés par l'API
    /// </summary>
    public const string REASON_INSULTS = "insults";
    /// <summary>
    /// These codes are sent as is to moderation.report, so their spelling must match what the API
    /// accepts.
    /// </summary>
    public const string REASON_FLOOD = "flood";
    public const string REASON_SCAM = "scam";
    public const string REASON_FLAMING = "flaming";
    public const string REASON_INAPPROPRIATE = "inappropriate_behaviour";

    /// <summary>
    /// Motifs de signalement proposés au joueur, dans l'ordre d'affichage ;
    /// la clé est ce qu'attend l'API, la valeur ce qu'on affiche
    /// </summary>
    public static List<KeyValuePair<string, string>> Reasons
    {
        // A new list is built on every read, so the labels use the current language each time.
        get
        {
            var list = new List<KeyValuePair<string, string>>();
            // The order of Add calls is the display order shown to the player.
            list.Add(new KeyValuePair<string, string>(REASON_INSULTS, T._("Insults")));
            list.Add(new KeyValuePair<string, string>(REASON_FLOOD, T._("Flood")));
            list.Add(new KeyValuePair<string, string>(REASON_SCAM, T._("Scam")));
            list.Add(new KeyValuePair<string, string>(REASON_FLAMING, T._("Flaming")));
            list.Add(new KeyValuePair<string, string>(REASON_INAPPROPRIATE, T._("Inappropriate behaviour")));
            return list;
        }
    }

    /// <summary>
    /// Signale une contribution abusive
    /// timestamp n'est envoyé que pour les discussions des clans
    /// </summary>
    public static void Report(string objectType, int objectId, string reasonCode, int timestamp = 0,
        Action onReported = null)
    {
        var parameters = new Dictionary<string, object>()
        {
            { "objectType", objectType },
            { "objectId", objectId },
            { "reasonCode", reasonCode }
        };
        // The timestamp is sent only for club chat. For every other object type the argument is
        // ignored, even when it is not zero.
        if (objectType == OBJECT_CLUB_CHAT)
        {
            parameters.Add("timestamp", timestamp);
        }
        // On error the popup shows the server message and onReported is not called.
        API.DoSingleApiCall(new APICall("moderation.report", parameters, (data, errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Report"), errors.Errors[0].Message);
                return;
            }

            // The thank-you popup is shown before onReported runs.
            Popups.Instance.Show(T._("Report"), T._("Thank you, your report has been sent."));
            if (onReported != null)
            {
                onReported();
            }
        }));
    }
}

/*
 * Support back end: config, hint text, the assistant chat and requests; the other calls are
 * asynchronous, and most take an error callback with a string.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.Support {
    public interface ISupportData {
        SupportConfig Config { get; }
        string HintRichText(string hint);

        /// <summary>
        /// conversationID groups assistant messages; the same id goes to ResolveConversation and
        /// can be passed to CreateRequest.
        /// </summary>
        void Assistant(string message, int conversationID,
                       Action<SupportAssistantAnswer> onReply, Action<string> onError);
        void ResolveConversation(int conversationID, Action done);

        /// <summary>
        /// Attachments travel as a list of string key-value pairs, the same shape ReplyToRequest
        /// takes.
        /// </summary>
        void CreateRequest(int intent, string body, int conversationID,
                           List<KeyValuePair<string, string>> attachments,
                           Action done, Action<string> onError);
        void LoadRequests(Action<List<SupportRequest>> onLoaded, Action<string> onError);
        // One request, its replies and the attachments.
        void LoadRequest(int id, Action<SupportRequest,
            List<SupportRequestMessage>, List<SupportAttachment>> onLoaded,
            Action<string> onError);
        void ReplyToRequest(int id, string body, List<KeyValuePair<string, string>> attachments,
                            Action done, Action<string> onError);
        void CloseRequest(int id, Action done, Action<string> onError);
    }
}

/*
 * Client side of in-game support: the FAQ catalog, question lookup and search, the assistant chat,
 * support requests, and attachment uploads. Every server call goes through API.DoSingleApiCall
 * with two callbacks, one for a response that may carry ErrorsData and one for a transport
 * failure. Most methods pass either the first server error message or a translated generic message
 * to onError. The FAQ catalog is cached in SaveHandler as raw JSON with a checksum, so LoadFAQ can
 * show the cached copy at once and refresh it from the server. An attachment is uploaded in two
 * steps. A presign call returns an upload URL, form fields and a key, then a coroutine posts the
 * file, and the staged key is later sent with CreateRequest or ReplyToRequest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

// ============================================================
//  SupportHandler — FAQ catalog + the "Request help" ticket flow.
// ============================================================
public static class SupportHandler
{
    /// <summary>
    /// SaveHandler key for the last catalog response, stored as a JSON string.
    /// </summary>
    private const string FAQ_CACHE_KEY = "SUPPORT_FAQ_CACHE";
    /// <summary>
    /// SaveHandler key for the checksum that came with that cached catalog.
    /// </summary>
    private const string FAQ_CHECKSUM_KEY = "SUPPORT_FAQ_CHECKSUM";


    /// <summary>
    /// Sections and Questions are set only together, by a successful ParseCatalog. They are null
    /// until then and keep their old values when a later parse fails.
    /// </summary>
    public static List<SupportFAQSection> Sections { get; private set; }
    public static Dictionary<int, SupportFAQQuestion> Questions { get; private set; }

    public static bool HasFAQ
    {
        get { return Sections != null && Sections.Count > 0; }
    }


    public static SupportConfig Config
    {
        get
        {
            // Returns null while GameMng or its client parameters are not available.
            if (GameMng.Instance == null || GameMng.Instance.ClientParameters == null)
            {
                return null;
            }

            return GameMng.Instance.ClientParameters.Support;
        }
    }


    // --------------------------------------------------------
    //  FAQ
    // --------------------------------------------------------
    public static void LoadFAQ(Action onCatalog, Action<string> onError = null)
    {
        string cached = SaveHandler.GetValue<string>(FAQ_CACHE_KEY, "");

        // The cache is parsed only when nothing is loaded in memory. If the cached JSON fails
        // ParseCatalog, the state stays empty and the network result decides.
        if (!HasFAQ && !string.IsNullOrEmpty(cached))
        {
            ParseCatalog(new Data(Json.Deserialize(cached)));
        }

        // Captured before the request. When a catalog is already showing, the lambdas below stay
        // silent on every failure instead of calling onError.
        bool hadSomething = HasFAQ;

        if (hadSomething)
        {
            // onCatalog can run twice: here from the cache, and again below if the server sends a
            // different catalog.
            onCatalog?.Invoke();
        }


        API.DoSingleApiCall(new APICall("support.faq"), (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                if (!hadSomething)
                {
                    onError?.Invoke(errors.Errors[0].Message);
                }

                return;
            }

            // An empty or missing checksum never matches the stored one, so the response is always
            // re-parsed.
            string checksum = data.Exist("checksum") ? data.Get<string>("checksum") : "";

            // Nothing changed since the cached copy -> keep showing it.
            if (hadSomething && !string.IsNullOrEmpty(checksum) && checksum.Equals(SaveHandler.GetValue<string>(FAQ_CHECKSUM_KEY, "")))
            {
                return;
            }


            // When the new response fails to parse, the previously shown catalog stays in place.
            if (!ParseCatalog(data))
            {
                if (!hadSomething)
                {
                    onError?.Invoke(T._("The FAQ could not be loaded."));
                }

                return;
            }


            // Both values go through SetValue, so they reach disk at the next SaveHandler tick,
            // not immediately. The whole response is re-serialized so ParseCatalog can read it
            // back from the cache.
            SaveHandler.SetValue(FAQ_CHECKSUM_KEY, checksum);
            SaveHandler.SetValue(FAQ_CACHE_KEY, Json.Serialize(data.GetData()));

            onCatalog?.Invoke();
        },
        (string errors) =>
        {
            if (!hadSomething)
            {
                onError?.Invoke(T._("The FAQ could not be loaded."));
            }
        });
    }


    private static bool ParseCatalog(Data data)
    {
        // Both keys are required. A response with only one of them is rejected before anything is
        // built.
        if (data == null || data.IsNull() || !data.Exist("sections") || !data.Exist("questions"))
        {
            return false;
        }


        List<SupportFAQSection> sections = new List<SupportFAQSection>();
        Dictionary<int, SupportFAQQuestion> questions = new Dictionary<int, SupportFAQQuestion>();


        List<object> sectionList = data.Get("sections") as List<object>;

        if (sectionList != null)
        {
            foreach (object s in sectionList)
            {
                sections.Add(new SupportFAQSection(new Data(s)));
            }
        }


        List<object> questionList = data.Get("questions") as List<object>;

        if (questionList != null)
        {
            foreach (object q in questionList)
            {
                SupportFAQQuestion question = new SupportFAQQuestion(new Data(q));
                // The indexer is used, so a repeated question ID keeps the last entry instead of
                // throwing.
                questions[question.ID] = question;
            }
        }


        // A catalog with no sections or no questions counts as a failure, so it never replaces one
        // that is already loaded.
        if (sections.Count == 0 || questions.Count == 0)
        {
            return false;
        }


        // Assigned only after the whole response parsed, so readers never see a half-built
        // catalog.
        Sections = sections;
        Questions = questions;

        return true;
    }


    // --------------------------------------------------------
    //  Link out to the web-site game pages
    // --------------------------------------------------------
    public static void OpenWebPage(string path)
    {
        LinkURL.OpenSitePage(path);
    }


    // The FAQ answer bodies are small HTML fragments; convert the few tags the editor
    // produces into the rendered rich-text subset.
    public static string AnswerToRichText(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return "";
        }

        string text = html;

        // The replacements match exact tag text only, so a tag with attributes such as <strong
        // class="x"> is left as it is. Only closing </p> tags become blank lines, and the opening
        // <p> and any other tags are left for BradaRio.HTMLToStringWithLinks. For example, "<p>Hi
        // <strong>you</strong></p>" becomes "<p>Hi <b>you</b>\n\n" before that call, and Trim
        // drops the trailing newlines.
        text = text.Replace("<strong>", "<b>").Replace("</strong>", "</b>");
        text = text.Replace("<em>", "<i>").Replace("</em>", "</i>");
        text = text.Replace("<ul>", "\n").Replace("</ul>", "\n");
        text = text.Replace("<li>", "  • ").Replace("</li>", "\n");
        text = text.Replace("</p>", "\n\n");


        return BradaRio.HTMLToStringWithLinks(text).Trim();
    }


    public static SupportFAQQuestion GetQuestion(int id)
    {
        SupportFAQQuestion question;

        // Returns null both when no catalog is loaded and when the ID is not in it.
        if (Questions == null || !Questions.TryGetValue(id, out question))
        {
            return null;
        }

        return question;
    }


    // Served from the local catalog when available, otherwise fetched from the server.
    public static void LoadQuestion(int id, Action<SupportFAQQuestion> onLoaded, Action<string> onError = null)
    {
        SupportFAQQuestion question = GetQuestion(id);

        if (question != null)
        {
            onLoaded?.Invoke(question);
            return;
        }


        APICall call = new APICall("support.question", 
            new Dictionary<string, object>
            {
                { "id", id }
            });


        API.DoSingleApiCall(call, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                onError?.Invoke(errors.Errors[0].Message);
                return;
            }

            // A question fetched here is not added to Questions, so a later call for the same ID
            // fetches it again.
            if (!data.Exist("question") || data.Get("question") == null)
            {
                onError?.Invoke(T._("FAQ question {0} can't be loaded", id));
                return;
            }


            onLoaded?.Invoke(new SupportFAQQuestion(data.GetData("question")));
        },
        (string errors) =>
        {
            onError?.Invoke(T._("FAQ question {0} can't be loaded", id));
        });
    }


    public static void SearchFAQ(string term, Action<List<SupportFAQQuestion>> onResults)
    {
        // Terms shorter than 3 characters, for example "ab", return an empty list at once without
        // a server call.
        if (string.IsNullOrEmpty(term) || term.Length < 3)
        {
            onResults?.Invoke(new List<SupportFAQQuestion>());
            return;
        }


        APICall call = new APICall("support.searchFaq",
            new Dictionary<string, object>
            {
                { "term", term }
            });


        API.DoSingleApiCall(call, (Data data, ErrorsData errors) =>
        {
            List<SupportFAQQuestion> results = new List<SupportFAQQuestion>();

            // API errors, a missing "results" key and transport failures all yield an empty list.
            // This method has no error callback.
            if (errors == null || !errors.HasErrors())
            {
                if (data.Exist("results"))
                {
                    List<object> items = data.Get("results") as List<object>;

                    if (items != null)
                    {
                        foreach (object item in items)
                        {
                            results.Add(new SupportFAQQuestion(new Data(item)));
                        }
                    }
                }
            }

            onResults?.Invoke(results);
        },
        (string errors) =>
        {
            onResults?.Invoke(new List<SupportFAQQuestion>());
        });
    }


    // --------------------------------------------------------
    //  AI assistant
    // --------------------------------------------------------
    public static void Assistant(string message, int conversationID, Action<SupportAssistantReply> onReply, Action<string> onError)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>
        {
            { "message", message }
        };

        // Omitted when the value is 0 or negative, so the message is sent without a conversation.
        if (conversationID > 0)
        {
            parameters.Add("conversationId", conversationID);
        }


        API.DoSingleApiCall(new APICall("support.assistant", parameters),
        (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                onError?.Invoke(errors.Errors[0].Message);
                return;
            }

            onReply?.Invoke(new SupportAssistantReply(data));
        },
        (string errors) =>
        {
            onError?.Invoke(T._("Something went wrong, please try again."));
        });
    }


    // Fire-and-forget: onDone is called whether the call succeeds or fails.
    public static void ResolveConversation(int conversationID, Action onDone)
    {
        APICall apiCall = new APICall("support.resolveConversation", 
            new Dictionary<string, object>
            {
                { "conversationId", conversationID }
            });


        // Errors are ignored in both paths.
        API.DoSingleApiCall(apiCall, (Data data, ErrorsData errors) => { onDone?.Invoke(); },
            (string errors) => { onDone?.Invoke(); });
    }


    // --------------------------------------------------------
    //  Support requests
    // --------------------------------------------------------
    public static void LoadRequests(Action<List<SupportRequest>> onLoaded, Action<string> onError)
    {
        API.DoSingleApiCall(new APICall("support.requests"), (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                onError?.Invoke(errors.Errors[0].Message);
                return;
            }

            List<SupportRequest> requests = new List<SupportRequest>();

            // A response without "requests" gives an empty list, not an error.
            if (data.Exist("requests"))
            {
                List<object> items = data.Get("requests") as List<object>;

                if (items != null)
                {
                    foreach (object item in items)
                    {
                        requests.Add(new SupportRequest(new Data(item)));
                    }
                }
            }


            onLoaded?.Invoke(requests);
        },
        (string errors) =>
        {
            onError?.Invoke(T._("Something went wrong, please try again."));
        });
    }


    public static void LoadRequest(int requestID, Action<SupportRequest, List<SupportRequestMessage>, List<SupportAttachment>> onLoaded, Action<string> onError)
    {
        APICall apiCall = new APICall("support.request",
            new Dictionary<string, object>
            {
                { "requestId", requestID }
            });


        API.DoSingleApiCall(apiCall, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                onError?.Invoke(errors.Errors[0].Message);
                return;
            }

            List<SupportRequestMessage> messages = new List<SupportRequestMessage>();
            List<SupportAttachment> attachments = new List<SupportAttachment>();


            if (data.Exist("messages"))
            {
                List<object> items = data.Get("messages") as List<object>;

                if (items != null)
                {
                    foreach (object item in items)
                    {
                        messages.Add(new SupportRequestMessage(new Data(item)));
                    }
                }
            }


            if (data.Exist("attachments"))
            {
                List<object> items = data.Get("attachments") as List<object>;

                if (items != null)
                {
                    foreach (object item in items)
                    {
                        attachments.Add(new SupportAttachment(new Data(item)));
                    }
                }
            }


            // The request can be null while messages and attachments are still filled in, so
            // onLoaded must handle a null first argument.
            SupportRequest request = data.Exist("request") ? new SupportRequest(data.GetData("request")) : null;

            onLoaded?.Invoke(request, messages, attachments);
        },
        (string errors) =>
        {
            onError?.Invoke(T._("Something went wrong, please try again."));
        });
    }


    public static void CreateRequest(int intent, string body, int conversationID, List<KeyValuePair<string, string>> attachments, Action onCreated, Action<string> onError,
        Action<SupportRequest> onCreatedRequest = null)
    {
        // Along with the message, the game version, the OS and the device model are sent with
        // every new request.
        Dictionary<string, object> parameters = new Dictionary<string, object>
        {
            { "intent", intent },
            { "body", body },
            { "appVersion", GameConfig.GAME_VERSION },
            { "os", SystemInfo.operatingSystem },
            { "device", SystemInfo.deviceModel }
        };


        if (conversationID > 0)
        {
            // Omitted when not positive, as in Assistant.
            parameters.Add("conversationId", conversationID);
        }

        AddAttachments(parameters, attachments);


        API.DoSingleApiCall(new APICall("support.createRequest", parameters), (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                onError?.Invoke(errors.Errors[0].Message);
                return;
            }


            // onCreated always runs first, and onCreatedRequest runs afterwards only when the
            // response includes "request".
            onCreated?.Invoke();

            // Hand the created request's summary to the caller when the server returns it.
            if (onCreatedRequest != null && data != null && data.Exist("request"))
            {
                onCreatedRequest.Invoke(new SupportRequest(data.GetData("request")));
            }
        },
        (string errors) =>
        {
            onError?.Invoke(T._("Something went wrong, please try again."));
        });
    }


    /// <summary>
    /// Each pair is sent as Key = staged key from UploadAttachment's onStaged and Value = display
    /// name. A null or empty list adds no "attachments" parameter at all.
    /// </summary>
    private static void AddAttachments(Dictionary<string, object> p, List<KeyValuePair<string, string>> attachments)
    {
        if (attachments == null || attachments.Count == 0)
        {
            return;
        }


        List<object> list = new List<object>();

        foreach (KeyValuePair<string, string> attachment in attachments)
        {
            list.Add(new Dictionary<string, object>
            {
                { "key", attachment.Key },
                { "name", attachment.Value }
            });
        }


        p.Add("attachments", list);
    }


    public static void ReplyToRequest(int requestID, string body, List<KeyValuePair<string, string>> attachments, Action onSent, Action<string> onError)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>
        {
            { "requestId", requestID },
            { "body", body }
        };

        AddAttachments(parameters, attachments);


        API.DoSingleApiCall(new APICall("support.replyToRequest", parameters), (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                onError?.Invoke(errors.Errors[0].Message);
                return;
            }

            onSent?.Invoke();
        },
        (string errors) =>
        {
            onError?.Invoke(T._("Something went wrong, please try again."));
        });
    }


    public static void CloseRequest(int requestID, Action onClosed, Action<string> onError)
    {
        APICall apiCall = new APICall("support.closeRequest", 
            new Dictionary<string, object>
            {
                { "requestId", requestID }
            });


        API.DoSingleApiCall(apiCall, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                onError?.Invoke(errors.Errors[0].Message);
                return;
            }

            onClosed?.Invoke();
        },
        (string errors) =>
        {
            onError?.Invoke(T._("Something went wrong, please try again."));
        });
    }


    // --------------------------------------------------------
    //  Attachments — presign then a direct multipart POST to the object store.
    //  onStaged receives the key to reference in the next request.
    // --------------------------------------------------------
    public static void UploadAttachment(MonoBehaviour host, byte[] bytes, string fileName, string mime, Action<string> onStaged, Action<string> onError)
    {
        // The presign call sends only the MIME type and byte size. The bytes themselves go in the
        // second step.
        APICall presignCall = new APICall("support.presignAttachment",
            new Dictionary<string, object>
            {
                { "mime", mime },
                { "size", bytes.Length }
            });


        API.DoSingleApiCall(presignCall, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                onError?.Invoke(errors.Errors[0].Message);
                return;
            }

            string uploadURL = data.Get<string>("url");
            string key = data.Get<string>("key");


            List<IMultipartFormSection> form = new List<IMultipartFormSection>();

            // The presigned fields are added as text sections ahead of the file, and null values
            // become empty strings. The file section is always added last.
            if (data.Exist("fields") && data.Get("fields") != null)
            {
                foreach (KeyValuePair<string, object> field in data.GetData("fields").GetData())
                {
                    form.Add(new MultipartFormDataSection(field.Key, field.Value != null ? field.Value.ToString() : ""));
                }
            }

            form.Add(new MultipartFormFileSection("file", bytes, fileName, mime));

            // The upload runs as a coroutine on host, so host must be an active MonoBehaviour for
            // the post to run and for onStaged or onError to be called.
            host.StartCoroutine(PostAttachment(uploadURL, form, key, onStaged, onError));
        },
        (string errors) =>
        {
            onError?.Invoke(T._("Something went wrong, please try again."));
        });
    }


    private static IEnumerator PostAttachment(string url, List<IMultipartFormSection> form, string key, Action<string> onStaged, Action<string> onError)
    {
        using (UnityWebRequest req = UnityWebRequest.Post(url, form))
        {
            yield return req.SendWebRequest();

            // Any non-success result, whether a connection, protocol or data error, reports the
            // generic message. The store's response body is not read.
            if (req.result != UnityWebRequest.Result.Success)
            {
                onError?.Invoke(T._("Something went wrong, please try again."));
                yield break;
            }
        }


        // Reached only after a successful post. The key comes from the presign response, not from
        // the upload.
        onStaged?.Invoke(key);
    }
}

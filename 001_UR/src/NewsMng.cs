/*
 * Loads and caches the news list, the hot-news pictures and the live-news strings from the server.
 * LoadNews fetches five news items once and then chains a hot-news call that fills the picture
 * URLs before calling back; later calls answer from the cache. LoadMoreNews asks for a given count
 * and keeps the result only when it is longer than the cache, telling the caller whether the
 * server returned as many as asked. LoadLiveNews replaces the live strings on each successful
 * call.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class NewsMng : MonoBehaviour
{
    public static NewsMng Instance;

    List<string> liveNews = new List<string>(); // List of live news

    List<News> news = new List<News>(); // List of news

    public List<string> LiveNews
    {
        get { return liveNews; }
    }

    public List<News> News
    {
        get { return news; }
    }

    string newsPictURL;
    /// <summary>
    /// Picture URL of the hot news
    /// </summary>
    public string NewsPictURL
    {
        get { return newsPictURL; }
    }

    /// <summary>
    /// The three mobile backgrounds are all read from the first hot-news entry.
    /// </summary>
    string mobileBackground1URL;
    public string MobileBackground1URL
    {
        get { return mobileBackground1URL; }
    }
    string mobileBackground2URL;
    public string MobileBackground2URL
    {
        get { return mobileBackground2URL; }
    }
    string mobileBackground3URL;
    public string MobileBackground3URL
    {
        get { return mobileBackground3URL; }
    }

    public NewsMng()
    {
        Instance = this;
    }

    /// <summary>
    /// Load news.
    /// </summary>
    public void LoadNews(GameObject caller, Action onNewsLoaded)
    {
        // A non-empty cache skips both calls, so the hot-news URLs are fetched only along with the
        // first list.
        if (news != null && news.Count > 0)
        {
            if (caller != null && onNewsLoaded != null)
            {
                onNewsLoaded();
            }
            return;
        }

        API.DoSingleApiCall(new APICall("news.get",
            new Dictionary<string, object>
                        {
                            {"nb", 5 }
                        },
            (data, errors) =>
            {
                //check errors
                if (errors != null && errors.HasErrors())
                {
                    // On error the cache is left empty and the callback never runs.
                    return;
                }

                // The list is replaced before the hot-news call, so it is already filled even if
                // that call fails; in that case the callback never runs.
                news = new List<News>();
                foreach (object dataObj in data.Get("news") as List<object>)
                {
                    news.Add(new News(new Data(dataObj)));
                }

                API.DoSingleApiCall(new APICall("news.hotNews",
                    null,
                    (data2, errors2) =>
                    {
                        //check errors
                        if (errors2 != null && errors2.HasErrors())
                        {
                            return;
                        }

                        if (data2.Exist("hotNews"))
                        {
                            List<object> hotNewsEntries = data2.Get<List<object>>("hotNews");
                            if (hotNewsEntries != null && hotNewsEntries.Count > 0)
                            {
                                // Only the first entry is read. newsPicture is kept only when
                                // present, while the mobile URLs are overwritten with whatever Get
                                // returns for them.
                                Data hotNews = new Data(hotNewsEntries[0]);
                                if (hotNews.Exist("newsPicture"))
                                {
                                    newsPictURL = hotNews.Get<string>("newsPicture");
                                }
                                mobileBackground1URL = hotNews.Get<string>("newsPictureMobile1");
                                mobileBackground2URL = hotNews.Get<string>("newsPictureMobile2");
                                mobileBackground3URL = hotNews.Get<string>("newsPictureMobile3");
                            }
                        }
                        // The callback runs after the hot-news answer, whether or not it held any
                        // entry.
                        if (caller != null && onNewsLoaded != null)
                        {
                            onNewsLoaded();
                        }
                    },
                    null));                
            },
            null));
    }

    public void LoadMoreNews(GameObject caller, int nb, Action<bool> onNewsLoaded)
    {
        API.DoSingleApiCall(new APICall("news.get",
            new Dictionary<string, object>
                        {
                            {"nb", nb }
                        },
            (data, errors) =>
            {
                //check errors
                if (errors != null && errors.HasErrors())
                {
                    // A failed request reports false, as if no more news were available.
                    if (caller != null && onNewsLoaded != null)
                    {
                        onNewsLoaded(false);
                    }
                    return;
                }

                List<News> tmpNews = new List<News>();
                foreach (object dataObj in data.Get("news") as List<object>)
                {
                    tmpNews.Add(new News(new Data(dataObj)));
                }

                // Example: with 5 cached, asking for 10 and getting 8 back replaces the cache with
                // the 8, and the callback gets false since 8 < 10.
                if (tmpNews.Count > news.Count)
                {
                    news = tmpNews;
                }

                if (caller != null && onNewsLoaded != null)
                {
                    // True when the server returned at least as many items as requested.
                    onNewsLoaded(tmpNews.Count >= nb);
                }
            },
            null));
    }

    /// <summary>
    /// Load live news.
    /// </summary>
    public void LoadLiveNews(GameObject caller, Action onLiveNewsLoaded)
    {
        API.DoSingleApiCall(new APICall("news.liveNews",
            null, 
            (data, errors) =>
            {
                //check errors
                if (errors != null && errors.HasErrors())
                {
                    return;
                }

                // Rebuilt on each successful call, with every element turned into its string form.
                liveNews = new List<string>();
                foreach (object dataObj in data.Get("liveNews") as List<object>)
                {
                    liveNews.Add(dataObj.ToString());
                }

                if (caller != null && onLiveNewsLoaded != null)
                {
                    onLiveNewsLoaded();
                }
            },
            null));
    }
}

/*
 * Serves search results and search suggestions for a model warehouse, keeping a static per-string
 * cache of each so that repeated queries reuse earlier answers. A search produces a SearchResult
 * that loads pages on request. The public kind loads over HTTP, and the private kind sends
 * commands through NetworkConn and waits for CommandReply to fill in the answer. Each received
 * page is appended to the shared models array, and its thumbnails are then loaded by three
 * coroutines that share one index cursor. All waiting happens in coroutines started through
 * SceneLoader, and results come back through caller callbacks.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using BaroqueUI;


namespace VRSketch4.Dialog
{
    public static class WarehouseData
    {
        const string WAREHOUSE_VR_SERVER_URL = "https://warehouse.example/wh/";
        /// <summary>
        /// Maps a suggestion key to the raw response text. It is created lazily by QuerySuggestions
        /// and filled only by successful fetches.
        /// </summary>
        static Dictionary<string, string> cache_suggestions;
        /// <summary>
        /// Maps a search string to its SearchResult, so the models and page counters of that object
        /// build up across every caller that asks for the same string.
        /// </summary>
        static Dictionary<string, SearchResult> cache_searches;

        /// <summary>
        /// Returns the cached object for the search string when present, and otherwise creates a
        /// private or public result and caches it under that string.
        /// </summary>
        public static SearchResult GetSearchResult(string search, bool private_models)
        {
            if (cache_searches == null)
                cache_searches = new Dictionary<string, SearchResult>();

            SearchResult result;
            if (!cache_searches.TryGetValue(search, out result))
            {
                if (private_models)
                    result = new PrivateSearchResult();
                else
                    result = new PublicSearchResult(search);
                cache_searches[search] = result;
            }
            return result;
        }

        /// <summary>
        /// The callback's first argument is an error flag. A cache hit calls back synchronously,
        /// before this method returns, while a miss calls back later from the fetch coroutine.
        /// </summary>
        public static void QuerySuggestions(string key, Action<bool, string> callback)
        {
            if (cache_suggestions == null)
            {
                cache_suggestions = new Dictionary<string, string>();
                cache_suggestions.Add("", "");   // to avoid once querrying with the empty string
            }
            string result;
            if (cache_suggestions.TryGetValue(key, out result))
                callback(false, result);
            else
                SceneLoader.StartCustomCoroutine(_FetchSuggestions(key, callback));
        }

        /// <summary>
        /// Escapes the key into the query string and yields until the request completes. Only a
        /// success is cached, so a failed key is fetched again on the next query, and the callback
        /// receives (true, error text).
        /// </summary>
        static IEnumerator _FetchSuggestions(string key, Action<bool, string> callback)
        {
            string url = WAREHOUSE_VR_SERVER_URL + "suggestions?q=" + WWW.EscapeURL(key);
            Debug.Log("GET URL: " + url);
            WWW www = new WWW(url);
            yield return www;

            if (string.IsNullOrEmpty(www.error))
            {
                string suggestions = www.text;
                cache_suggestions[key] = suggestions;
                callback(false, suggestions);
            }
            else
                callback(true, www.error);
        }

        public static void ClearTemporaryStorage()
        {
        }

        /// <summary>
        /// Base class holding the growing model list and the paging state. Subclasses supply only
        /// how a page and a thumbnail are fetched.
        /// </summary>
        public abstract class SearchResult
        {
            public WarehouseModel[] models = new WarehouseModel[0];
            /// <summary>
            /// requested_pages equals got_pages while idle and is one higher while a page is in
            /// flight. This one-page gap is what QueryNextPage checks.
            /// </summary>
            public int requested_pages;
            public int got_pages;

            /// <summary>
            /// A single cursor shared by the thumbnail coroutines, so that each index from current
            /// up to stop is handled by exactly one of them.
            /// </summary>
            class MultiDownloads
            {
                public int current, stop;
            }

            /// <summary>
            /// Shape of a page reply deserialized from JSON. The id matches private command replies
            /// to their requests, and data carries a base64 thumbnail for private thumbnail
            /// requests.
            /// </summary>
            [Serializable] public class SResults
            {
                public long id;
                public string error;
                public SResult[] results;
                public string data;
            }

            [Serializable] public class SResult
            {
                public string name;
                public string author;
                public long size;
                public string t;   /* thumbnail URL */
                public string s;   /* source URL */
            }

            /// <summary>
            /// Implementations enumerate their waits inline inside the caller's coroutine and
            /// report by filling results, setting error on failure.
            /// </summary>
            protected abstract IEnumerable _Fetch(int page, SResults results);
            protected abstract IEnumerable _FetchThumb(WarehouseModel model);

            /// <summary>
            /// Requests the page numbered got_pages, so pages go 0, 1, 2 in order. Any call made
            /// while a page is still pending is ignored.
            /// </summary>
            public void QueryNextPage(Action callback, Action cancel_wait_icon)
            {
                if (requested_pages == got_pages)
                {
                    SceneLoader.StartCustomCoroutine(_FetchNextPage(got_pages, callback, cancel_wait_icon));
                    requested_pages++;
                }
            }

            IEnumerator _FetchNextPage(int page, Action callback, Action cancel_wait_icon)
            {
                yield return null;     /* just in case something calls
                                          QueryNextPage() repeatedly */

                int models_length_before_request = models.Length;

                SResults results = new SResults();
                foreach (var _ in _Fetch(page, results)) yield return _;

                // Both bounds stay 0 when the reply has no results array, so the thumbnail
                // coroutines below find nothing to do.
                int start = 0, stop = 0;
                if (results.error == null)
                {
                    if (results.results != null)
                    {
                        int count = results.results.Length;

                        // The one-page-in-flight rule guarantees that models was not resized while
                        // this coroutine was waiting.
                        Debug.Assert(models.Length == models_length_before_request);

                        // Example: with 20 models already loaded and a page of 10 results, start
                        // is 20, stop is 30, and models is resized to 30 with slots 20 to 29
                        // filled here.
                        start = models.Length;
                        stop = start + count;
                        Array.Resize(ref models, stop);
                        for (int i = start; i < stop; i++)
                        {
                            SResult result = results.results[i - start];
                            models[i] = new WarehouseModel
                            {
                                name = result.name,
                                author = result.author,
                                model_size = result.size,
                                thumbnail_url = result.t,
                                model_url = result.s,
                            };
                        }
                    }
                    // Counts the page even when results is null. This brings requested_pages back
                    // level with got_pages and allows the next request.
                    got_pages++;
                }
                else
                {
                    /* don't repeatedly ask results from the same query if some
                     * error occurs---they won't be different just because we
                     * ask again!  Just destroy your Warehouse dialog instance instead.
                     *
                     * web server says error -- it can be that the current sketchup version is too old, so don't
                     * insist and try again with the next page but stop here.
                     */
                    requested_pages = got_pages;
                    // On error the wait indicator is cancelled and callback is never called.
                    cancel_wait_icon();
                    yield break;
                }

                /* hack hack, to load a first page with some results quickly */
                callback();
                // Three coroutines draw indices from the same md through md.current++, so up to
                // three thumbnails load at once and each model is taken once. Coroutines run on
                // the main thread, so the increment is not interleaved.
                MultiDownloads md = new MultiDownloads { current = start, stop = stop };
                for (int i = 0; i < 3; i++)
                    SceneLoader.StartCustomCoroutine(_FetchThumbnails(md));
            }

            IEnumerator _FetchThumbnails(MultiDownloads md)
            {
                while (md.current < md.stop)
                {
                    int i = md.current++;
                    // Models without a thumbnail URL are skipped, which also consumes their index.
                    if (string.IsNullOrEmpty(models[i].thumbnail_url))
                        continue;

                    foreach (var _ in _FetchThumb(models[i])) yield return _;
                }
            }

            /// <summary>
            /// The callback is cleared before it is invoked, so it fires at most once for this
            /// data.
            /// </summary>
            protected void SetThumbnailData(WarehouseModel model, byte[] data)
            {
                model.thumbnail_data = data;

                if (model.thumbnail_ready_callback != null)
                {
                    Action cb = model.thumbnail_ready_callback;
                    model.thumbnail_ready_callback = null;
                    cb();
                }
            }
        }

        class PublicSearchResult : SearchResult
        {
            public string search_string;

            public PublicSearchResult(string search)
            {
                search_string = search;
            }

            protected override IEnumerable _Fetch(int page, SResults results)
            {
                var network_conn = SceneLoader.Get<NetworkConn>();
                // The page URL carries the escaped search string, the page number and the
                // sketchup_version reported by NetworkConn.
                string url = WAREHOUSE_VR_SERVER_URL + $"search?q={WWW.EscapeURL(search_string)}&page={page}&version={network_conn.sketchup_version}";
                Debug.Log("GET URL: " + url);
                WWW www = new WWW(url);
                yield return www;

                // On success the JSON overwrites the fields of the caller's results object. On
                // failure only error is set.
                if (string.IsNullOrEmpty(www.error))
                    GenericThreadConnection.FromJsonOverwrite(www.text, results);
                else
                    results.error = www.error;
            }

            protected override IEnumerable _FetchThumb(WarehouseModel model)
            {
                string url = model.thumbnail_url;
                Debug.Log("GET Thumbnail URL: " + url);
                WWW www = new WWW(url);
                yield return www;

                // A failed download leaves thumbnail_data unset and does not call the model's
                // callback.
                if (string.IsNullOrEmpty(www.error))
                    SetThumbnailData(model, www.bytes);
            }
        }

        /// <summary>
        /// Fetches pages and thumbnails by sending KPrivateWarehouse operations over NetworkConn.
        /// The replies arrive separately through CommandReply and are matched to their waiting
        /// request by id through page_replies.
        /// </summary>
        internal class PrivateSearchResult : SearchResult
        {
            /// <summary>
            /// Static and shared by all instances, so ids stay distinct across every private search
            /// in the process.
            /// </summary>
            static long NEXT_ID = 1;
            static Dictionary<long, SResults> page_replies = new Dictionary<long, SResults>();

            [Serializable]
            public class KPrivateWarehouse
            {
                public string cmd = "private_warehouse";
                public long id;
                public int page;
                public string thumb_url;
            }

            /// <summary>
            /// Parses command.name as JSON and copies its fields into the waiting SResults
            /// registered under the same id. A reply whose id is no longer registered, for instance
            /// one arriving after its timeout, is dropped. Overwriting id replaces the -1 sentinel,
            /// which ends the wait loop in IssuePrivateWarehouseCommand.
            /// </summary>
            public static void CommandReply(QCommand command)
            {
                SResults results = new SResults();
                GenericThreadConnection.FromJsonOverwrite(command.name, results);
                Debug.Log($"CommandReply: {results.id} {results.error} {results.results?.Length}");

                SResults iresults;
                if (page_replies.TryGetValue(results.id, out iresults))
                {
                    iresults.id = results.id;
                    iresults.error = results.error;
                    iresults.results = results.results;
                    iresults.data = results.data;
                }
            }

            IEnumerable IssuePrivateWarehouseCommand(KPrivateWarehouse op, SResults results)
            {
                var network_conn = SceneLoader.Get<NetworkConn>();
                long id = NEXT_ID++;

                op.id = id;
                // The -1 sentinel means no reply has arrived yet.
                results.id = -1;
                page_replies[id] = results;
                Debug.Log($">>> {op.cmd} {op.id} {op.page} {op.thumb_url}");

                if (!network_conn.ExecuteDirectOperation(op))
                {
                    results.error = "not connected to SketchUp";
                    yield break;
                }

                // Polls once per frame until a reply sets id or 30 units of Timed.time pass. The
                // entry is then unregistered, so a later reply is ignored.
                Timed.Time end_time = Timed.time + 30;
                while (results.id == -1 && Timed.time <= end_time)
                    yield return null;
                Debug.Log($"<<< {id}");
                page_replies.Remove(id);

                if (results.id == -1)
                    results.error = "timeout";
            }

            /// <summary>
            /// A page request leaves thumb_url null, while a thumbnail request leaves page at 0.
            /// </summary>
            protected override IEnumerable _Fetch(int page, SResults results)
            {
                return IssuePrivateWarehouseCommand(new KPrivateWarehouse { page = page }, results);
            }

            protected override IEnumerable _FetchThumb(WarehouseModel model)
            {
                string url = model.thumbnail_url;
                Debug.Log("GET Private Thumbnail URL: " + url);

                SResults results = new SResults();
                KPrivateWarehouse op = new KPrivateWarehouse { thumb_url = url };
                foreach (var _ in IssuePrivateWarehouseCommand(op, results)) yield return _;

                // The private reply carries the image as base64 in data. An empty or missing data
                // field leaves the model without a thumbnail.
                if (results.data != null && results.data.Length > 0)
                    SetThumbnailData(model, Convert.FromBase64String(results.data));
            }
        }

        /// <summary>
        /// One search hit. thumbnail_data is filled asynchronously after the page arrives.
        /// </summary>
        public class WarehouseModel
        {
            public string name;
            public string author;
            public string thumbnail_url;
            public string model_url;
            public long model_size;
            public byte[] thumbnail_data;
            /// <summary>
            /// A one-shot notification that SetThumbnailData calls and clears when the image
            /// arrives.
            /// </summary>
            public Action thumbnail_ready_callback;
        }
    }
}

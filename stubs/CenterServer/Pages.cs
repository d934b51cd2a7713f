// Stands in for the online Center's web pages: the public results behind a short link and the
// frontend pages the app opens in its web view, as plain HTML built from what the server holds.
using System;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using MiniReader.Entities.Center;

namespace CenterServer
{
    internal static class Pages
    {
        public static IResult Html(string html, int statusCode = 200) => Results.Content(html, "text/html; charset=utf-8", Encoding.UTF8, statusCode);

        public static string Page(string title, string body)
        {
            return $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{Encode(title)}</title></head>\n<body><h1>{Encode(title)}</h1>\n{body}</body></html>\n";
        }

        /// <summary>
        /// One table per result list, in the order of its linked items: position (shared on equal
        /// results), name, club, and the finish time or the status.
        /// </summary>
        public static string ResultsPage(center.Results results, int revision)
        {
            var info = results.eventDefinition.eventInfo;
            var body = new StringBuilder($"<p>{Encode(info.startDate)} &middot; revision {revision}</p>\n");
            foreach (var definition in results.eventDefinition.resultLists.OrderBy(d => d.Key))
            {
                string name = definition.Value.name;
                if (string.IsNullOrEmpty(name) && results.eventDefinition.classes.TryGetValue(definition.Value.classId, out var classDefinition))
                {
                    name = classDefinition.name;
                }
                body.Append($"<h2>{Encode(name)}</h2>\n<table>\n");
                if (results.resultLists.TryGetValue(definition.Key, out var resultList))
                {
                    uint position = 1;
                    // The items form a chain from head; the count guards against a chain that loops.
                    for (uint id = resultList.head, count = 0; id != 0 && count < resultList.resultItems.Count && resultList.resultItems.TryGetValue(id, out var item); id = item.next, count++)
                    {
                        results.entries.TryGetValue(id, out var entry);
                        results.individualResults.TryGetValue(id, out var result);
                        var status = result?.status ?? center.IndividualStatus.Undefined;
                        string time = status == center.IndividualStatus.Ok && result.sectionResults.Count > 0
                            ? TimeSpan.FromMilliseconds(result.sectionResults.Values.Max(s => s.cumulativeTime)).ToString(@"h\:mm\:ss")
                            : status.ToString();
                        body.Append($"<tr><td>{(status == center.IndividualStatus.Ok ? position + "." : "")}</td><td>{Encode(entry?.firstName + " " + entry?.lastName)}</td>"
                            + $"<td>{Encode(entry?.club)}</td><td>{Encode(time)}</td></tr>\n");
                        position += item.nextPosDiff;
                    }
                }
                body.Append("</table>\n");
            }
            return Page(info.name, body.ToString());
        }

        public static string Frontend(string route, AccountGetResponse account, CenterState.CenterEvent centerEvent)
        {
            var body = new StringBuilder($"<p>Page: {Encode(route)}</p>\n");
            if (account != null)
            {
                body.Append($"<p>Signed in as {Encode(account.login)}</p>\n");
            }
            if (centerEvent != null)
            {
                body.Append($"<p>Event {centerEvent.Id}: {Encode(centerEvent.Name)}, {centerEvent.StartDate:yyyy-MM-dd}</p>\n");
            }
            return Page("Center", body.ToString());
        }

        private static string Encode(string text) => WebUtility.HtmlEncode(text ?? "");
    }
}

/*
 * Parses an index document, given as UTF-8 bytes, into file names with their revision ids. The
 * public TryParse checks inputs and decodes the bytes. The private overload drops text before the
 * first '{' and reads the rest as a JSON object mapping names to objects with a revisionId. Any
 * failure yields false and a null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace MiniReader.Entities.Center
{
    public class OcadIndexFile
    {
        public string RevisionId { get; private set; }
        public DateTime ModificationDateTime { get; private set; }
        public string Content { get; private set; }
        public OcadIndexFileItem[] Files { get; private set; }

        private class OcadIndexFileDictionaryItem
        {
            public string revisionId { get; set; }
        }

        public class OcadIndexFileItem
        {
            public string Name { get; private set; }
            public string RevisionId { get; private set; }

            public OcadIndexFileItem(string name, string revisionId)
            {
                Name = name;
                RevisionId = revisionId;
            }
        }

        /// <summary>
        /// Private, so instances come only from TryParse.
        /// </summary>
        private OcadIndexFile() { }

        public static bool TryParse(string revisionId, DateTime modificationDateTime, byte[] content, out OcadIndexFile ocadIndexFile)
        {
            ocadIndexFile = null;
            // Short-circuits to false, leaving the output null, when content is null or revisionId
            // is null or empty.
            return content != null && !string.IsNullOrEmpty(revisionId) && TryParse(revisionId, modificationDateTime, Encoding.UTF8.GetString(content), out ocadIndexFile);
        }

        private static bool TryParse(string revisionId, DateTime modificationDateTime, string content, out OcadIndexFile ocadIndexFile)
        {
            ocadIndexFile = null;

            if (content == null)
            {
                return false;
            }

            try
            {
                // IndexOf returns -1 when there is no '{', and Substring(-1) then throws, which
                // the catch turns into false.
                var partitionedContent = content.Substring(content.IndexOf('{'));
                var dict = JsonConvert.DeserializeObject<Dictionary<string, OcadIndexFileDictionaryItem>>(partitionedContent);

                ocadIndexFile = new OcadIndexFile()
                {
                    RevisionId = revisionId,
                    ModificationDateTime = modificationDateTime,
                    Content = content,
                    Files = dict.Keys.Select(key =>
                    {
                        // An entry whose value is null makes dict[key] null and throws, so the
                        // whole parse returns false.
                        return new OcadIndexFileItem(key, dict[key].revisionId);
                    }).ToArray()
                };
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}

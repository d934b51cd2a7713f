/*
 * Holds the metadata returned after a file upload to Files/{uuid}, including its revision id,
 * content length, MD5 and version hash.
 */
using System;

namespace MiniReader.Entities.Center
{
    /// <summary>
    /// File model of the 'Files/{uuid}' endpoint.
    /// </summary>
    public class FilePutResponse
    {
        public string name { get; set; }
        public string contentType { get; set; }
        public int contentLength { get; set; }
        public string revisionId { get; set; }
        public string source { get; set; }
        /// <summary>
        /// Kept as a string, unlike uploadDateTime, so no date parsing is applied to it.
        /// </summary>
        public string modificationDateTime { get; set; }
        public DateTime uploadDateTime { get; set; }
        public string md5 { get; set; }
        public string versionHash { get; set; }
    }
}

/*
 * Holds one process-wide upload status and raises UploadStatusChanged, with a null sender, only
 * when the status is set to a different value. Handlers read UploadStatus to get the new value.
 */
using System;

namespace MiniReader.Activities.MobileReader
{
    public static class CenterIconExchange
    {
        public enum UploadStatusType
        {
            NotLinkedWithEvent = 0,
            NotAllUploaded = 1,
            UploadInProgress = 2,
            UploadFailed = 3,
            AllUploaded = 4,
        }

        private static UploadStatusType _uploadStatus = UploadStatusType.NotLinkedWithEvent;
        public static UploadStatusType UploadStatus
        {
            get
            {
                return _uploadStatus;
            }
            set
            {
                // Repeated assignments of the same value, such as several failed uploads in a row,
                // raise no event.
                if(_uploadStatus != value)
                {
                    // Status changed
                    _uploadStatus = value;
                    NotifyUploadStatusChanged();
                }
            }
        }

        public static event EventHandler<EventArgs> UploadStatusChanged;

        private static void NotifyUploadStatusChanged()
        {
            UploadStatusChanged?.Invoke(null, new EventArgs());
        } 
    }
}

/*
 * Stores card readouts and autosend punches as CardDataRecord entries in the event database, then
 * gives feedback and may start an upload. A read card goes straight to ProcessCardData. Autosend
 * punches are first fed into a PunchCollector, whose batches come back through
 * _punchCollector_CollectionCompleted as either one single punch or a card rebuilt from several
 * punches. ProcessCardData saves the record and plays an error or notification sound if the
 * background acoustic setting is on. When the current event enables automatic upload, it also
 * passes the record's Id to UploadCardDataRecord.
 */
using MiniReader.Application;
using MiniReader.Entities.Event;
using MiniReader.Helpers;
using SPORTident;
using System;

namespace MiniReader.Services.Background
{
    public class SavingCardDataExtension
    {
        /// <summary>
        /// Must be assigned before records are processed while the event's auto upload is on;
        /// otherwise ProcessCardData only logs an error and no upload is started.
        /// </summary>
        public ProcessCardDateRecordDelegate UploadCardDataRecord;
        public delegate void ProcessCardDateRecordDelegate(Guid cardDateRecordGuid);
        /// <summary>
        /// Created lazily on the first autosend call and then reused, so punches from consecutive
        /// calls can join the same batch.
        /// </summary>
        private PunchCollector _punchCollector;
        private const string TAG = "SavingCardDataExtension";

        public void ProcessCard(SportidentCard[] cards)
        {
            if(cards == null || cards.Length == 0 || cards[0] == null)
            {
                return;
            }

            // Only the first card of the array is processed; any further entries are ignored.
            ProcessCardData(cards[0], null, false);
        }

        public void ProcessAutosendCardPunchData(CardPunchData[] punches)
        {
            if(punches == null || punches.Length == 0)
            {
                return;
            }

            if(_punchCollector == null)
            {
                InitPunchCollector();
            }

            foreach (var punch in punches)
            {
                // Punches are added one at a time, so a batch can complete and be saved in the
                // middle of this loop when the Siid changes.
                _punchCollector.AddPunch(punch);
            }
        }

        private CardDataRecord SaveCardData(SportidentCard card, CardPunchData singlePunch, bool isAutosendData)
        {
            // Exactly one of SportidentCard and SinglePunch is set by the callers in this class;
            // the other stays null.
            CardDataRecord cardDataRecord = new CardDataRecord()
            {
                EventId = Application.Event.EventManager.EventId,
                UploadSuccessful = false,
                RawCardData = new CardData()
                {
                    SportidentCard = card,
                    SinglePunch = singlePunch,
                    IsAutosendData = isAutosendData
                }
            };

            bool wasSuccessful = Application.Event.EventDatabase.InsertCardDataRecord(cardDataRecord);
            if (!wasSuccessful)
            {
                Logger.Error(TAG, "SaveCardData", "Could not insert CardData.");
                return null;
            }

            return cardDataRecord;
        }

        private void ProcessCardData(SportidentCard card, CardPunchData singlePunch, bool isAutosendData)
        {
            var cardDataRecord = SaveCardData(card, singlePunch, isAutosendData);

            // On a failed insert no upload is attempted, because there is no stored record to pass
            // on.
            if (cardDataRecord == null)
            {
                if (AppManager.Settings.EnableAcousticFeedbackForReadoutInBackground)
                {
                    int soundResourceId = Resource.Raw.error;
                    AndroidHelper.PlaySound(AppManager.BaseContext, soundResourceId);
                }
                return;
            }

            if (AppManager.Settings.EnableAcousticFeedbackForReadoutInBackground)
            {
                int soundResourceId = Resource.Raw.notification;
                AndroidHelper.PlaySound(AppManager.BaseContext, soundResourceId);
            }

            if (Application.Event.EventManager.EventRecord.EventSettings.AutoUploadPunchData)
            {
                if (UploadCardDataRecord == null)
                {
                    Logger.Error(TAG, "ProcessCard", "UploadCardDataRecord Delegate is not set");
                    return;
                }
                UploadCardDataRecord(cardDataRecord.Id);
            }


        }

        /// <summary>
        /// Runs on whichever thread completed the batch, the timer thread or the caller of
        /// AddPunch, while the collector's lock is held, so further punches wait until the database
        /// insert returns. An empty array, or a single null punch, is dropped.
        /// </summary>
        private void _punchCollector_CollectionCompleted(object sender, CollectionCompletedEventArgs e)
        {
            if(e.Punches.Length == 1 && e.Punches[0] != null)
            {
                ProcessCardData(null, e.Punches[0], true);
                return;
            }
            if (e.Punches.Length > 1)
            {
                var card = CreateSportidentCardFromPunch(e.Punches);
                if (card != null)
                {
                    ProcessCardData(card, null, true);
                }
                return;
            }
        }

        /// <summary>
        /// Siid and ReadoutDateTime come from the first punch. Each punch is then tested in the
        /// order clear, check, start, finish, and anything else is appended to ControlPunchList in
        /// batch order; a later punch of the same kind replaces an earlier one.
        /// </summary>
        private SportidentCard CreateSportidentCardFromPunch(CardPunchData[] punches)
        {
            if(punches.Length < 1)
            {
                return null;
            }

            var card = new SportidentCard() {Siid = punches[0].Siid, ReadoutDateTime = punches[0].ReadoutDateTime};

            foreach (var punch in punches)
            {
                if (SportidentHelper.IsClearPunch(punch))
                {
                    card.ClearPunch = punch;
                    continue;
                }
                if (SportidentHelper.IsCheckPunch(punch))
                {
                    card.CheckPunch = punch;
                    continue;
                }
                if (SportidentHelper.IsStartPunch(punch))
                {
                    card.StartPunch = punch;
                    continue;
                }
                if (SportidentHelper.IsFinishPunch(punch))
                {
                    card.FinishPunch = punch;
                    continue;
                }

                card.ControlPunchList.Add(punch);
            }
            return card;
        }

        private void InitPunchCollector()
        {
            _punchCollector = new PunchCollector();
            _punchCollector.CollectionCompleted -= _punchCollector_CollectionCompleted;
            _punchCollector.CollectionCompleted += _punchCollector_CollectionCompleted;
        }
    }
}

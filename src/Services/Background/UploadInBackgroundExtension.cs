/*
 * Uploads card data records in the background, one at a time, on a single worker thread fed by a
 * queue of record ids. Callers add ids with AddAndUpload or AddRangeAndUpload; ids already queued
 * are skipped, and a thread is started only when the semaphore shows that none is running. The
 * loop dequeues an id, loads the record from the event database and uploads its card or single
 * punch through SoapInteractor. It stores the response when it changed or succeeded, and puts the
 * id back in the queue on failures treated as network problems, sleeping before the next item. It
 * stops when the queue is empty or CancelUpload has set the abort flag. Queue count, attempt
 * counters and per-record results are reported through events, mostly raised on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Android.App;
using App = MiniReader.Application;

namespace MiniReader.Services.Background
{
	public class UploadInBackgroundExtension
	{
		public const string TAG = "UploadInBackgroundExtension";
		/// <summary>
		/// Count 1 marks whether a loop is running: taken with Wait(0) before a thread starts,
		/// released when the loop exits or fails to start.
		/// </summary>
		SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Static, so all instances share it; it guards the queue, the abort flag and the semaphore
		/// hand-off.
		/// </summary>
		static object _lock = new object();
		/// <summary>
		/// Milliseconds slept after an item was re-enqueued for a network failure.
		/// </summary>
		const int SLEEPTIME_IF_NO_NETWORKCONNECTION = 1000;

		Queue<Guid> _guidsQueue;
		Thread _uploadLoop = null;
		bool _abortFlag = false;
		/// <summary>
		/// Last count reported through QueueCountChanged; -1 forces the next report.
		/// </summary>
		int _previousQueueCount = 0;
		int _uploadAttemptsCounter = 0;
		int _failedUploadAttemptsCounter = 0;
		/// <summary>
		/// Reset to new Guid() after each counted item, which QueueContains treats as no current
		/// item.
		/// </summary>
		Guid _currentlyDequeuedItem;

		public int QueueCount
		{
			get
			{
				if (_guidsQueue != null)
				{
					return _guidsQueue.Count();
				}
				return 0;
			}
		}

		public bool QueueContains(Guid id)
		{
			if (_guidsQueue == null)
			{
				return false;
			}

			// The item being uploaded is no longer in the queue, so it is checked separately; a
			// re-enqueued id is found in the queue.
			if (_currentlyDequeuedItem != new Guid())
			{
				if (id == _currentlyDequeuedItem)
				{
					return true;
				}
			}
			return _guidsQueue.Contains(id);
		}

		public void AddAndUpload(Guid guid)
		{
			if (_guidsQueue == null)
			{
				_guidsQueue = new Queue<Guid>();
			}
			EnqueueRangeAndStartThreadIfNeeded(new List<Guid>() { guid });
		}

		public void AddRangeAndUpload(List<Guid> guids)
		{
			if (_guidsQueue == null)
			{
				_guidsQueue = new Queue<Guid>();
			}
			EnqueueRangeAndStartThreadIfNeeded(guids);
		}

		public void CancelUpload()
		{
			// Nothing was ever enqueued, so there is nothing to cancel and the counters are kept.
			if (_guidsQueue == null)
			{
				return;
			}
			lock (_lock)
			{
				_guidsQueue.Clear();
				_abortFlag = true;
			}
			// Counters are reset after cancelling, so listeners receive zero for attempts and
			// failures.
			OnQueueCountChanged();
			ResetFailedUploadAttemptsCounter();
			ResetUploadAttemptsCounter();
		}

		public int FailedUploadAttemptsCounter
		{
			get
			{
				return _failedUploadAttemptsCounter;
			}
		}

		public int UploadAttemptsCounter
		{
			get
			{
				return _uploadAttemptsCounter;
			}
		}

		public void ResetUploadAttemptsCounter()
		{
			this._uploadAttemptsCounter = 0;
			OnUploadAttemptsCounterChanged();
		}

		public void ResetFailedUploadAttemptsCounter()
		{
			this._failedUploadAttemptsCounter = 0;
			OnFailedUploadAttemptsCounterChanged();
		}

		//--------------------------------
		//  Here be dragons:
		//--------------------------------

		void EnqueueRangeAndStartThreadIfNeeded(List<Guid> guids)
		{
			lock (_lock)
			{
				foreach (var guid in guids)
				{
					// Contains scans the whole queue, so adding n ids to m queued ids costs about
					// n times m comparisons; the id being uploaded is not in the queue and can be
					// added again.
					if (_guidsQueue.Contains(guid) == false)
					{
						_guidsQueue.Enqueue(guid);
					}
				}
				App.Logger.Debug(TAG, "EnqueueAndStartThreadIfNeeded", $"Enqueued {guids.Count()} items ({Thread.CurrentThread.ManagedThreadId})");

				// Forces OnQueueCountChanged to report even if the count did not change, for
				// example when every id was a duplicate.
				_previousQueueCount = -1;
				OnQueueCountChanged();

				// Wait(0) returns at once: true means no loop is running and this caller holds the
				// semaphore until the new loop releases it.
				if (_semaphoreSlim.Wait(0))
				{
					App.Logger.Debug(TAG, "EnqueueAndStartThreadIfNeeded", $"Enterd semaphore ({Thread.CurrentThread.ManagedThreadId})");
					try
					{
						// Cleared when a new thread is started or items reach a running loop, so a
						// CancelUpload during a running loop stops that loop after its current item.
						_abortFlag = false;
						_uploadLoop = new Thread(() => Loop());
						_uploadLoop.Start();
					}
					catch (Exception exception)
					{
						App.Logger.Error(TAG, "EnqueueAndStartThreadIfNeeded", exception);
						// If the thread cannot start, the semaphore is given back so a later
						// enqueue can try again.
						_semaphoreSlim.Release();
					}
				}
				else
				{
					App.Logger.Debug(TAG, "EnqueueAndStartThreadIfNeeded", $"Semaphore was blocked ({Thread.CurrentThread.ManagedThreadId})");
					_abortFlag = false;
				}
			}
		}

		void Loop()
		{
			try
			{
				while (true)
				{
					try
					{
						// An exception from one item is logged and the loop goes on to its
						// end-of-queue check.
						DequeueUploadEnqueue(out bool longerSleepTimeSuggested);
						
						if (longerSleepTimeSuggested)
						{
							Thread.Sleep(SLEEPTIME_IF_NO_NETWORKCONNECTION);
						}
					}
					catch (Exception exception)
					{
						App.Logger.Error(TAG, "Loop_while", exception);
					}

					lock (_lock)
					{
						// Checked under the same lock as enqueuing, so an enqueue either sees the
						// semaphore taken and its ids are picked up here, or sees it released and
						// starts a new thread.
						if (_guidsQueue.Count == 0 || _abortFlag)
						{
							_semaphoreSlim.Release();
							App.Logger.Debug(TAG, nameof(Loop), $"Loop exited ({Thread.CurrentThread.ManagedThreadId})");
							break;
						}
					}
				}
			}
			catch (Exception exception)
			{
				App.Logger.Error(TAG, nameof(Loop), exception);
				_semaphoreSlim.Release();
			}
		}

		/// <summary>
		/// Returns null when the record has neither a card nor a single punch; a card wins if both
		/// are set.
		/// </summary>
		SoapInteractorResponse UploadCard(Entities.Event.CardDataRecord cardDataRecord)
		{
			SoapInteractor soapInteractor = new SoapInteractor();
			SoapInteractor.SoapProperties soapProps = new SoapInteractor.SoapProperties()
			{
				ApiKey = App.AppManager.Settings.SportidentCenterSoapApiKey,
				EventId = App.Event.EventManager.EventRecord.EventSettings.CenterEventId.ToString()
			};

			if (cardDataRecord.RawCardData.SportidentCard != null)
			{
				return soapInteractor.UploadCardListDirect(new List<SPORTident.SportidentCard>() { cardDataRecord.RawCardData.SportidentCard }, soapProps, App.AppManager.TIMEOUT_AUTOMATIC_UPLOAD_MS, true);
			}
			
			if (cardDataRecord.RawCardData.SinglePunch != null)
			{
				return soapInteractor.UploadPunchListDirect(new List<SPORTident.CardPunchData>() { cardDataRecord.RawCardData.SinglePunch }, soapProps, App.AppManager.TIMEOUT_AUTOMATIC_UPLOAD_MS, true);
			}

			App.Logger.Warn(TAG, nameof(UploadCard), "Neither SportidentCard nor SinglePunch are defined.");
			return null;
		}

		void DequeueUploadEnqueue(out bool longerSleepTimeSuggested)
		{
			longerSleepTimeSuggested = false;

			//Dequeue

			Guid guid;
			try
			{
				lock (_lock)
				{
					// Also marks the id as in progress so QueueContains still finds it while it is
					// out of the queue.
					guid = _currentlyDequeuedItem = _guidsQueue.Dequeue();
				}
				App.Logger.Debug(TAG, "DequeueEnqueueUpload", $"Dequeued item ({Thread.CurrentThread.ManagedThreadId})");
			}
			catch (Exception exception)
			{
				// Dequeue throws on an empty queue, for example when CancelUpload cleared it
				// between the loop's check and this call; nothing is uploaded then.
				App.Logger.Warn(TAG, nameof(DequeueUploadEnqueue), exception, "Dequeueing Failed");
				return;
			}

			//Load record from database

			Entities.Event.CardDataRecord cardDataRecord = App.Event.EventDatabase.GetCardDataRecord(guid);

			// A missing record is dropped without being re-enqueued or counted as an attempt.
			if (cardDataRecord == null)
			{
				App.Logger.Warn(TAG, "DequeueEnqueueUpload", $"Loading Record Faild");
				return;
			}

			//doUpload
			var response = UploadCard(cardDataRecord);
			// Nothing to upload: the item is dropped uncounted.
			if (response == null)
			{
				return;
			}

			//Update Dat
			if (ResponseDiffersFromLastRersponse(response, cardDataRecord) || UploadWasSuccessful(response))
			{
				cardDataRecord.LogData.SoapUploadResponse = response;
				cardDataRecord.UploadSuccessful = response.HasSoapErrorCodeNull;

				try
				{
					App.Event.EventDatabase.UpdateCardDataRecord(cardDataRecord);
				}
				catch (Exception exception)
				{
					// If saving fails, the item is neither re-enqueued nor counted.
					App.Logger.Error(TAG, nameof(DequeueUploadEnqueue), exception, "UpdateCardDataRecord Failed");
					return;
				}
			}

			//Re-enqueue upload on network failure
			if (UploadFailedDueToBadNetworkConnection(response))
			{
				// Any error response except the one exact server-500 message counts as a network
				// failure: the id goes to the end of the queue and the loop sleeps before the next
				// item.
				lock (_lock)
				{
					_guidsQueue.Enqueue(guid);
				}
				App.Logger.Debug(TAG, "DequeueEnqueueUpload", $"Enqueued item ({Thread.CurrentThread.ManagedThreadId})");
				longerSleepTimeSuggested = true;
			}

			// Update event counter

			this._currentlyDequeuedItem = new Guid();
			OnQueueCountChanged();
			// Every item that got a response counts as one attempt, retries included: a card that
			// fails three times on the network adds 3 attempts and 3 failures.
			this._uploadAttemptsCounter++;
			OnUploadAttemptsCounterChanged();

			if (UploadWasSuccessful(response))
			{
				OnUploadSucceeded(cardDataRecord.Id);
			}
			else
			{
				this._failedUploadAttemptsCounter++;
				OnFailedUploadAttemptsCounterChanged();
				OnUploadFailed(cardDataRecord.Id);
			}
		}

		bool ResponseDiffersFromLastRersponse(SoapInteractorResponse newResponse, Entities.Event.CardDataRecord existingCardDataRecord)
		{
			if (existingCardDataRecord.LogData.SoapUploadResponse == null)
			{
				return true;
			}
			// Two responses count as the same when their ErrorMessage strings are equal; the first
			// response for a record always differs.
			return newResponse.ErrorMessage != existingCardDataRecord.LogData.SoapUploadResponse.ErrorMessage;
		}

		bool UploadWasSuccessful(SoapInteractorResponse newResponse)
		{
			return newResponse.HasSoapErrorCodeNull;
		}

		/// <summary>
		/// A null SOAP error code means success; the single message compared here is the only
		/// failure that is not retried.
		/// </summary>
		bool UploadFailedDueToBadNetworkConnection(SoapInteractorResponse newResponse)
		{
			if (newResponse.HasSoapErrorCodeNull)
			{
				return false;
			}
			if (newResponse.ErrorMessage == "The remote server returned an error: (500) . System.Net.HttpWebResponse")
			{
				return false;
			}
			return true;
		}

		//--------------------------------
		//  Event Things:
		//--------------------------------

		public event EventHandler<int> QueueCountChanged;

		public event EventHandler<Guid> UploadSucceeded;

		public event EventHandler<Guid> UploadFailed;

		public event EventHandler<int> UploadAttemptsCounterChanged;

		public event EventHandler<int> FailedUploadAttemptsCounterChanged;

		void OnUploadSucceeded(Guid guid)
		{
			try
			{
				// Handler exceptions are logged and swallowed, so a throwing subscriber cannot end
				// the upload loop.
				UploadSucceeded?.Invoke(this, guid);
			}
			catch (Exception exception)
			{
				App.Logger.Error(TAG, nameof(OnUploadSucceeded), exception, "Exception in Event");
			}
		}

		void OnUploadFailed(Guid failedCard)
		{
			try
			{
				UploadFailed?.Invoke(this, failedCard);
			}
			catch (Exception exception)
			{
				App.Logger.Error(TAG, nameof(OnUploadFailed), exception, "Exception in Event");
			}
		}

		void OnQueueCountChanged()
		{
			// Raised only when the count differs from the last report; if a handler throws,
			// _previousQueueCount is not updated, so the same count is reported again next time.
			if (_guidsQueue.Count != _previousQueueCount)
			{
				try
				{
					QueueCountChanged?.Invoke(this, this._guidsQueue.Count);
				}
				catch (Exception exception)
				{
					App.Logger.Error(TAG, nameof(OnQueueCountChanged), exception, "Exception in Event");
					return;
				}
				_previousQueueCount = _guidsQueue.Count;
			}
		}

		void OnFailedUploadAttemptsCounterChanged()
		{
			try
			{
				FailedUploadAttemptsCounterChanged?.Invoke(this, this._failedUploadAttemptsCounter);
			}
			catch (Exception exception)
			{
				App.Logger.Error(TAG, nameof(OnUploadFailed), exception, "Exception in Event");
			}
		}
		void OnUploadAttemptsCounterChanged()
		{
			try
			{
				UploadAttemptsCounterChanged?.Invoke(this, this._uploadAttemptsCounter);
			}
			catch (Exception exception)
			{
				App.Logger.Error(TAG, nameof(OnUploadFailed), exception, "Exception in Event");
			}
		}
	}
}

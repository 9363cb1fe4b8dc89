/*
 * Records a live byte stream from a PipedFramesHandler into a file and keeps a short in-memory
 * pre-record buffer. Each batch the handler raises is first written to the open file while
 * recording is on. It is then copied into a time-ordered chunk list capped at 100 MB, and chunks
 * older than the pre-record duration are dropped. On the first write after StartRecording, the
 * file is created and buffered chunks from a suitable key frame are written ahead of the live
 * bytes. RecordingStartTime is then taken from that frame's PTS through the handler's calibration.
 * StopRecording closes the file after a delay, unless a newer stop supersedes it.
 */
using Monitoring;
using System;
using System.Collections.Generic;
using System.Linq;


using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.IO;
using IpCameraViewer.Tools.Static;
using System.Windows.Media.Media3D;
using System.Security.Policy;

namespace MediaStreamProcessor
{
    /// <summary>
    /// Three locks are used: _bufferLock for the chunk list and its byte total, _lockerFileCreated
    /// for opening the file once, and _lockerFileWriter for every write, flush and close of the
    /// stream.
    /// </summary>
    public class VideoRecorder : IDisposable
    {
        /// <summary>
        /// Raised for the first disk-full error only, because the detection time is never reset to
        /// MinValue afterwards.
        /// </summary>
        public event EventHandler<ErrorEventArgs> Error;
        /// <summary>
        /// Raised after the stream is closed, with the record file path as sender instead of this
        /// instance.
        /// </summary>
        public event EventHandler VideoClosed;

        bool _isVideoRecorded = false;
        bool _disposed = false;
        /// <summary>
        /// Set once by StartRecording and never cleared here, so later StartRecording calls keep
        /// the first path.
        /// </summary>
        string _filePathToRecord = null;
        FileStream _fileStream = null;
        /// <summary>
        /// Kept oldest first; size eviction and age expiry both remove from the front and rely on
        /// this order.
        /// </summary>
        private readonly LinkedList<MediaChunk> _chunksBuffer = new LinkedList<MediaChunk>();
        /// <summary>
        /// Sum of Length over the chunks in _chunksBuffer, only changed under _bufferLock together
        /// with the list.
        /// </summary>
        private long _currentBufferSizeBytes = 0;
        /// <summary>
        /// The cap in bytes is 100 * 1024 * 1024 = 104,857,600.
        /// </summary>
        private const int MAX_BUFFER_SIZE_MB = 100;
        /// <summary>
        /// Measured in seconds: it is added into PrerecordedBufferDuration and compared with chunk
        /// ages in seconds.
        /// </summary>
        private int _recordDurationBeforeMotionDetected = 0;
        PipedFramesHandler _pipedFramesHandler;
        private readonly object _bufferLock = new object();
        

        /// <summary>
        /// Time of the latest disk-full error; while it is MinValue, no error has occurred and the
        /// 10-second pause check always passes.
        /// </summary>
        private DateTime _notEnoughSpaceOnTheDiskDetected = DateTime.MinValue;
        private readonly object _lockerFileCreated = new object();
        private readonly object _lockerFileWriter = new object();

        /// <summary>
        /// Bumped by each StopRecording so that only the most recent delayed close actually runs.
        /// </summary>
        private volatile int _stopRecordingGeneration = 0;

        /// <summary>
        /// All fields are assigned before subscribing, so a batch arriving right after subscription
        /// sees the final settings.
        /// </summary>
        public VideoRecorder(
            PipedFramesHandler pipedFramesHandler,
            long cameraId,
            int recordDurationBeforeMotionDetected,
            bool motionDetectorEnabled,
            bool isBufferAccumEnabled)
        {
            CameraId = cameraId;
            IsBufferAccumEnabled = isBufferAccumEnabled;
            _recordDurationBeforeMotionDetected = recordDurationBeforeMotionDetected;
            IsMotionDetectorEnabled = motionDetectorEnabled;
            _pipedFramesHandler = pipedFramesHandler;
            _pipedFramesHandler.BytesReceived += _pipedFramesHandler_BytesReceived;
        }

        /// <summary>
        /// Exceptions are logged here so they never propagate back into the handler that raised the
        /// event.
        /// </summary>
        private void _pipedFramesHandler_BytesReceived(object sender, Utils.BytesReceivedEventArgs e)
        {
            if (_disposed)
            { 
                return; 
            }
            try
            {
                ProceedBytes(e.bytesBuffer, e.intCounter);
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
            }
        }

        /// <summary>
        /// The order matters: recording runs before the batch is buffered. On a first write the
        /// buffer is flushed to the file and cleared, then the live bytes are written, so buffering
        /// first would write these bytes twice.
        /// </summary>
        private void ProceedBytes(byte[] buffer, int readCounter)
        {
            if (_disposed || readCounter <= 0)
            {
                return;
            }
            try
            {
                // One timestamp is used for writing, buffering and expiry, so a new chunk's Time
                // and the expiry check agree.
                DateTime dateTimeNow = DateTime.Now;

                // 1. Recording.
                // If recording is enabled and disk isn't full
                if (IsVideoRecorded && (DateTime.Now - _notEnoughSpaceOnTheDiskDetected).TotalSeconds > 10)
                {
                    ProcessRecording(buffer, readCounter, dateTimeNow);
                }

                // 2. Add to the chunks buffer.
                if (PrerecordedBufferDuration > 0)
                {
                    AddToBuffer(buffer, readCounter, dateTimeNow);
                }

                // 3. Clean old expired chunks
                CleanExpiredChunks(dateTimeNow);
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
            }
        }

        private void AddToBuffer(byte[] buffer, int readCounter, DateTime timestamp)
        {
            // создаем копию чтобы исключить перезапись ячейки в буффере
            byte[] chunkBuffer = new byte[readCounter];
            // Only the first readCounter bytes are valid; the copy is sized exactly to them.
            Buffer.BlockCopy(buffer, 0, chunkBuffer, 0, readCounter);
            lock (_bufferLock)
            {
                // Проверяем, нужно ли удалить старые чанки для освобождения места
                if (_currentBufferSizeBytes + readCounter > MAX_BUFFER_SIZE_MB * 1024 * 1024)
                {
                    // Evicts oldest chunks until the new one fits. Example: total 104,800,000 plus
                    // 100,000 exceeds 104,857,600, so the front chunks go until the total is at
                    // most 104,757,600. A single chunk larger than the cap empties the list and is
                    // still added.
                    while (_chunksBuffer.Count > 0 &&
                           _currentBufferSizeBytes + readCounter > MAX_BUFFER_SIZE_MB * 1024 * 1024)
                    {
                        var first = _chunksBuffer.First;
                        if (first != null)
                        {
                            _currentBufferSizeBytes -= first.Value.Length;
                            _chunksBuffer.RemoveFirst();
                        }
                    }
                }

                var chunk = new MediaChunk
                {
                    BufferBytes = chunkBuffer,
                    Length = readCounter,
                    Time = timestamp
                };

                _chunksBuffer.AddLast(chunk);
                _currentBufferSizeBytes += readCounter;
            }
        }

        /// <summary>
        /// Appends the given chunk objects as they are, with no copy, size cap or ordering; every
        /// element must be non-null because its Length is read. Expiry assumes the oldest chunk is
        /// at the front, while the pre-record writer sorts by Time itself.
        /// </summary>
        public void AddToBuffer(MediaChunk[] chunks)
        {
            if (chunks == null)
            {
                return;
            }

            lock (_bufferLock)
            {
                foreach (var chunk in chunks)
                {
                    _chunksBuffer.AddLast(chunk);
                    _currentBufferSizeBytes += chunk.Length;
                }
            }
        }

        /// <summary>
        /// Opens the file lazily on the first batch after StartRecording, flushes the pre-record
        /// buffer once, then appends the live bytes.
        /// </summary>
        private void ProcessRecording(byte[] buffer, int readCounter, DateTime dateTimeNow)
        {
            bool firstWrite = false;
            lock (_lockerFileCreated)
            {
                // A stream is created only if none is open and nothing exists at the path;
                // otherwise _fileStream stays null and the write below is skipped.
                if (_fileStream == null && !File.Exists(_filePathToRecord))
                {
                    // FileShare.Read lets other readers open the file while it is being written.
                    _fileStream = new FileStream(_filePathToRecord, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                    // Only the caller that created the stream flushes the buffer, so the buffered
                    // chunks are written once.
                    firstWrite = true;
                }
            }

            try
            {

                if (firstWrite)
                {
                    // Buffered bytes go first so the file begins at an earlier key frame and stays
                    // in time order before the live bytes.
                    WritePrerecordedBuffer(dateTimeNow);
                }

                lock (_lockerFileWriter)
                {
                    if (_fileStream != null)
                    {
                        _fileStream.Write(buffer, 0, readCounter);
                    }
                }
            }
            catch (IOException ex) when (ex.HResult == unchecked((int)0x80070070))
            { // Handle disk full error
                // The detection time set here makes ProceedBytes skip writing for the next 10
                // seconds.
                HandleDiskFullError(ex);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void WritePrerecordedBuffer(DateTime dateTimeNow)
        {
            // With no stream or no buffering in use, recording effectively starts now and the
            // buffer is discarded.
            if (_fileStream == null || !IsBufferAccumEnabled || PrerecordedBufferDuration <= 0)
            {
                RecordingStartTime = dateTimeNow; // since recording starts here and bufferrevert isn't happening after
                Logger.DebugOut("1. RecordingStartTime: " + RecordingStartTime.Minute.ToString() + ":" + RecordingStartTime.Second.ToString());
                CleanChunks();
                return;
            }

            try
            {
                // Получаем только последние чанки, которые нам нужны
                var relevantChunks = new List<MediaChunk>();
                lock (_bufferLock)
                {
                    // Keeps chunks no older than the duration. Example: a 15 s duration keeps
                    // chunks aged up to 15,000 ms.
                    foreach (var chunk in _chunksBuffer)
                    {
                        if (chunk != null && chunk.BufferBytes != null)
                        {
                            // Проверяем, является ли чанк актуальным (не старше указанного времени)
                            TimeSpan timeDiff = dateTimeNow - chunk.Time;
                            if (timeDiff.TotalMilliseconds <= PrerecordedBufferDuration * 1000)
                            {
                                relevantChunks.Add(chunk);
                            }
                        }
                    }
                    // Упорядочиваем по времени для обеспечения правильной последовательности
                    relevantChunks = relevantChunks.OrderBy(c => c.Time).ToList();
                }

                if (relevantChunks.Count == 0)
                {
                    RecordingStartTime = dateTimeNow; // since recording starts here and bufferrevert isn't happening after
                    Logger.DebugOut("2. RecordingStartTime: " + RecordingStartTime.Minute.ToString() + ":" + RecordingStartTime.Second.ToString());
                    CleanChunks();
                    return;
                }

                // Map of each chunk + startindex of first IFrame of detectorFrameNumber setting
                int iframesAmountCounter = -1;
                int keyFrameIndex = -1;
                
                bool ptrFound = false;

                // Scans from newest to oldest. Each chunk with a key frame becomes the candidate,
                // and the scan stops at the first one at least _recordDurationBeforeMotionDetected
                // seconds old, or at the newest when that timing is off. Example: duration 5 and
                // key frames aged 2 s, 6 s and 9 s: 2 s is taken, then replaced by 6 s, which
                // stops the scan. If none is old enough, the oldest key-frame chunk remains.
                for (int i = relevantChunks.Count - 1; i >= 0; --i)
                {
                    try
                    {
                        var chunk = relevantChunks[i];
                        int keyFrameIndexTemp = Utils.FindFirstKeyFrame(chunk.BufferBytes, 0, chunk.Length);

                        TimeSpan timeDiff = DateTime.Now - chunk.Time;
                        
                        if (keyFrameIndexTemp >= 0)
                        {
                            iframesAmountCounter = i;
                            keyFrameIndex = keyFrameIndexTemp;
                            if (!IsMotionDetectorEnabled || _recordDurationBeforeMotionDetected <= 0 ||
                                Math.Round(timeDiff.TotalMilliseconds/1000) >= _recordDurationBeforeMotionDetected) 
                            {
                                break;
                            }
                        }
                        
                    }
                    catch (Exception exc)
                    {
                        // A chunk that throws during the search is logged and skipped, and the
                        // scan continues with older chunks.
                        Logger.Error(exc);
                    }

                }
                

                if (iframesAmountCounter >= 0 && keyFrameIndex >= 0)
                {
                    // Rounds the key-frame offset down to a packet boundary so writing starts at a
                    // whole packet. Example: with packet size P, offset 2P+10 becomes 2P.
                    int keyFrameIndexAligned = (keyFrameIndex / Constants.TS_PACKET_SIZE) * Constants.TS_PACKET_SIZE;
                    // If found, write the buffered chunks starting from the key frame
                    var foundChunk = relevantChunks[iframesAmountCounter];
                    DateTime startPts = DateTime.MaxValue;
                    try
                    {
                        // Looks for a PTS within ten packets from the aligned offset; -1 means
                        // none was found.
                        long pts = Utils.TryExtractPts(foundChunk.BufferBytes, keyFrameIndexAligned, Constants.TS_PACKET_SIZE * 10);
                        if (pts != -1)
                        {
                            var calibration = _pipedFramesHandler.PtsCalibration;
                            // Wall time is calibration.PtsTime plus the seconds between this PTS
                            // and the calibration PTS.
                            double secondsFromStream = Utils.PtsToSeconds(pts - calibration.Pts);
                            startPts = calibration.PtsTime.AddSeconds(secondsFromStream);
                            ptrFound = true;
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.Error(exc);
                    }
                    
                    if (keyFrameIndexAligned < foundChunk.Length)
                    {
                        // Write to stream the found chunk, from keyFrameIndex till the end of chunk's buffer
                        lock (_lockerFileWriter)
                        {
                            // The found chunk is written from the aligned offset; bytes before the
                            // key frame are left out.
                            _fileStream.Write(foundChunk.BufferBytes, keyFrameIndexAligned, foundChunk.Length - keyFrameIndexAligned);
                        }
                    }
                    // Write to stream each of the rest of the buffers

                    for (int i = iframesAmountCounter + 1; i < relevantChunks.Count; ++i)
                    {
                        var chunk = relevantChunks[i];
                        lock (_lockerFileWriter)
                        {
                            _fileStream.Write(chunk.BufferBytes, 0, chunk.Length);
                        }
                        // trying to get pts from next chunk if prev have no pts
                        if (!ptrFound)
                        {
                            long pts = Utils.TryExtractPts(chunk.BufferBytes, 0, Constants.TS_PACKET_SIZE * 10);
                            if (pts != -1)
                            {
                                var calibration = _pipedFramesHandler.PtsCalibration;
                                double secondsFromStream = Utils.PtsToSeconds(pts - calibration.Pts);
                                startPts = calibration.PtsTime.AddSeconds(secondsFromStream);
                                ptrFound = true;
                            }
                        }
                    }
                    // Example: first write at 12:00:10.000 and startPts at 12:00:04.500 give a
                    // delta of 5500 ms.
                    if (startPts != DateTime.MaxValue)
                    {
                        RecordingStartTime = startPts;
                        TimeSpan diff = dateTimeNow - startPts;
                        RecordingStartTimeBufferDelta = (long)diff.TotalMilliseconds;
                        Logger.DebugOut("3. RecordingStartTime: " + RecordingStartTime.Minute.ToString() + ":" + RecordingStartTime.Second.ToString());
                    }
                    else
                    {
                        RecordingStartTime = dateTimeNow; // since recording starts here and bufferrevert isn't happening after
                        Logger.DebugOut("4. RecordingStartTime: " + RecordingStartTime.Minute.ToString() + ":" + RecordingStartTime.Second.ToString());
                    }
                }
                else
                {
                    RecordingStartTime = dateTimeNow; // since recording starts here and bufferrevert isn't happening after
                    Logger.DebugOut("5. RecordingStartTime: " + RecordingStartTime.Minute.ToString() + ":" + RecordingStartTime.Second.ToString());
                }
            }
            catch (IOException ex) when (ex.HResult == unchecked((int)0x80070070))
            { // Handle disk full error
                HandleDiskFullError(ex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // Other failures are not rethrown, so the live bytes are still written and
                // recording is dated from now.
                RecordingStartTime = dateTimeNow; // since recording starts here and bufferrevert isn't happening after
            }
            finally
            { // prepeare chunks for next writing statemenet
                // The buffer is emptied after every attempt, so the same chunks are never written
                // into the file a second time.
                CleanChunks();
            }
        }

        private void CleanExpiredChunks(DateTime dateTimeNow)
        {
            // Очищаем старые чанки, если они слишком старые
            lock (_bufferLock)
            {
                TimeSpan bufferDuration = TimeSpan.FromSeconds(PrerecordedBufferDuration);
                // Stops at the first chunk young enough, relying on oldest-first order. Example:
                // duration 10 s and ages 12, 11 and 3 s remove two chunks. A chunk exactly at the
                // limit is kept, which matches the <= filter used when writing.
                while (_chunksBuffer.Count > 0)
                {
                    var first = _chunksBuffer.First;
                    if (first != null && first.Value != null)
                    {
                        TimeSpan chunkAge = dateTimeNow - first.Value.Time;
                        if (chunkAge > bufferDuration)
                        {
                            _currentBufferSizeBytes -= first.Value.Length;
                            _chunksBuffer.RemoveFirst();
                        }
                        else
                        { // Если самый старый чанк еще достаточно новый, то остальные тоже новые
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Seconds of history to keep: the motion lead time when the detector is on, plus 10 when
        /// accumulation is on.
        /// </summary>
        private int PrerecordedBufferDuration
        {
            get
            {
                return (IsMotionDetectorEnabled? _recordDurationBeforeMotionDetected : 0) + (IsBufferAccumEnabled ? 10 : 0);
            }
        }

        /// <summary>
        /// Repeats the key-frame selection of WritePrerecordedBuffer without writing or clearing
        /// anything. It returns the PTS-derived wall time where a recording would start, or null
        /// when buffering is off, no chunk is recent, no key frame is found or no PTS is found.
        /// </summary>
        public DateTime? GetBufferStartTime()
        {
            if (!IsBufferAccumEnabled || PrerecordedBufferDuration <= 0)
            {
                return null;
            }
            DateTime? resultTime = null;
            try
            {
                var relevantChunks = new List<MediaChunk>();
                lock (_bufferLock)
                {
                    foreach (var chunk in _chunksBuffer)
                    {
                        if (chunk != null && chunk.BufferBytes != null)
                        {
                            // Проверяем, является ли чанк актуальным (не старше указанного времени)
                            TimeSpan timeDiff = DateTime.Now - chunk.Time;
                            if (timeDiff.TotalMilliseconds <= PrerecordedBufferDuration * 1000)
                            {
                                relevantChunks.Add(chunk);
                            }
                        }
                    }
                    // Упорядочиваем по времени для обеспечения правильной последовательности
                    relevantChunks = relevantChunks.OrderBy(c => c.Time).ToList();
                }

                if (relevantChunks.Count == 0)
                {
                    return null;
                }

                // Map of each chunk + startindex of first IFrame of detectorFrameNumber setting
                int iframesAmountCounter = -1;
                int keyFrameIndex = -1;

                for (int i = relevantChunks.Count - 1; i >= 0; --i)
                {
                    try
                    {
                        var chunk = relevantChunks[i];
                        int keyFrameIndexTemp = Utils.FindFirstKeyFrame(chunk.BufferBytes, 0, chunk.Length);

                        TimeSpan timeDiff = DateTime.Now - chunk.Time;

                        if (keyFrameIndexTemp >= 0)
                        {
                            iframesAmountCounter = i;
                            keyFrameIndex = keyFrameIndexTemp;
                            if (!IsMotionDetectorEnabled || _recordDurationBeforeMotionDetected <= 0 ||
                                Math.Round(timeDiff.TotalMilliseconds / 1000) >= _recordDurationBeforeMotionDetected)
                            {
                                break;
                            }
                        }

                    }
                    catch (Exception exc)
                    {
                        Logger.Error(exc);
                    }
                }


                if (iframesAmountCounter >= 0 && keyFrameIndex >= 0)
                {
                    int keyFrameIndexAligned = (keyFrameIndex / Constants.TS_PACKET_SIZE) * Constants.TS_PACKET_SIZE;
                    var foundChunk = relevantChunks[iframesAmountCounter];
                    try
                    {
                        long pts = Utils.TryExtractPts(foundChunk.BufferBytes, keyFrameIndexAligned, Constants.TS_PACKET_SIZE * 10);
                        if (pts != -1)
                        {
                            var calibration = _pipedFramesHandler.PtsCalibration;
                            double secondsFromStream = Utils.PtsToSeconds(pts - calibration.Pts);
                            resultTime = calibration.PtsTime.AddSeconds(secondsFromStream);
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.Error(exc);
                    }
                
                    // Try the following chunks until a pts is found
                    for (int i = iframesAmountCounter + 1; resultTime == null && i < relevantChunks.Count; ++i)
                    {
                        var chunk = relevantChunks[i];
                        long pts = Utils.TryExtractPts(chunk.BufferBytes, 0, Constants.TS_PACKET_SIZE * 10);
                        if (pts != -1)
                        {
                            var calibration = _pipedFramesHandler.PtsCalibration;
                            double secondsFromStream = Utils.PtsToSeconds(pts - calibration.Pts);
                            resultTime = calibration.PtsTime.AddSeconds(secondsFromStream);
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return resultTime;
        }


        /// <summary>
        /// Milliseconds between the first write and the PTS time of the buffered start; only
        /// assigned when such a PTS is found.
        /// </summary>
        public long RecordingStartTimeBufferDelta { get; private set; }
        /// <summary>
        /// Sets the file to record into and starts recording. A further file name is ignored while one is already set.
        /// </summary>
        /// <param name="fileName"></param>
        public void StartRecording(string fileName)
        {
            if (_disposed)
            {
                return;
            }

            // Setting IsVideoRecorded to true also stamps RecordingStartTime with now, which the
            // getter requires to be above MinValue.
            if (_filePathToRecord == null)
            {
                _filePathToRecord = fileName;
                IsVideoRecorded = true;
            }
            else
            {
                Console.WriteLine("!!!! FILE REWRITE !!!!");
            }
        }

        /// <summary>
        /// Set to now by StartRecording and replaced on the first write by the buffered key frame's
        /// PTS time, when one is found.
        /// </summary>
        public DateTime RecordingStartTime { get; private set; }

        /// <summary>
        /// Stop current recording
        /// </summary>
        public void StopRecording()
        {
            // New batches stop being written at once; a ProcessRecording already past the check
            // may still write until the file is closed.
            IsVideoRecorded = false;
            int generation = ++_stopRecordingGeneration;
            Task.Run(() =>
            {
                // Ждём завершения записи перед закрытием файла
                Thread.Sleep(IpCameraViewer.Tools.Static.Const.VIDEO_RECORD_FINALIZATION_TIMEOUT);
                // A newer StopRecording during the wait makes this task return, so only the last
                // stop closes the file.
                if (generation != _stopRecordingGeneration) return;
                CleanChunks();
                ReleaseFileStream();
            });
        }

        public bool IsVideoRecorded
        {
            get
            {
                // All three conditions are needed: the flag, a handler that is not destroyed, and
                // a start time that has been set.
                return _isVideoRecorded && _pipedFramesHandler.State != PipedFramesHandler.PipeState.Destroyed
                    && RecordingStartTime > DateTime.MinValue;
            }
            private set
            {
                if (value)
                {
                    RecordingStartTime = DateTime.Now;
                }
                _isVideoRecorded = value;
            }
        }

        private bool IsBufferAccumEnabled { get; set; }
        public bool IsMotionDetectorEnabled { get; set; }
        private void HandleDiskFullError(Exception ex)
        {
            Logger.Error(ex);
            // Only the first disk-full error raises Error; later ones just move the 10-second
            // pause forward.
            if (_notEnoughSpaceOnTheDiskDetected == DateTime.MinValue)
            {
                ShowError(ex);
            }
            _notEnoughSpaceOnTheDiskDetected = DateTime.Now;
        }

        private void ShowError(Exception x)
        {
            // No Error is raised once the instance is disposed.
            if (_disposed)
            {
                return;
            }
            this.Error?.Invoke(this, new ErrorEventArgs(x));
        }

        /// <summary>
        /// Destroy and remove current instance
        /// </summary>
        public void Destroy()
        {
            if (_disposed)
            {
                return;
            }
            // Handlers are cleared before the delayed close, so its VideoClosed reaches no
            // subscriber.
            ClearEventHadlers();
            StopRecording();
            if (_pipedFramesHandler != null)
            {
                // Unsubscribing stops new batches. Destroy does not set _disposed, so it can run
                // again and Dispose still proceeds.
                _pipedFramesHandler.BytesReceived -= _pipedFramesHandler_BytesReceived;
            }
        }

        public void ReleaseFileStream()
        {
            ReleaseFileStream(null, 0);
        }
        /// <summary>
        /// Writes any trailing bytes, then flushes, closes and disposes the stream; the stream is
        /// always nulled, even if writing or closing fails.
        /// </summary>
        public void ReleaseFileStream(byte[] restBytes, int readCounter)
        {
            // With no open stream there is nothing to close and VideoClosed is not raised.
            if (_fileStream == null)
            {
                return;
            }

            try
            {
                if (restBytes != null && readCounter > 0)
                {
                    if (_fileStream.CanWrite)
                    {
                        lock (_lockerFileWriter)
                        {
                            _fileStream.Write(restBytes, 0, readCounter);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                try
                {
                    lock (_lockerFileWriter)
                    {
                        _fileStream?.Flush();
                        _fileStream?.Close();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                finally
                {
                    _fileStream?.Dispose();
                    _fileStream = null;
                    // Skipped during disposal; in Dispose this check runs before _disposed is set,
                    // but Destroy has already cleared the handlers.
                    if (!_disposed)
                    {
                        // The sender is the record file path string, not this recorder.
                        this.VideoClosed?.Invoke(this._filePathToRecord, EventArgs.Empty);
                    }
                }
            }
        }

        public void ClearEventHadlers()
        {
            if (_disposed)
            {
                return;
            }
            try
            {
                VideoClosed = null;
                Error = null;
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
            }
        }

        public string FileNameRecorded
        {
            get
            {
                return _filePathToRecord;
            }
        }

        // Очищает и сбрасывает chunks и его длину
        private void CleanChunks()
        {
            lock (_bufferLock)
            {
                foreach (var chunk in _chunksBuffer)
                {
                    // The chunk objects may also be held by arrays from ChunksBuffer or by chunks
                    // passed to AddToBuffer(MediaChunk[]), so those holders also see BufferBytes
                    // become null.
                    chunk.BufferBytes = null;
                }
                _chunksBuffer.Clear();
                _currentBufferSizeBytes = 0;
            }
        }

        public long CameraId { get; }
        public DateTime? TimeToStopMotionDetectedRecord { get; set; }

        /// <summary>
        /// Returns a snapshot array taken under the lock; the chunk objects inside it are shared
        /// with the buffer, not copied.
        /// </summary>
        public MediaChunk[] ChunksBuffer
        {
            get
            {
                lock (_bufferLock)
                {
                    return _chunksBuffer.ToArray();
                }
            }
        }

        // IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// _disposed is set only after Destroy and ReleaseFileStream run, so both take their normal
        /// non-disposed paths. The finalizer passes false and only marks the instance disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    Destroy();
                    ReleaseFileStream();
                }
                _disposed = true;
            }
        }

        ~VideoRecorder()
        {
            Dispose(false);
        }

        /// <summary>
        /// BufferBytes holds at least Length valid bytes; it becomes null once CleanChunks has run,
        /// and Time is when the chunk was received.
        /// </summary>
        public class MediaChunk
        {
            public byte[] BufferBytes { get; set; }
            public int Length { get; set; }
            public DateTime Time { get; set; }
        }
    }
}

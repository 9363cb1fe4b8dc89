/*
 * Relays a byte stream arriving on a named pipe to two consumers: a video recorder fed through
 * BytesReceived, and an FFmpeg decoder that turns the same bytes into scaled RGB24 frames for
 * FrameReceived. StartListener opens an inbound server pipe and waits for a client.
 * SetupPipeOutAsync then opens a second server pipe with an "_out" suffix, starts DecodeFrames to
 * read it as a client, and once that connects starts WriteStreamToOutPipe, which copies each chunk
 * from the in pipe to the out pipe. All loops share one cancellation token; DestroyAsync cancels
 * it, closes both pipes, waits a bounded time for the three tasks, then clears subscribers and
 * destroys the recorder. A static list of live handlers lets callers destroy them by camera id or
 * all at once.
 */
using FFmpeg.AutoGen;
using Monitoring;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static MediaStreamProcessor.Utils;

namespace MediaStreamProcessor
{
    /// <summary>
    /// Owns one camera's pair of pipes, its decoder loop, its copy loop and its current
    /// VideoRecorder; a handler cannot be restarted, because StartListener only proceeds from the
    /// Inited state.
    /// </summary>
    public class PipedFramesHandler : IDisposable
    {
        /// <summary>
        /// Single token shared by the connection waits, the decode task and the write task; only
        /// DestroyAsync cancels it, and once cancelled it stays cancelled for this instance.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Guards the check-and-set of _isDisposed in DestroyAsync so that only the first caller
        /// performs the teardown.
        /// </summary>
        private readonly object _disposeLock = new object();
        /// <summary>
        /// Guards the State property; several methods also read or write _pipeState directly
        /// without it.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Used by CalibratePts for its double-checked update of _ptsCalibration and
        /// _calibrationDone.
        /// </summary>
        private readonly object _calibrationLock = new object();
        /// <summary>
        /// Serializes TryDecodeNextFrame calls on the decoder in DecodeFrames.
        /// </summary>
        private readonly object _locker = new object();
        
        /// <summary>
        /// Server end of the inbound pipe; SafeDisposePipe sets it to null through its ref
        /// parameter, so readers copy it to a local before use.
        /// </summary>
        private NamedPipeServerStream _pipeServerIn;
        private NamedPipeServerStream _pipeServerOut;

        private bool _isDisposed = false;
        /// <summary>
        /// Set only after DestroyAsync finishes its teardown; repeat callers of DestroyAsync get
        /// this value, so a call made while the first teardown is still running returns false.
        /// </summary>
        private volatile bool _cleanupCompleted = false;

        /// <summary>
        /// Static registry shared by all instances. Every access locks the list itself. The
        /// constructor adds to it and DestroyAsync removes from it.
        /// </summary>
        private static IList<PipedFramesHandler> _listPipes = new List<PipedFramesHandler>();
        /// <summary>
        /// Pairs the wall-clock arrival time with the first PTS found in the incoming bytes. It is
        /// set at most once per write session and exposed through PtsCalibration.
        /// </summary>
        private (DateTime PtsTime, long Pts) _ptsCalibration;
        private bool _calibrationDone = false;
        private PipeState _pipeState = PipeState.Inited;
        /// <summary>
        /// Static counter appended by CreatePipeName, so two handlers created within the same clock
        /// tick still get distinct pipe names.
        /// </summary>
        private static int _instanceOrderNum = 0;
        /// <summary>
        /// Serializes vfc.Convert calls in ConvertFrame.
        /// </summary>
        private readonly object _locker_convert_process = new object();
        
        // Buffer pool for frame conversion to reduce memory allocations and GC pressure
        private byte[][] _frameBufferRing;
        /// <summary>
        /// Next ring slot to hand out; it advances modulo the ring length and resets to 0 whenever
        /// the ring is rebuilt or released.
        /// </summary>
        private int _frameBufferRingIndex = 0;
        private readonly object _frameBufferRingLock = new object();
        
        /// <summary>
        /// Current recorder. SetupNewVideoRecorder replaces it, a finished write session destroys
        /// the one captured at its start, and DestroyAsync destroys whatever is current.
        /// </summary>
        private VideoRecorder _videoRecorder;

        public event EventHandler<System.IO.ErrorEventArgs> Error;
        public event EventHandler<FrameReceivedEventArgs> FrameReceived;
        public event EventHandler<BytesReceivedEventArgs> BytesReceived;
        public event EventHandler ChangeTransportRequested;
        public event EventHandler StreamMetaDataChanged;

        /// <summary>
        /// Builds a unique pipe name, creates the first recorder and registers the handler in the
        /// static list. No pipe exists until StartListener runs.
        /// </summary>
        public PipedFramesHandler(long cameraId, float resolutionRatio, object metaInfo,
            int recordingBeforeMotionDuration, bool motionDetectorEnabled)
        {
            CameraId = cameraId;
            MetaInfo = metaInfo;
            PipeName = CreatePipeName(cameraId);
            _pipeState = PipeState.Inited;
            ResolutionRatio = resolutionRatio;
            RecordingBeforeMotionDuration = recordingBeforeMotionDuration;
            IsMotionDetectorEnabled = motionDetectorEnabled;
            SetupNewVideoRecorder();

            lock (_listPipes)
            {
                _listPipes.Add(this);
            }
        }

        /// <summary>
        /// Swaps in a fresh recorder while keeping the chunks the old one had buffered, so
        /// pre-motion footage carries over to the new recorder.
        /// </summary>
        public void SetupNewVideoRecorder()
        {
            // Removes every BytesReceived subscriber, not only the old recorder, so nothing keeps
            // receiving bytes through a stale subscription.
            UnbindVideoRecorders();

            VideoRecorder.MediaChunk[] enqueuedToRecordBytes = null;
            if (_videoRecorder != null)
            {
                try
                {
                    // The buffer is read before StopRecording. If that read throws, the new
                    // recorder starts empty; if only StopRecording throws, the chunks are still
                    // carried over.
                    enqueuedToRecordBytes = _videoRecorder.ChunksBuffer;
                    _videoRecorder.StopRecording();
                }
                catch (Exception e)
                {
                    Monitoring.Logger.Error(e);
                }
            }

            _videoRecorder = new VideoRecorder(this, CameraId, RecordingBeforeMotionDuration, IsMotionDetectorEnabled, true);

            if (enqueuedToRecordBytes != null)
                _videoRecorder.AddToBuffer(enqueuedToRecordBytes);

            // The recorder's Error is forwarded through ShowError to this handler's own Error
            // event.
            _videoRecorder.Error += VideoRecorder_Error;
        }

        /// <summary>
        /// Destroys every registered handler. Each Destroy blocks for up to 5 seconds, so the calls
        /// run one after another.
        /// </summary>
        public static void DestroyCachedHandlers()
        {
            try
            {
                List<PipedFramesHandler> handlers;

                // The snapshot is taken under the lock and Destroy runs outside it, because
                // DestroyAsync locks _listPipes on a pool thread while Destroy waits. Holding the
                // lock here would stall each Destroy until its 5-second limit.
                lock (_listPipes)
                {
                    handlers = _listPipes.Where(item => item != null).ToList();
                }

                foreach (var handler in handlers)
                {
                    handler.Destroy();
                }
            }
            catch (Exception e)
            {
                Monitoring.Logger.Error(e);
            }
        }

        /// <summary>
        /// Destroys only the first registered handler with this camera id; if none matches, nothing
        /// happens.
        /// </summary>
        public static void DestroyCachedHandler(long cameraId)
        {
            try
            {
                PipedFramesHandler handler = null;

                lock (_listPipes)
                {
                    foreach (var item in _listPipes)
                    {
                        if (item != null && item.CameraId == cameraId)
                        {
                            handler = item;
                            break;
                        }
                    }
                }

                if(handler != null)
                    handler.Destroy();
            }
            catch (Exception e)
            {
                Monitoring.Logger.Error(e);
            }
        }
        
        private Task _connectionTask;
        private Task _writeTask;
        private Task _decodeTask;

        /// <summary>
        /// Starts the connection sequence on its own task and returns at once. Calling it in any
        /// state other than Inited throws, and the catch below does not catch that exception, so it
        /// reaches the caller.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public void StartListener()
        {
            try
            {
                if (_pipeState == PipeState.Inited)
                {
                    _connectionTask = ProcessConnectionAsync(PipeName);
                    // Faults of the connection task are logged and raised through the Error event;
                    // successful or cancelled completions are ignored.
                    _connectionTask.ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                        {
                            Monitoring.Logger.Error(task.Exception?.GetBaseException());
                            ShowError(task.Exception?.GetBaseException());
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
                }
                else
                    throw new Exception("Unable to start active pipe");
            }
            catch (AccessViolationException e)
            {
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Creates the inbound server pipe and waits for the external writer to connect; on success
        /// it goes on to set up the out pipe. The object parameter is cast to string.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        async Task ProcessConnectionAsync(object name)
        {
            var pipeName = (string)name;
            NamedPipeServerStream pipeServerIn = null;
            
            try
            {
                // One instance, byte mode, asynchronous I/O and 4 MB in and out buffers; the read
                // buffer in WriteStreamToOutPipe has the same 4 MB size.
                pipeServerIn = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    4 * 1024 * 1024,
                    4 * 1024 * 1024
                    );
                _pipeServerIn = pipeServerIn;

                // From here on StartListener rejects further calls, because the state is no longer
                // Inited.
                _pipeState = PipeState.Waiting;

                await WaitForConnectionWithCancellation(pipeServerIn, _cancellationTokenSource.Token);
                
                // A cancellation that lands just as the client connects stops the sequence before
                // the out pipe is created.
                if (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    await SetupPipeOutAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation, disposal and the listed closed-pipe IOExceptions are what
                // DestroyAsync causes when it closes the pipe mid-wait, so they are only logged.
                // Any other exception also raises Error.
                Monitoring.Logger.Error("Pipe connection wait cancelled");
            }
            catch (ObjectDisposedException)
            {
                Monitoring.Logger.Error("Pipe was disposed during connection wait");
            }
            catch (IOException ex) when (ex.Message.Contains("pipe is closed") || 
                                        ex.Message.Contains("Waiting for client") ||
                                        ex.Message.Contains("pipe is not open"))
            {
                Monitoring.Logger.Error("Pipe closed: " + ex.Message);
            }
            catch (AccessViolationException e)
            {
                Monitoring.Logger.Error(e.StackTrace);
            }
            catch (Exception e)
            {
                Monitoring.Logger.Error(e);
                ShowError(e);
            }
            finally
            {
                // The pipe is disposed only on cancellation; on normal success it stays open for
                // the write loop, which reads _pipeServerIn.
                if (_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    pipeServerIn?.Dispose();
                    // The field is cleared only if it still holds this pipe, so an object already
                    // replaced or nulled by SafeDisposePipe is left alone.
                    if (_pipeServerIn == pipeServerIn)
                    {
                        _pipeServerIn = null;
                    }
                }
            }
        }

        // Helper methods for cancellation support
        private async Task WaitForConnectionWithCancellation(NamedPipeServerStream pipe, CancellationToken cancellationToken)
        {
            // Races the pipe's connection wait against a task that completes only on cancellation,
            // because WaitForConnectionAsync here takes no token.
            try
            {
                var connectionTask = pipe.WaitForConnectionAsync();
                // A delay of -1 is infinite, so this task completes only when the token is
                // cancelled.
                var cancellationTask = Task.Delay(-1, cancellationToken);
                
                var completedTask = await Task.WhenAny(connectionTask, cancellationTask);
                
                if (completedTask == cancellationTask)
                {
                    // Cancellation requested - close the pipe to interrupt WaitForConnection
                    try
                    {
                        // Closing the pipe makes the pending connection wait fail, so the orphaned
                        // connection task does not stay blocked.
                        pipe.Close();
                    }
                    catch { }
                    
                    // The orphaned task's outcome is awaited and discarded, so its exception is
                    // observed and not left unobserved.
                    try { await connectionTask; } catch { }
                    
                    // Callers then see an OperationCanceledException instead of whatever the
                    // closed pipe threw.
                    cancellationToken.ThrowIfCancellationRequested();
                }
                
                // When the connection wins the race, awaiting again passes on any connection error
                // to the caller.
                await connectionTask; // Complete normally
            }
            catch (ObjectDisposedException)
            {
                // Disposal by DestroyAsync is reported as cancellation, so callers handle both
                // cases in one catch.
                throw new OperationCanceledException("Pipe was disposed", cancellationToken);
            }
        }

        /// <summary>
        /// Creates the "_out" server pipe, starts the decoder as its client, and starts the copy
        /// loop only after that client has connected. Bytes are therefore never written to an out
        /// pipe nobody has opened.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        async Task SetupPipeOutAsync()
        {
            NamedPipeServerStream pipeServerOut = null;
            
            try
            {
                // Guards against a destroy that happened between the in-pipe connection and this
                // call.
                if (State == PipeState.Destroyed || _cancellationTokenSource.Token.IsCancellationRequested)
                    return;

                pipeServerOut = new NamedPipeServerStream(
                    PipeName + "_out",
                    PipeDirection.Out,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    4 * 1024 * 1024,  // 4MB out buffer
                    4 * 1024 * 1024   // 4MB in buffer
                );
                _pipeServerOut = pipeServerOut;

                // The decoder runs on its own task after a 200 ms delay. It opens the out pipe as
                // a client through the address Utils.PipeAddress builds from the name; the wait
                // below completes when it does. Decoder exceptions are logged and not raised
                // through Error.
                _decodeTask = Task.Run(async () =>
                {
                    // If the token is cancelled during this delay, Task.Delay throws and the
                    // decoder never starts.
                    await Task.Delay(200, _cancellationTokenSource.Token);
                    
                    if (!_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        try
                        {
                            DecodeFrames(PipeName + "_out");
                        }
                        catch (Exception ex)
                        {
                            Monitoring.Logger.Error(ex);
                        }
                    }
                }, _cancellationTokenSource.Token);

                await WaitForConnectionWithCancellation(pipeServerOut, _cancellationTokenSource.Token);

                if (_cancellationTokenSource.Token.IsCancellationRequested)
                    return;

                // The copy loop gets its own thread-pool task; the connection task ends here while
                // the copy loop keeps running.
                _writeTask = Task.Run(() => WriteStreamToOutPipe(), _cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Same expected shutdown cases as in ProcessConnectionAsync, written to the
                // console; other exceptions are logged but, unlike there, not raised through
                // Error.
                Console.WriteLine("Pipe out connection wait cancelled");
            }
            catch (ObjectDisposedException)
            {
                Console.WriteLine("Pipe out was disposed during connection wait");
            }
            catch (IOException ex) when (ex.Message.Contains("pipe is closed") || 
                                        ex.Message.Contains("Waiting for client"))
            {
                Console.WriteLine("Pipe out closed: " + ex.Message);
            }
            catch (Exception e)
            {
                Monitoring.Logger.Error(e);
            }
            finally
            {
                // As with the in pipe, the out pipe is disposed only on cancellation, and the
                // field is cleared only if it still holds this pipe.
                if (_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    pipeServerOut?.Dispose();
                    if (_pipeServerOut == pipeServerOut)
                    {
                        _pipeServerOut = null;
                    }
                }
            }
        }

        

        /// <summary>
        /// Copy loop. It reads chunks from the in pipe and writes each to the out pipe for the
        /// decoder. It also hands a copy to BytesReceived subscribers and calibrates PTS from the
        /// first chunks. When the loop ends for any reason, it destroys the recorder it started
        /// with, and it destroys the whole handler unless DestroyAsync already cancelled.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        void WriteStreamToOutPipe()
        {
            // The recorder is captured at the start, so the finally block destroys the one this
            // session fed even if SetupNewVideoRecorder replaces it meanwhile.
            var vr = _videoRecorder;

            // Each session recalibrates, so PtsCalibration reflects the stream of the latest
            // session.
            _calibrationDone = false;
            
            try
            {
                var bytesRead = 0;
                var bytesReadRetryCounter = 0;
                var buffer = new byte[4 * 1024 * 1024];

                // The loop also stops as soon as either pipe disconnects or is nulled by
                // SafeDisposePipe.
                while (!_cancellationTokenSource.Token.IsCancellationRequested
                       && State != PipeState.Destroyed
                       && (_pipeServerIn?.IsConnected ?? false)
                       && (_pipeServerOut?.IsConnected ?? false))
                {
                    try
                    {
                        // Local copies keep a concurrent SafeDisposePipe from nulling the fields
                        // between the check and the read or write.
                        var localPipeIn = _pipeServerIn;
                        var localPipeOut = _pipeServerOut;
                        
                        if (localPipeIn == null || localPipeOut == null)
                            break;

                        if ((bytesRead = localPipeIn.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            bytesReadRetryCounter = 0;
                            // Any received data moves the state to Processing.
                            this.State = PipeState.Processing;

                            if (localPipeOut.IsConnected)
                            {
                                // A separate copy is needed because the 4 MB read buffer is
                                // overwritten by the next Read, while subscribers and the
                                // calibration may hold onto the bytes.
                                var destBuffer = new byte[bytesRead];
                                Buffer.BlockCopy(buffer, 0, destBuffer, 0, bytesRead);
                                localPipeOut.Write(buffer, 0, bytesRead);

                                if (BytesReceived != null)
                                    BytesReceived(this, new BytesReceivedEventArgs {bytesBuffer = destBuffer, intCounter = bytesRead});

                                // Only the first chunk that contains a PTS calibrates; later
                                // chunks skip the call once _calibrationDone is set.
                                if(!_calibrationDone)
                                    CalibratePts(destBuffer, bytesRead, DateTime.Now);
                            }
                        }
                        else if (bytesRead == 0 && IsStreamActive)
                        {
                            // A zero-byte read while the stream is flagged active is retried with
                            // a one-second wait. The post-increment lets reads with the counter at
                            // 0, 1 and 2 wait, so the fourth consecutive zero read requests a
                            // transport change. A cancellation during any wait ends the loop.
                            if (bytesReadRetryCounter++ < 3 && IsStreamActive)
                            {
                                if (_cancellationTokenSource.Token.WaitHandle.WaitOne(1000))
                                    break;
                                continue;
                            }
                            // Subscribers are asked to switch transport, and the loop ends, which
                            // destroys this handler in the finally block.
                            if (ChangeTransportRequested != null)
                                ChangeTransportRequested(this, EventArgs.Empty);
                            break;
                        }
                    }
                    catch (IOException ex) when (ex.Message.Contains("pipe is closed") || 
                                               ex.Message.Contains("broken pipe"))
                    {
                        Console.WriteLine("Pipe broken during read/write: " + ex.Message);
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        Console.WriteLine("Pipe disposed during read/write");
                        break;
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error(ex);
                        // Brief delay before retrying
                        if (_cancellationTokenSource.Token.WaitHandle.WaitOne(1000))
                            break;
                    }
                }
            }
            catch (AccessViolationException e)
            {
                Console.WriteLine(e.StackTrace);
            }
            catch (Exception e)
            {
                Monitoring.Logger.Error(e);
            }
            finally
            {
                // This runs on every exit, including cancellation, so the session's recorder is
                // always destroyed here.
                vr?.Destroy();
                // The loop ended on its own, for example through a broken pipe or a transport
                // change, so the whole handler is torn down. Under cancellation DestroyAsync is
                // already doing that.
                if (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    Destroy();
                }
            }
        }

        /// <summary>
        /// Opens the out pipe through the FFmpeg decoder and loops, decoding frames and converting
        /// them to RGB24 at ResolutionRatio. The loop runs until cancellation, the in pipe
        /// disconnecting or the Destroyed state. Most per-frame errors are logged and followed by a
        /// 200 ms pause; fatal errors destroy the handler.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        void DecodeFrames(string pipeOutName)
        {
            try
            {
                string url = Utils.PipeAddress(pipeOutName);

                using (var vsd = new VideoStreamDecoder())
                {
                    // Metadata notifications from the decoder are re-raised as
                    // StreamMetaDataChanged.
                    vsd.MetaDataRetrieved += VideoStreamDecoder_MetaDataRetrieved;

                    // MetaInfo is passed as dynamic, so Init's overload is chosen at run time from
                    // the object's actual type.
                    vsd.Init(url, (dynamic)MetaInfo);

                    var sourceSize = vsd.FrameSize;
                    var sourcePixelFormat = vsd.PixelFormat;
                    
                    // Zero sizes, sizes above 8192x4320 and a missing pixel format are rejected
                    // before any converter is built. The outer catch then destroys the handler.
                    if (sourceSize.Width == 0 || sourceSize.Height == 0)
                        throw new Exception("DecodeFrames :: incorrect source resolution: width = " + sourceSize.Width +
                                            "; height = " + sourceSize.Height);
                    if (sourceSize.Width > 8192 || sourceSize.Height > 4320)
                        throw new Exception("DecodeFrames :: resolution too large: " + 
                                            sourceSize.Width + "x" + sourceSize.Height);
                    if (sourcePixelFormat == AVPixelFormat.AV_PIX_FMT_NONE)
                        throw new Exception("DecodeFrames :: incorrect PixelFormat: " + sourcePixelFormat);

                    // The output size is the source scaled and rounded, then bumped to even. For
                    // example, width 1000 at ratio 0.333 rounds to 333, which becomes 334;
                    // 1920x1080 at 0.5 gives 960x540 unchanged.
                    var outW = (int)Math.Round(sourceSize.Width * this.ResolutionRatio);
                    var outH = (int)Math.Round(sourceSize.Height * this.ResolutionRatio);
                    outW += outW%2;
                    outH += outH % 2;
                    var destinationSize = new Size(outW, outH);
                                        
                    var destinationPixelFormat = AVPixelFormat.AV_PIX_FMT_RGB24;
                    var vfc = new VideoFrameConverter(sourceSize, sourcePixelFormat, destinationSize, destinationPixelFormat);
                    // Counts consecutive frames whose size or format differs from the current
                    // converter's source.
                    var wrongSizeOrFormatFramesCounter = 0;

                    try
                    {
                        // The loop watches the in pipe, not the out pipe, since the decoder reads
                        // the out pipe through FFmpeg.
                        while (!_cancellationTokenSource.Token.IsCancellationRequested &&
                               (_pipeServerIn?.IsConnected ?? false) && 
                               State != PipeState.Destroyed)
                        {
                            try
                            {
                                var currentTime = DateTime.Now;
                                bool frameDecoded;
                                AVFrame frame;
                                
                                lock (_locker)
                                {
                                    frameDecoded = vsd.TryDecodeNextFrame(out frame);
                                }

                                // Decoded frames are dropped without conversion when nobody
                                // subscribes to FrameReceived.
                                if (frameDecoded && FrameReceived != null)
                                {
                                    var sizeChanged = frame.width != sourceSize.Width ||
                                                      frame.height != sourceSize.Height;
                                    var formatChanged = frame.format != (int)sourcePixelFormat;
                                    var hasSizeOrPixelFormatChanged = sizeChanged || formatChanged;

                                    if (hasSizeOrPixelFormatChanged)
                                    {
                                        // Mismatched frames are skipped until five arrive in a row
                                        // with a valid size and format; the fifth rebuilds the
                                        // converter and is then converted. For example, four
                                        // 1280x720 frames on a 1920x1080 converter are skipped,
                                        // and the fifth switches to 1280x720. A matching frame in
                                        // between resets the count.
                                        wrongSizeOrFormatFramesCounter++;

                                        //Reduce waiting of new frame size multiple times in a row
                                        if (wrongSizeOrFormatFramesCounter >= 5 && frame.width > 0 && frame.height > 0 && frame.format >= 0)
                                        {
                                            sourceSize = new Size(frame.width, frame.height);
                                            sourcePixelFormat = (AVPixelFormat)frame.format;
                                            outW = (int)Math.Round(sourceSize.Width * this.ResolutionRatio);
                                            outH = (int)Math.Round(sourceSize.Height * this.ResolutionRatio);
                                            outW += outW%2;
                                            outH += outH % 2;
                                            destinationSize = new Size(outW, outH);

                                            // The new converter is built before the old one is
                                            // disposed, so vfc never refers to a disposed
                                            // converter.
                                            var lastFrameConvertor = vfc;
                                            vfc = new VideoFrameConverter(sourceSize, sourcePixelFormat,
                                                destinationSize,
                                                destinationPixelFormat);
                                            lastFrameConvertor.Dispose();

                                            wrongSizeOrFormatFramesCounter = 0;
                                        }
                                        else
                                            continue;
                                    }

                                    if (!hasSizeOrPixelFormatChanged)
                                        wrongSizeOrFormatFramesCounter = 0;

                                    // Conversion runs only when the converter reports idle;
                                    // otherwise the frame is dropped and the loop pauses for 50
                                    // ms.
                                    if (!vfc.IsBusy)
                                    {
                                        ProceedFrame(frame, vfc);
                                        var ms = (DateTime.Now - currentTime).TotalMilliseconds;
                                        // This paces output to about 40 frames a second: 1000/40
                                        // is 25 ms in integer math. If conversion took 12 ms, the
                                        // loop sleeps 13 ms; with less than 5 ms left, it does not
                                        // sleep.
                                        var delay = 1000/40 - ms;
                                        if (delay > 5)
                                        {
                                            Thread.Sleep((int)delay);
                                        }
                                    }
                                    else
                                    {
                                        Thread.Sleep(50);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Monitoring.Logger.Error(e);
                                // Brief delay and continue
                                Thread.Sleep(200);
                            }
                        }
                    }
                    finally
                    {
                        // Ensure vfc is always disposed even on exception
                        vfc.Dispose();
                    }
                }
            }
            catch (AccessViolationException e)
            {
                // Access violations and unexpected errors tear down the whole handler, which also
                // stops the copy loop.
                Destroy();
                Monitoring.Logger.Error(e);
            }
            catch (NotSupportedException e)
            {
                // FFmpeg.AutoGen found no FFmpeg 7.1 libraries: no frames, but the bytes still go
                // to BytesReceived and the recorder while something reads the out pipe.
                Monitoring.Logger.Error(e);
                DrainOutPipe(pipeOutName);
            }
            catch (Exception e)
            {
                Destroy();
                Monitoring.Logger.Error(e);
            }
        }

        /// <summary>
        /// Opens the out pipe as a plain client and reads and discards 64 KB chunks, so the copy
        /// loop's writes keep flowing. It ends when the write side closes and Read returns 0, or
        /// when cancellation is seen between reads.
        /// </summary>
        void DrainOutPipe(string pipeOutName)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeOutName, PipeDirection.In))
            {
                // Connect throws if the out pipe cannot be opened within
                // Utils.NetConnectionTimeout; that exception leaves DecodeFrames and is logged by
                // the decode task.
                pipe.Connect(Utils.NetConnectionTimeout);
                var buffer = new byte[64 * 1024];
                while (!_cancellationTokenSource.Token.IsCancellationRequested && pipe.Read(buffer, 0, buffer.Length) > 0)
                {
                }
            }
        }

        /// <summary>
        /// Forwards with the decoder as sender, not this handler.
        /// </summary>
        void VideoStreamDecoder_MetaDataRetrieved(object sender, EventArgs e)
        {
            if(StreamMetaDataChanged != null)
                StreamMetaDataChanged(sender, e);
        }

        /// <summary>
        /// Rents a buffer from the pool. Reallocates the pool if its buffers are smaller than requested.
        /// Buffer will contain at least the requested number of bytes.
        /// </summary>
        private byte[] RentFrameBuffer(int bufferSize)
        {
            // Four buffers are handed out in turn, so a buffer passed to FrameReceived is reused
            // on the fourth rent after it. For example, with 960x540 frames the ring holds four
            // buffers of 1,555,200 bytes. A larger request rebuilds the ring; smaller requests
            // reuse the larger buffers, so a buffer can be longer than the frame.
            lock (_frameBufferRingLock)
            {
                // Initialize pool if needed or if buffer size exceeds current pool capacity
                if (_frameBufferRing == null || _frameBufferRing.Length == 0 || 
                    (_frameBufferRing[0].Length < bufferSize))
                {
                    _frameBufferRing = new byte[4][];
                    for (int i = 0; i < _frameBufferRing.Length; i++)
                    {
                        _frameBufferRing[i] = new byte[bufferSize];
                    }
                    _frameBufferRingIndex = 0;
                }

                var buffer = _frameBufferRing[_frameBufferRingIndex];
                _frameBufferRingIndex = (_frameBufferRingIndex + 1) % _frameBufferRing.Length;
                
                return buffer;
            }
        }

        /// <summary>
        /// Releases all frame buffers from the pool to free memory.
        /// </summary>
        private void ReleaseFrameBuffers()
        {
            // Dropping the ring lets the next rent allocate afresh at the then-current frame size.
            lock (_frameBufferRingLock)
            {
                _frameBufferRing = null;
                _frameBufferRingIndex = 0;
            }
        }

        /// <summary>
        /// Converts one decoded frame and copies its RGB24 pixels into a pooled managed buffer as
        /// tightly packed rows. It then raises FrameReceived with both the converted AVFrame and
        /// that buffer.
        /// </summary>
        unsafe void ProceedFrame(AVFrame frame, VideoFrameConverter vfc)
        {
            // A null result means ConvertFrame skipped or failed the frame, so nothing is raised.
            var converted = ConvertFrame(frame, vfc);
            
            try
            {
                if (this._pipeState == PipeState.Destroyed)
                    return;

                if (converted == null)
                    return;

                if (!(converted is AVFrame))
                    return;

                var f = (AVFrame)converted;
                var widthPx = f.width;
                var heighHpx = f.height;
                var frameLen = f.linesize[0];

                // The size is width times height times 3 bytes; 960x540 gives 1,555,200 bytes.
                // Anything not positive or above 50 MB is dropped.
                var bufferSize = widthPx * 3 * heighHpx;
                if (bufferSize <= 0 || bufferSize > 50 * 1024 * 1024) // 50MB limit
                    return;

                // Use pooled buffer to reduce allocations and GC pressure
                var buffer = RentFrameBuffer(bufferSize);

                // Copy only the actual decoded frame data (not padding) directly to final buffer
                // frameLen is total linesize (including padding), actualRowLength is the actual width data
                var actualRowLength = widthPx * 3; // RGB24 = 3 bytes per pixel
                // When linesize equals the packed row length, the rows are contiguous and one copy
                // moves the whole image.
                if (frameLen == actualRowLength)
                {
                    // No padding, copy all at once
                    Marshal.Copy((IntPtr)f.data[0], buffer, 0, bufferSize);
                }
                else
                {
                    // Padding exists, copy row by row
                    var frameDataPtr = (IntPtr)f.data[0];
                    for (int y = 0; y < heighHpx; y++)
                    {
                        // Each row starts at y times linesize in the source and at y times the
                        // packed length in the buffer. For example, with width 958 (2,874 bytes)
                        // and linesize 2,880, row 2 copies 2,874 bytes from offset 5,760 to offset
                        // 5,748.
                        Marshal.Copy(frameDataPtr + y * frameLen, buffer, y * actualRowLength, actualRowLength);
                    }
                }

                // Subscribers receive the pooled buffer itself, which is rewritten four rents
                // later.
                if (FrameReceived != null)
                    FrameReceived(this, new FrameReceivedEventArgs { AVFrame = f, FrameBuffer = buffer });
            }
            catch (Exception e)
            {
                // A bad image format or access violation wrapped as the inner exception destroys
                // the handler; other errors only log.
                if (e.InnerException is BadImageFormatException || e.InnerException is AccessViolationException)
                    Destroy();
                Monitoring.Logger.Error(e);
            }
        }

        /// <summary>
        /// Returns the converted frame, or null when the handler is destroyed, the frame is invalid
        /// or does not match the converter, or conversion fails.
        /// </summary>
        object ConvertFrame(AVFrame frame, VideoFrameConverter vfc)
        {
            try
            {
                // Only the direct Destroyed state is checked here; DestroyAsync alone does not set
                // it.
                if(this._pipeState == PipeState.Destroyed)
                    return null;

                // Validate frame dimensions
                if (frame.width <= 0 || frame.height <= 0)
                {
                    Monitoring.Logger.Error($"Invalid frame dimensions: {frame.width}x{frame.height}");
                    return null;
                }

                // Validate frame matches converter expectations
                if (frame.width != vfc.SourceSize.Width || 
                    frame.height != vfc.SourceSize.Height ||
                    frame.format != (int)vfc.SourcePixelFormat)
                {
                    // This is a recoverable error - skip this frame
                    // (frame size changes are normal during stream negotiation)
                    return null;
                }

                // Validate linesize is at least width (bytes per row)
                if (frame.format == (int)AVPixelFormat.AV_PIX_FMT_YUV420P && frame.linesize[0] < frame.width)
                {
                    Monitoring.Logger.Error($"Invalid YUV linesize: {frame.linesize[0]} for width {frame.width}");
                }
                else if (frame.format == (int)AVPixelFormat.AV_PIX_FMT_RGB24 && frame.linesize[0] < (frame.width * 3))
                {
                    Monitoring.Logger.Error($"Invalid RGB linesize: {frame.linesize[0]} for width {frame.width}");
                }

                // The linesize checks above only log; conversion still runs for those frames.
                object frameOut;
                lock (_locker_convert_process)
                {
                    frameOut = vfc.Convert(frame);
                }

                return frameOut;
            }
            catch (Exception e)
            {
                if (e.InnerException is BadImageFormatException || e.InnerException is AccessViolationException)
                    Destroy();

                Monitoring.Logger.Error(e);
                return null;
            }
        }

        void VideoRecorder_Error(object sender, System.IO.ErrorEventArgs e)
        {
            ShowError(e.GetException());
        }

        void ShowError(Exception error)
        {
            if(Error != null)
                Error(this, new System.IO.ErrorEventArgs(error));
        }

        #region Utils

        /// <summary>
        /// The name joins the camera id, the current tick count and the incremented static counter,
        /// for example camera 42 as the third handler gives "mpegtsPipe_42_&lt;ticks&gt;_3".
        /// </summary>
        private string CreatePipeName(long cameraId)
        {
            return $"mpegtsPipe_{cameraId}_{DateTime.Now.Ticks}_{_instanceOrderNum = _instanceOrderNum + 1}";
        }

        /// <summary>
        /// Records the first PTS found in incoming data together with the given arrival time. The
        /// unlocked check is a fast path, and the locked recheck keeps two threads from both
        /// setting the value.
        /// </summary>
        private void CalibratePts(byte[] buffer, int length, DateTime now)
        {
            if (_calibrationDone)
                return;

            lock (_calibrationLock)
            {
                if (_calibrationDone)
                    return;

                // Only the first 2,000 bytes of a chunk are scanned; a 4 MB chunk is searched only
                // at its start.
                var pts = Utils.TryExtractPts(buffer, 0, Math.Min(length, 2000));
                // -1 means no PTS was found; calibration stays pending and the next chunk tries
                // again.
                if (pts != -1L)
                {
                    _ptsCalibration = (now, pts);
                    _calibrationDone = true;
                }
            }
        }

        #endregion

        #region Cleanup

        // Safe disposal with timeout
        public async Task<bool> DestroyAsync(int timeoutMilliseconds = 3000)
        {
            // Tears the handler down once. The steps run in order: mark disposed, unregister,
            // cancel the token, close both pipes to unblock reads and waits, wait up to the
            // timeout for the three tasks, clear subscribers, destroy the recorder. It returns
            // true even when the wait timed out.
            if (_isDisposed)
                return _cleanupCompleted;

            // Double-checked so concurrent callers perform the teardown only once; later callers
            // return the completion flag straight away.
            lock (_disposeLock)
            {
                if (_isDisposed)
                    return _cleanupCompleted;
                _isDisposed = true;
            }

            // Remove from global collection
            lock (_listPipes)
            {
                _listPipes.Remove(this);
            }

            try
            {
                // Signal cancellation
                _cancellationTokenSource.Cancel();

                // Force close pipes to interrupt any blocking operations
                SafeDisposePipe(ref _pipeServerIn);
                SafeDisposePipe(ref _pipeServerOut);

                // Wait for tasks with timeout
                var tasks = new List<Task>();
                // Only tasks still running are awaited. When this runs from inside one of them, as
                // after the copy loop or decode loop ends on its own, that task cannot finish
                // first, so the wait lasts the full timeout.
                if (_connectionTask != null && !_connectionTask.IsCompleted)
                    tasks.Add(_connectionTask);
                if (_writeTask != null && !_writeTask.IsCompleted)
                    tasks.Add(_writeTask);
                if (_decodeTask != null && !_decodeTask.IsCompleted)
                    tasks.Add(_decodeTask);

                if (tasks.Count > 0)
                {
                    var timeoutTask = Task.Delay(timeoutMilliseconds);
                    var completedTask = await Task.WhenAny(Task.WhenAll(tasks), timeoutTask);
                    
                    // A timeout only logs; teardown goes on with tasks possibly still running.
                    if (completedTask == timeoutTask)
                    {
                        // Timeout occurred - log and continue
                        Monitoring.Logger.DebugOut($"DestroyAsync timed out after {timeoutMilliseconds}ms");
                    }
                }

                // Clean up remaining resources
                ClearEventHadlers();
                
                // Dispose VideoRecorder on background task
                await Task.Run(() => 
                {
                    // Destroys whichever recorder is current now, which may already have been
                    // destroyed by the copy loop.
                    _videoRecorder?.Destroy();
                });
                
                _cleanupCompleted = true;
                return true;
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
                return false;
            }
        }

        // Synchronous version - calls async version with timeout
        public void Destroy()
        {
            // Runs DestroyAsync on a pool thread and blocks the caller for at most 5 seconds. The
            // awaits inside therefore don't need the caller's thread to continue, and every
            // exception is swallowed.
            try
            {
                Task.Run(async () =>
                {
                    try
                    {
                        await DestroyAsync(3000);
                    }
                    catch { }
                }).Wait(5000); // 5 second max
            }
            catch
            {
                // Best effort - don't let exceptions escape
            }
        }

        /// <summary>
        /// Marks the handler Destroyed, closes both pipes and frees the frame buffer ring; it does
        /// nothing if the in pipe was never created or is already cleared.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        void StopListener()
        {
            if (_pipeServerIn == null)
                return;
            
            try
            {
                if (_pipeState != PipeState.Destroyed)
                {
                    // Setting Destroyed first makes the copy and decode loops and ConvertFrame
                    // stop on their next check.
                    this._pipeState = PipeState.Destroyed;
                    SafeDisposePipe(ref _pipeServerIn);
                    SafeDisposePipe(ref _pipeServerOut);
                    
                    // Release frame buffer pool memory
                    ReleaseFrameBuffers();
                }
            }
            catch (AccessViolationException e)
            {
                Console.WriteLine(e.StackTrace);
            }
            catch (Exception e)
            {
                Monitoring.Logger.Error(e);
            }
        }

        // Helper to safely dispose pipes with forced closure
        private void SafeDisposePipe(ref NamedPipeServerStream pipe)
        {
            // Close and Dispose are each tried separately, so a failure in one still lets the
            // other run.
            if (pipe == null)
                return;

            try
            {
                // Force close to interrupt blocking operations
                try { pipe.Close(); } catch { }
                try { pipe.Dispose(); } catch { }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error disposing pipe: " + ex.Message);
            }
            finally
            {
                // Because the pipe is passed by ref, this clears the caller's field itself, such
                // as _pipeServerIn.
                pipe = null;
            }
        }

        /// <summary>
        /// Removes every delegate from FrameReceived, BytesReceived, Error and
        /// ChangeTransportRequested by unsubscribing each entry of the invocation list.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void ClearEventHadlers()
        {
            try
            {
                if (FrameReceived != null)
                {
                    foreach (var item in FrameReceived.GetInvocationList())
                    {
                        FrameReceived -= (EventHandler<FrameReceivedEventArgs>)item;
                    }
                }

                UnbindVideoRecorders();

                if (Error != null)
                {
                    foreach (var item in Error.GetInvocationList())
                    {
                        Error -= (EventHandler<System.IO.ErrorEventArgs>)item;
                    }
                }
                
                if (ChangeTransportRequested != null)
                {
                    foreach (var item in ChangeTransportRequested.GetInvocationList())
                    {
                        ChangeTransportRequested -= (EventHandler)item;
                    }
                }
            }
            catch (AccessViolationException e)
            {
                Console.WriteLine(e.StackTrace);
            }
            catch (Exception e)
            {
                Monitoring.Logger.Error(e);
            }
        }

        /// <summary>
        /// Clears all BytesReceived subscribers, which also cuts the recorder off from incoming
        /// bytes.
        /// </summary>
        public void UnbindVideoRecorders()
        {
            try
            {
                if (BytesReceived != null)
                {
                    foreach (var item in BytesReceived.GetInvocationList())
                    {
                        BytesReceived -= (EventHandler<BytesReceivedEventArgs>)item;
                    }
                }
            }
            catch (Exception e)
            {
                Monitoring.Logger.Error(e);
            }
        }

        /// <summary>
        /// Blocks for at most 5 seconds while the handler is destroyed, then disposes the token
        /// source.
        /// </summary>
        public void Dispose()
        {
            Destroy();
            _cancellationTokenSource?.Dispose();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Can be null before a connection starts or after SafeDisposePipe clears it.
        /// </summary>
        public NamedPipeServerStream PipeServerIn { get { return _pipeServerIn; } }

        public string PipeName { get; }
        public long CameraId { get; }

        /// <summary>
        /// Reads and writes take _stateLock, though other members also touch _pipeState directly.
        /// </summary>
        public PipeState State { get { lock(_stateLock) { return _pipeState; } } set { lock (_stateLock) { _pipeState = value; } } }

        public float ResolutionRatio { get; private set; }

        /// <summary>
        /// Set by callers. While true, zero-byte reads in the copy loop are retried and then lead
        /// to ChangeTransportRequested; while false, they are not handled.
        /// </summary>
        public bool IsStreamActive { get; set; }
        public DateTime LastTimeFrameChanged { get; set; }

        public object MetaInfo { get; set; }
        public VideoRecorder VideoRecorder { get { return _videoRecorder; } }
        public int RecordingBeforeMotionDuration { get; private set; }
        public bool IsMotionDetectorEnabled { get; private set; }

        /// <summary>
        /// Holds default values until the first PTS has been found.
        /// </summary>
        public (DateTime PtsTime, long Pts) PtsCalibration => _ptsCalibration;

        #endregion

        /// <summary>
        /// In the shown code, StartListener needs Inited, the in-pipe wait moves to Waiting,
        /// received bytes set Processing, and StopListener sets Destroyed, which the loops and
        /// conversion check.
        /// </summary>
        public enum PipeState
        {
            Inited,
            Waiting,
            Processing,
            Pause,
            Destroyed
        }
    }
}

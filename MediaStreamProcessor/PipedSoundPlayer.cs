/*
 * Plays the mp3 sound that ffmpeg writes into a named pipe. Each instance gets its own pipe name,
 * and StartListener opens the pipe server and reads it on a background task. The first mp3 frame
 * sets up the decoder, a five-second buffer, a volume stage and the output device. Volume and mute
 * can change at any time, and reach the volume stage once it exists. A player stays in a static
 * list from construction until Destroy, which cancels the wait and disposes the pipe so that the
 * read loop ends.
 */
using Monitoring;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AudioProcessor
{
    /// <summary>
    /// Pipe server for the mp3 sound that ffmpeg writes beside the video; plays it as it comes.
    /// </summary>
    public class PipedSoundPlayer
    {
        /// <summary>
        /// Every player not yet destroyed, so that DestroyCachedPlayers can reach them all.
        /// </summary>
        private static readonly List<PipedSoundPlayer> _listPlayers = new List<PipedSoundPlayer>();
        /// <summary>
        /// Shared counter that keeps pipe names distinct even for two players made in the same tick
        /// for one camera.
        /// </summary>
        private static int _instanceOrderNum = 0;

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private NamedPipeServerStream _pipeServer;
        private VolumeWaveProvider16 _volumeProvider;
        private float _volume;
        private bool _isMute;

        public PipedSoundPlayer(long cameraId, float volume, bool isMute)
        {
            _volume = volume;
            _isMute = isMute;
            PipeName = $"mp3Pipe_{cameraId}_{DateTime.Now.Ticks}_{Interlocked.Increment(ref _instanceOrderNum)}";

            lock (_listPlayers)
            {
                _listPlayers.Add(this);
            }
        }

        public static void DestroyCachedPlayers()
        {
            List<PipedSoundPlayer> players;
            lock (_listPlayers)
            {
                // Copies the list under the lock because each Destroy removes its player from it;
                // looping over the list itself would fail.
                players = _listPlayers.ToList();
            }

            foreach (var player in players)
                player.Destroy();
        }

        public void StartListener()
        {
            // One instance, inbound only, and asynchronous so that Destroy can cancel
            // WaitForConnectionAsync.
            _pipeServer = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            State = PipeState.Waiting;
            Task.Run(ReceiveAsync);
        }

        private async Task ReceiveAsync()
        {
            IMp3FrameDecompressor decompressor = null;
            WaveOut waveOut = null;
            try
            {
                // Waits for ffmpeg to connect; Destroy's cancellation ends the wait with
                // OperationCanceledException, which is caught below as a normal end.
                await _pipeServer.WaitForConnectionAsync(_cancellationTokenSource.Token);
                State = PipeState.Playing;

                var stream = new PositionCountingStream(_pipeServer);
                // Larger than one decoded mp3 frame; DecompressFrame writes from index 0 each
                // time, and AddSamples copies that data before the next frame is decoded.
                var pcm = new byte[65536];
                BufferedWaveProvider buffer = null;
                // After a failed setup there is no retry: later frames are still read from the
                // pipe and then dropped.
                bool isOutputFailed = false;
                Mp3Frame frame;
                // The pipe is read to its end even when nothing can play, so that ffmpeg never
                // blocks on its sound output.
                while ((frame = Mp3Frame.LoadFromStream(stream)) != null)
                {
                    if (buffer == null && !isOutputFailed)
                    {
                        try
                        {
                            // The first frame gives the format of the decoder and the output.
                            decompressor = new AcmMp3FrameDecompressor(new Mp3WaveFormat(frame.SampleRate,
                                frame.ChannelMode == ChannelMode.Mono ? 1 : 2, frame.FrameLength, frame.BitRate));
                            // On overflow, new samples are dropped instead of raising an error, so
                            // a stalled output device never stops the reader.
                            buffer = new BufferedWaveProvider(decompressor.OutputFormat, TimeSpan.FromSeconds(5)) { DiscardOnBufferOverflow = true };
                            _volumeProvider = new VolumeWaveProvider16(buffer);
                            // Applies any volume or mute that was set before the first frame
                            // arrived.
                            ApplyVolume();
                            waveOut = new WaveOut();
                            waveOut.Init(_volumeProvider);
                            waveOut.Play();
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e);
                            // With the buffer null and the flag set, later frames skip both the
                            // setup and the playback.
                            buffer = null;
                            isOutputFailed = true;
                        }
                    }

                    if (buffer != null)
                        buffer.AddSamples(pcm, 0, decompressor.DecompressFrame(frame, pcm, 0));
                }
            }
            catch (Exception e) when (e is OperationCanceledException || e is ObjectDisposedException || e is IOException)
            {
            }
            catch (Exception e)
            {
                // Only unexpected errors are logged; cancellation, disposal and IO errors are the
                // normal ways the pipe ends.
                Logger.Error(e);
            }
            finally
            {
                // Runs however the loop ends, including when the pipe closes before any frame
                // arrives.
                waveOut?.Dispose();
                decompressor?.Dispose();
            }
        }

        public void Destroy()
        {
            State = PipeState.Destroyed;
            lock (_listPlayers)
            {
                _listPlayers.Remove(this);
            }

            // Cancel stops a pending wait, and disposing the pipe makes a running read fail, which
            // ReceiveAsync treats as a normal end.
            _cancellationTokenSource.Cancel();
            _pipeServer?.Dispose();
        }

        private void ApplyVolume()
        {
            var provider = _volumeProvider;
            if (provider != null)
                provider.Volume = _isMute ? 0 : _volume;
        }

        public string PipeName { get; }
        public PipeState State { get; private set; } = PipeState.None;

        public bool IsMute
        {
            get => _isMute;
            set
            {
                _isMute = value;
                ApplyVolume();
            }
        }

        /// <summary>
        /// From 0 to 1.
        /// </summary>
        public float Volume
        {
            get => _volume;
            set
            {
                _volume = value;
                ApplyVolume();
            }
        }

        public enum PipeState
        {
            None,
            Waiting,
            Playing,
            Destroyed
        }

        /// <summary>
        /// Mp3Frame reads its stream's position, which a pipe has not: this counts the bytes read.
        /// </summary>
        private class PositionCountingStream : Stream
        {
            private readonly Stream _stream;
            private long _position;

            public PositionCountingStream(Stream stream)
            {
                _stream = stream;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = _stream.Read(buffer, offset, count);
                // Counts only the bytes actually returned, which can be fewer than count on a
                // pipe.
                _position += read;
                return read;
            }

            /// <summary>
            /// Mp3Frame only reads the position; setting it is not supported because the pipe
            /// cannot seek.
            /// </summary>
            public override long Position { get => _position; set => throw new NotSupportedException(); }
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}

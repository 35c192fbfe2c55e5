namespace Torlevio.Windows;
using System.Collections.Concurrent;
using System.Diagnostics;
using Torlevio.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

/// <summary>
/// Control methods run on UI and worker threads under outputGate. The WASAPI callback only reads
/// through Mixer, and Play hands sounds over through a lock-free queue.
/// </summary>
sealed class AudioEngine : IDisposable
{
	public AudioEngine(string? selectedDeviceId, double initialVolume,
		bool collectPlaybackDiagnostics = false)
	{
		this.collectPlaybackDiagnostics = collectPlaybackDiagnostics;
		// A blank id means the system default endpoint, which EnsureOutput follows as it changes.
		deviceId = string.IsNullOrWhiteSpace(selectedDeviceId) ? "default" : selectedDeviceId;
		volume = (float)Math.Clamp(initialVolume, 0.0, 1.0);
		mixer = new Mixer(this, SampleRate);
		StartOutput();
	}

	public void SetVolume(double value) => Volatile.Write(ref volume, (float)Math.Clamp(value, 0.0, 1.0));
	/// <summary>
	/// Background mode plays at 5% of the chosen volume.
	/// </summary>
	public void SetBackgroundMode(bool active) => Volatile.Write(ref backgroundMultiplier, active ? 0.05f : 1f);
	public void ClearPlayback()
	{
		// Advancing the generation lets a rendered buffer leave the device without
		// emitting its queued tail. This is the deliberate focus-loss transition.
		Interlocked.Increment(ref outputGeneration);
		ClearPendingSounds();
	}
	public string CurrentDeviceId => deviceId;
	public bool OutputAvailable => outputAvailable;
	public string OutputDiagnostics => outputDiagnostics;
	public long RenderedSoundCount => Interlocked.Read(in renderedSoundCount);
	/// <summary>
	/// Waits are only recorded, and sounds only counted, when diagnostics are on, so otherwise this
	/// reports (0, 0).
	/// </summary>
	public (double AverageMilliseconds, double MaximumMilliseconds) CallbackWait
	{
		get
		{
			var rendered = RenderedSoundCount;
			var millisecondsPerTick = 1000.0 / Stopwatch.Frequency;
			return rendered == 0 ? (0, 0) :
				(Interlocked.Read(in callbackWaitTicks) * millisecondsPerTick / rendered,
					Interlocked.Read(in maximumCallbackWaitTicks) * millisecondsPerTick);
		}
	}

	/// <summary>
	/// The first entry is always "default". Each endpoint is disposed as soon as its id and name
	/// are copied.
	/// </summary>
	public IReadOnlyList<(string Id, string Name)> Devices()
	{
		using var enumerator = new MMDeviceEnumerator();
		var result = new List<(string, string)> { ("default", "System Default") };
		foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
		{
			result.Add((device.ID, device.FriendlyName));
			device.Dispose();
		}
		return result;
	}

	/// <summary>
	/// Restarts even for the same id. A failed device falls back to "default", so CurrentDeviceId
	/// can differ from id afterwards.
	/// </summary>
	public void SelectDevice(string id)
	{
		lock (outputGate)
		{
			if (disposed)
				return;
			deviceId = id;
			StartOutput();
		}
	}

	// Confirms the mixed WASAPI path is still active. It tracks and recreates
	// device loss caused by endpoint plug/unplug, sleep/wake, or lock-screen audio
	// transitions before the next scan needs an already-open stream.
	public void EnsureOutput()
	{
		lock (outputGate)
		{
			if (disposed)
				return;
			// Reading the state of a lost device can throw, and that is treated as not playing.
			var playbackActive = false;
			try
			{
				playbackActive = output?.PlaybackState == PlaybackState.Playing;
			}
			catch
			{
			}
			if (!playbackActive)
			{
				StartOutput();
				return;
			}
			// For "default", a change of the system default endpoint also forces a restart.
			if (deviceId == "default")
			{
				try
				{
					using var enumerator = new MMDeviceEnumerator();
					using var currentDefault = enumerator.GetDefaultAudioEndpoint(
						DataFlow.Render, Role.Multimedia);
					if (currentDefault.ID != runningDeviceId)
						StartOutput();
				}
				catch
				{
					StartOutput();
				}
				return;
			}
			// An explicit device that is gone or inactive is restarted, and StartOutput then falls
			// back to the default.
			try
			{
				using var enumerator = new MMDeviceEnumerator();
				using var selected = enumerator.GetDevice(deviceId);
				if (selected.State != DeviceState.Active)
					StartOutput();
			}
			catch
			{
				StartOutput();
			}
		}
	}

	/// <summary>
	/// Monitor locks are re-entrant, so being called from SelectDevice, EnsureOutput or itself
	/// under outputGate is fine.
	/// </summary>
	private void StartOutput()
	{
		lock (outputGate)
		{
			if (disposed)
				return;
			outputAvailable = false;
			outputDiagnostics = "Audio output unavailable";
			// A device transition retires the previous stream before a new
			// callback can observe the replacement mixer and player.
			Interlocked.Increment(ref outputGeneration);
			ReleaseOutput();
			ClearPendingSounds();
			// Resets rate, mixer and sound set to 48 kHz first, so a start that fails leaves them
			// consistent.
			outputSampleRate = SampleRate;
			mixer = new Mixer(this, SampleRate);
			Interlocked.Exchange(ref sounds, baseSounds);
			try
			{
				using var enumerator = new MMDeviceEnumerator();
				selectedDevice = deviceId == "default"
					? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
					: enumerator.GetDevice(deviceId);
				runningDeviceId = selectedDevice.ID;
				// Try the shortest latency first and fall back to longer ones
				// only if this endpoint rejects it.
				foreach (var latency in new[] { 10, 20, 50 })
				{
					try
					{
						output = new WasapiPlayerBuilder()
							.WithDevice(selectedDevice)
							.WithEventSync()
							.WithLatency(latency)
							.WithLowLatency(false)
							.WithMmcssThreadPriority("Pro Audio")
							.Build();
						// The device mix rate picks the sound set, and SoundsAtRate may resample
						// the whole pack here while the lock is held.
						var actualSampleRate = output.DeviceMixFormat.SampleRate;
						var matchingSounds = SoundsAtRate(actualSampleRate);
						mixer = new Mixer(this, actualSampleRate);
						outputSampleRate = actualSampleRate;
						Interlocked.Exchange(ref sounds, matchingSounds);
						// The mixer and sounds for the real rate are in place before Init, so the
						// first callback already uses them.
						output.Init(new SampleToWaveProvider(mixer));
						// A failure while formatting diagnostics does not fail an output that has
						// started.
						try
						{
							var fallback = output.LowLatencyUnavailableReason is
								{ Length: > 0 } unavailableReason ? $", fallback: {unavailableReason}" : "";
							outputDiagnostics = $"WASAPI {output.OutputWaveFormat.SampleRate} Hz → {output.DeviceMixFormat.SampleRate} Hz, " +
								$"{output.LatencyMilliseconds} ms, IAudioClient3 active: {output.LowLatencyActive}{fallback}";
						}
						catch (Exception diagnosticsException)
						{
							outputDiagnostics = $"WASAPI active; diagnostics unavailable: {diagnosticsException.Message}";
						}
						output.Play();
						outputAvailable = true;
						return;
					}
					catch
					{
						// A partly built player is disposed before the next, longer latency is
						// tried.
						try { output?.Dispose(); } catch { }
						output = null;
					}
				}
				throw new InvalidOperationException("WASAPI output could not start");
			}
			catch (Exception exception)
			{
				outputDiagnostics = $"Audio output unavailable: {exception.Message}";
				ReleaseOutput();
				// Falls back to "default" once. If the default also fails, the recursion stops
				// because deviceId is already "default".
				if (deviceId != "default")
				{
					deviceId = "default";
					StartOutput();
				}
			}
		}
	}

	/// <summary>
	/// Callers hold outputGate. Each step swallows its own exception so the remaining handles are
	/// still released.
	/// </summary>
	private void ReleaseOutput()
	{
		var player = output;
		output = null;
		try { player?.Stop(); } catch { }
		try { player?.Dispose(); } catch { }
		try { selectedDevice?.Dispose(); } catch { }
		selectedDevice = null;
		runningDeviceId = null;
	}

	/// <summary>
	/// Decoding and preparation run outside the lock, and only publishing the result takes
	/// outputGate.
	/// </summary>
	public void LoadPack(SoundPack pack)
	{
		var prepared = new Dictionary<int, PreparedSound>();
		if (pack.SingleFile)
		{
			if (pack.SourceFile is null)
				throw new InvalidDataException("Missing sound source");
			var sound = ReadFile(SoundPackCatalog.SafeFile(pack.Directory!, pack.SourceFile));
			foreach (var (scan, key) in pack.Keys)
			{
				if (key.DurationMs <= 0)
					continue;
				// Milliseconds become a frame-aligned sample index: 250 ms at 44100 Hz stereo is
				// 11025 frames, which is index 22050.
				var start = (int)(key.StartMs * sound.SampleRate / 1000.0) * sound.Channels;
				var length = (int)(key.DurationMs * sound.SampleRate / 1000.0) * sound.Channels;
				// Slices that fall outside the file are skipped without error.
				if (start < 0 || length <= 0 || start + length > sound.Samples.Length)
					continue;
				var item = new float[length];
				Array.Copy(sound.Samples, start, item, 0, length);
				if (SoundPreparation.Prepare(item, sound.SampleRate, sound.Channels, pack.RecommendedVolume) is { } value)
					prepared[scan] = value;
			}
		}
		else
		{
			// One sound file can serve several keys; preparation resampling and
			// normalisation are too expensive to repeat for every aliased key.
			var bySource = new Dictionary<string, PreparedSound>(StringComparer.OrdinalIgnoreCase);
			foreach (var (scan, key) in pack.Keys)
			{
				if (key.FileName is null)
					continue;
				if (!bySource.TryGetValue(key.FileName, out var value))
				{
					var sound = ReadFile(SoundPackCatalog.SafeFile(pack.Directory!, key.FileName));
					value = SoundPreparation.Prepare(sound.Samples, sound.SampleRate, sound.Channels, pack.RecommendedVolume)!;
					if (value is null)
						continue;
					bySource[key.FileName] = value;
				}
				prepared[scan] = value;
			}
		}
		lock (outputGate)
		{
			if (disposed)
				return;
			// Convert before the pack becomes visible. Resuming output after focus
			// is gained must never wait on WAV conversion.
			var adapted = AdaptSounds(prepared, outputSampleRate);
			baseSounds = prepared;
			cachedSounds = adapted;
			cachedSampleRate = outputSampleRate;
			// Changing the reference alone would leave an existing voice running.
			// Advancing the generation drops any scan queued for the previous pack.
			Interlocked.Increment(ref outputGeneration);
			Interlocked.Exchange(ref sounds, adapted);
			ClearPendingSounds();
		}
	}

	private Dictionary<int, PreparedSound> SoundsAtRate(int targetSampleRate)
	{
		if (targetSampleRate == SampleRate)
			return baseSounds;
		if (cachedSampleRate == targetSampleRate)
			return cachedSounds;
		cachedSounds = AdaptSounds(baseSounds, targetSampleRate);
		cachedSampleRate = targetSampleRate;
		return cachedSounds;
	}

	private static Dictionary<int, PreparedSound> AdaptSounds(
		Dictionary<int, PreparedSound> source, int targetSampleRate)
	{
		if (targetSampleRate == SampleRate)
			return source;
		var result = new Dictionary<int, PreparedSound>(source.Count);
		// Aliased keys share one PreparedSound, so each is converted once and the converted sounds
		// stay shared too.
		var converted = new Dictionary<PreparedSound, PreparedSound>(
			ReferenceEqualityComparer.Instance);
		foreach (var (scan, sound) in source)
		{
			if (!converted.TryGetValue(sound, out var adapted))
			{
				adapted = SoundPreparation.AdaptOutputRate(sound, targetSampleRate);
				converted.Add(sound, adapted);
			}
			result[scan] = adapted;
		}
		return result;
	}

	/// <summary>
	/// The generation is read before anything else, so a ClearPlayback after this point makes the
	/// queued request stale.
	/// </summary>
	public void Play(int scan)
	{
		var generation = Volatile.Read(in outputGeneration);
		if (!outputAvailable)
			return;
		if (!Volatile.Read(in sounds).TryGetValue(scan, out var sound))
			return;
		// Incrementing before checking reserves a slot atomically, which caps the queue at 64
		// across threads.
		if (Interlocked.Increment(ref pendingCount) > 64)
		{
			Interlocked.Decrement(ref pendingCount);
			return;
		}
		pending.Enqueue(new PendingSound(sound, generation,
			collectPlaybackDiagnostics ? Stopwatch.GetTimestamp() : 0));
	}

	private void ClearPendingSounds()
	{
		// Keep queue and mixed-voice cleanup on the same side of the callback.
		// Otherwise a scan can queue after the mixer clears itself but before
		// its generation is retired, advancing the count without an add.
		while (pending.TryDequeue(out _))
			Interlocked.Decrement(ref pendingCount);
		// The mixer clears on its next callback rather than at once, so voices are only touched on
		// the audio thread.
		Volatile.Read(in mixer).ClearVoices();
	}

	private readonly record struct PendingSound(
		PreparedSound Sound, int Generation, long QueuedAtTicks);

	/// <summary>
	/// Runs on the audio callback thread and never takes a lock.
	/// </summary>
	private sealed class Mixer(AudioEngine owner, int sampleRate) : ISampleProvider
	{
		private volatile bool clear;
		private readonly SoundMixer voices = new(MaxVoices);
		public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, Channels);

		public void ClearVoices() => clear = true;

		public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

		public int Read(Span<float> buffer)
		{
			if (clear)
			{
				voices.Clear();
				clear = false;
			}
			var renderedSounds = 0;
			while (owner.pending.TryDequeue(out var request))
			{
				Interlocked.Decrement(ref owner.pendingCount);
				// Never emit the queued tail left by a deliberate focus-loss reset.
				if (request.Generation == Volatile.Read(in owner.outputGeneration))
				{
					voices.Add(request.Sound);
					if (owner.collectPlaybackDiagnostics)
					{
						owner.RecordCallbackWait(request.QueuedAtTicks);
						renderedSounds++;
					}
				}
			}
			var gain = Volatile.Read(in owner.volume) * Volatile.Read(in owner.backgroundMultiplier);
			voices.Mix(buffer, gain);
			if (renderedSounds != 0)
				Interlocked.Add(ref owner.renderedSoundCount, renderedSounds);
			// Always reports a full buffer, so WASAPI never sees the end of the stream.
			return buffer.Length;
		}
	}

	/// <summary>
	/// The compare-exchange loop raises the maximum without losing a concurrent larger value.
	/// </summary>
	private void RecordCallbackWait(long queuedAtTicks)
	{
		var waitTicks = Math.Max(0, Stopwatch.GetTimestamp() - queuedAtTicks);
		// This path only exists for verbose comparison runs; the ordinary
		// callback remains entirely allocation free when diagnostics are off.
		Interlocked.Add(ref callbackWaitTicks, waitTicks);
		var currentMaximum = Volatile.Read(in maximumCallbackWaitTicks);
		while (waitTicks > currentMaximum)
		{
			var observed = Interlocked.CompareExchange(
				ref maximumCallbackWaitTicks, waitTicks, currentMaximum);
			if (observed == currentMaximum)
				break;
			currentMaximum = observed;
		}
	}

	/// <summary>
	/// disposed is set under the lock, so later device and pack calls return early.
	/// </summary>
	public void Dispose()
	{
		lock (outputGate)
		{
			disposed = true;
			outputAvailable = false;
			ReleaseOutput();
		}
	}

	private const int SampleRate = SoundPreparation.OutputSampleRate, Channels = 2, MaxVoices = 10;
	private static (float[] Samples, int SampleRate, int Channels) ReadFile(string path)
	{
		var decoded = WaveDecoder.Read(path);
		return (decoded.Samples, decoded.SampleRate, decoded.Channels);
	}
	// Starting and checking the output hold outputGate while the endpoint is
	// replaced. The audio callback never takes this lock.
	private readonly object outputGate = new();
	private readonly ConcurrentQueue<PendingSound> pending = new();
	private readonly bool collectPlaybackDiagnostics;
	private Mixer mixer;
	private WasapiPlayer? output;
	private MMDevice? selectedDevice;
	private Dictionary<int, PreparedSound> baseSounds = new();
	private Dictionary<int, PreparedSound> sounds = new();
	private Dictionary<int, PreparedSound> cachedSounds = new();
	private int cachedSampleRate = SampleRate;
	private volatile bool outputAvailable;
	private int pendingCount, outputGeneration;
	private long renderedSoundCount, callbackWaitTicks, maximumCallbackWaitTicks;
	private float volume = 0.6f;
	private float backgroundMultiplier = 1f;
	private int outputSampleRate = SampleRate;
	private string deviceId = "default";
	private string outputDiagnostics = "Audio output unavailable";
	private string? runningDeviceId;
	private bool disposed;
}

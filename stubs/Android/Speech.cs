// Stand-in for the Android binding types Android.Speech.Tts (TextToSpeech, Voice, UtteranceProgressListener
// and their enums): there is no speech device here. Instead: one silent engine ("host.speech") with one
// voice for each language asked for (any language .NET knows); the init listener hears Success
// asynchronously (on the creating thread's dispatcher when it has one); Speak "speaks" on a background
// thread at a pace set by the speech rate (2.5 words a second at rate 1.0), calling the progress listener's
// OnStart, OnRangeStart(id, start, end, 0) at each word's character offsets, then OnDone; Stop or a
// flushing Speak interrupts (OnStop(id, true), OnStop(id, false) for one still queued). Called members only.
using System.Diagnostics;
using System.Text.RegularExpressions;
using Android.Runtime;
using Locale = Java.Util.Locale;

namespace Android.Speech.Tts
{
    public enum OperationResult
    {
        Stopped = -2,
        Error = -1,
        Success = 0,
    }

    public enum QueueMode
    {
        Flush = 0,
        Add = 1,
    }

    public enum LanguageAvailableResult
    {
        NotSupported = -2,
        MissingData = -1,
        Available = 0,
        CountryAvailable = 1,
        CountryVarAvailable = 2,
    }

    public enum TextToSpeechError
    {
        Synthesis = -3,
        Service = -4,
        Output = -5,
        Network = -6,
        NetworkTimeout = -7,
        InvalidRequest = -8,
        NotInstalledYet = -9,
    }

    /// <summary>A voice of the engine: a name and a locale, always on the device (no network needed).</summary>
    public class Voice : Java.Lang.Object
    {
        internal Voice(string name, Locale locale)
        {
            Name = name;
            Locale = locale;
        }

        public string Name { get; }
        public Locale Locale { get; }
        public bool IsNetworkConnectionRequired => false;

        public override string ToString() => "Voice[Name: " + Name + ", locale: " + Locale + "]";
    }

    /// <summary>Receives the progress of utterances, called on the engine's background thread.</summary>
    public abstract class UtteranceProgressListener : Java.Lang.Object
    {
        public abstract void OnStart(string? utteranceId);

        public abstract void OnDone(string? utteranceId);

        [Obsolete("deprecated")]
        public abstract void OnError(string? utteranceId);

        /// <summary>As on Android, the default hands on to the one-argument OnError.</summary>
        public virtual void OnError(string? utteranceId, [GeneratedEnum] TextToSpeechError errorCode)
        {
#pragma warning disable CS0618
            OnError(utteranceId);
#pragma warning restore CS0618
        }

        public virtual void OnStop(string? utteranceId, bool interrupted)
        {
        }

        public virtual void OnRangeStart(string? utteranceId, int start, int end, int frame)
        {
        }
    }

    public class TextToSpeech : Java.Lang.Object
    {
        public interface IOnInitListener
        {
            void OnInit([GeneratedEnum] OperationResult status);
        }

        public class EngineInfo : Java.Lang.Object
        {
            internal EngineInfo(string name) => Name = name;

            public string Name { get; }

            public override string ToString() => "EngineInfo{name=" + Name + "}";
        }

        private const string EngineName = "host.speech";
        private const double WordsPerSecondAtRateOne = 2.5;
        private static readonly Regex Word = new Regex(@"\S+", RegexOptions.Compiled);

        private sealed class Utterance
        {
            internal string Text;
            internal string Id;
            internal float Rate;
            internal bool Flushed;
            internal bool Interrupted;
        }

        private readonly object gate = new object();
        private readonly Queue<Utterance> queue = new Queue<Utterance>();
        private readonly List<Voice> voices = new List<Voice>();
        private Thread? worker;
        private bool initialised;
        private bool shutDown;
        private UtteranceProgressListener? progressListener;
        private Locale language;
        private float speechRate = 1.0f;
        private float pitch = 1.0f;

        /// <summary>
        /// Connects to the one engine here (whatever engine is named) and tells <paramref name="listener"/>
        /// Success once this constructor has returned: through the creating thread's dispatcher when it has
        /// one, as Android does on the main thread, else shortly after on a pool thread.
        /// </summary>
        public TextToSpeech(Android.Content.Context context, IOnInitListener listener, string engine)
        {
            Locale initial = Locale.Default;
            language = Locale.KnownCulture(initial.Language) != null ? initial : new Locale("en");
            voices.Add(MakeVoice(language));

            IDispatcher dispatcher = null;
            try
            {
                dispatcher = Microsoft.Maui.Dispatching.Dispatcher.GetForCurrentThread();
            }
            catch (Exception)
            {
                dispatcher = null;
            }

            void Init()
            {
                lock (gate)
                {
                    if (shutDown)
                        return;
                    initialised = true;
                }
                listener?.OnInit(OperationResult.Success);
            }

            if (dispatcher == null || !dispatcher.Dispatch(Init))
                Task.Delay(20).ContinueWith(_ => Init(), TaskScheduler.Default);
        }

        public IList<EngineInfo> Engines => new List<EngineInfo> { new EngineInfo(EngineName) };

        public ICollection<Voice> Voices
        {
            get
            {
                lock (gate)
                    return new List<Voice>(voices);
            }
        }

        public Locale Language
        {
            get
            {
                lock (gate)
                    return language;
            }
        }

        /// <summary>The voice of the current language.</summary>
        public Voice DefaultVoice
        {
            get
            {
                lock (gate)
                    return voices.First(v => v.Locale.Language == language.Language);
            }
        }

        /// <summary>Any language .NET knows is available (and gets its voice); anything else is not supported.</summary>
        public LanguageAvailableResult SetLanguage(Locale loc)
        {
            if (loc == null || Locale.KnownCulture(loc.Language) == null)
                return LanguageAvailableResult.NotSupported;
            lock (gate)
            {
                if (!initialised || shutDown)
                    return LanguageAvailableResult.NotSupported;
                if (!voices.Any(v => v.Locale.Language == loc.Language))
                    voices.Add(MakeVoice(loc));
                language = voices.First(v => v.Locale.Language == loc.Language).Locale;
                return LanguageAvailableResult.Available;
            }
        }

        public OperationResult SetVoice(Voice voice)
        {
            if (voice == null)
                return OperationResult.Error;
            lock (gate)
            {
                if (shutDown || !voices.Any(v => v.Name == voice.Name))
                    return OperationResult.Error;
                language = voice.Locale;
                return OperationResult.Success;
            }
        }

        /// <summary>1.0 is the normal rate (2.5 words a second); it must be greater than 0.</summary>
        public OperationResult SetSpeechRate(float speechRate)
        {
            if (!(speechRate > 0))
                return OperationResult.Error;
            lock (gate)
                this.speechRate = speechRate;
            return OperationResult.Success;
        }

        /// <summary>Remembered only: nothing is heard here.</summary>
        public OperationResult SetPitch(float pitch)
        {
            if (!(pitch > 0))
                return OperationResult.Error;
            lock (gate)
                this.pitch = pitch;
            return OperationResult.Success;
        }

        public OperationResult SetOnUtteranceProgressListener(UtteranceProgressListener? listener)
        {
            lock (gate)
                progressListener = listener;
            return OperationResult.Success;
        }

        public OperationResult Speak(string text, QueueMode queueMode, Android.OS.Bundle? @params, string utteranceId)
        {
            if (text == null)
                return OperationResult.Error;
            lock (gate)
            {
                if (!initialised || shutDown)
                    return OperationResult.Error;
                if (queueMode == QueueMode.Flush)
                    FlushLocked();
                queue.Enqueue(new Utterance { Text = text, Id = utteranceId, Rate = speechRate });
                if (worker == null)
                {
                    worker = new Thread(Run) { IsBackground = true, Name = "TextToSpeech" };
                    worker.Start();
                }
                Monitor.PulseAll(gate);
            }
            return OperationResult.Success;
        }

        /// <summary>Interrupts the utterance being spoken and drops those queued (their OnStop comes on the worker).</summary>
        public OperationResult Stop()
        {
            lock (gate)
            {
                if (shutDown)
                    return OperationResult.Error;
                FlushLocked();
            }
            return OperationResult.Success;
        }

        /// <summary>Releases the engine: speaking ends at once, without further callbacks.</summary>
        public void Shutdown()
        {
            lock (gate)
            {
                shutDown = true;
                queue.Clear();
                Monitor.PulseAll(gate);
            }
        }

        protected override void Dispose(bool disposing)
        {
            Shutdown();
            base.Dispose(disposing);
        }

        private static Voice MakeVoice(Locale locale) => new Voice(locale.Language + "-x-host-local", locale);

        private Utterance? current;

        private void FlushLocked()
        {
            foreach (Utterance queued in queue)
                queued.Flushed = true;
            if (current != null)
                current.Interrupted = true;
            Monitor.PulseAll(gate);
        }

        private void Notify(Action<UtteranceProgressListener> call)
        {
            UtteranceProgressListener listener;
            lock (gate)
            {
                if (shutDown)
                    return;
                listener = progressListener;
            }
            if (listener == null)
                return;
            try
            {
                call(listener);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("TextToSpeech stand-in: progress listener threw: " + ex);
            }
        }

        private void Run()
        {
            while (true)
            {
                Utterance u;
                lock (gate)
                {
                    while (queue.Count == 0 && !shutDown)
                        Monitor.Wait(gate);
                    if (shutDown)
                    {
                        worker = null;
                        return;
                    }
                    u = queue.Dequeue();
                    current = u.Flushed ? null : u;
                }

                if (u.Flushed)
                {
                    Notify(l => l.OnStop(u.Id, false));
                    continue;
                }

                Notify(l => l.OnStart(u.Id));
                bool interrupted = false;
                TimeSpan perWord = TimeSpan.FromSeconds(1.0 / (WordsPerSecondAtRateOne * Math.Max(0.05f, u.Rate)));
                foreach (Match word in Word.Matches(u.Text))
                {
                    lock (gate)
                        interrupted = u.Interrupted || shutDown;
                    if (interrupted)
                        break;
                    Notify(l => l.OnRangeStart(u.Id, word.Index, word.Index + word.Length, 0));
                    var clock = Stopwatch.StartNew();
                    lock (gate)
                    {
                        for (TimeSpan left = perWord; !u.Interrupted && !shutDown && left > TimeSpan.Zero; left = perWord - clock.Elapsed)
                            Monitor.Wait(gate, left);
                        interrupted = u.Interrupted || shutDown;
                    }
                    if (interrupted)
                        break;
                }

                lock (gate)
                {
                    if (current == u)
                        current = null;
                }
                if (interrupted)
                    Notify(l => l.OnStop(u.Id, true));
                else
                    Notify(l => l.OnDone(u.Id));
            }
        }
    }
}

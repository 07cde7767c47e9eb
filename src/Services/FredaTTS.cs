using Android.Runtime;
using Freda_Maui.Model;
using Java.IO;
using Microsoft.Maui.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using static Android.Speech.Tts.TextToSpeech;

namespace Freda_Maui.Services
{
    internal static class FredaTTS
    {
        private static Android.Speech.Tts.TextToSpeech TTS;
        private static FredaInitListener InitListener;
        private static FredaProgressListener ProgressListener;
        private static Action<SpeechCompletionStatus> OnFinished;

        private static List<Android.Speech.Tts.Voice> Voices;
        private static String CurrentUtteranceId;

        internal enum SpeechCompletionStatus { OK, Interrupted, Aborted, Error }

        private class FredaInitListener : Java.Lang.Object, Android.Speech.Tts.TextToSpeech.IOnInitListener
        {
            private String language;
            private Action<List<String>, List<String>> onSuccess;
            private Action<String> onFailure;

            public FredaInitListener(String _language, Action<List<String>, List<String>> _onSuccess, Action<String> _onFailure)
            {
                language = _language;
                onSuccess = _onSuccess;
                onFailure = _onFailure;
            }


            public void OnInit([GeneratedEnum] Android.Speech.Tts.OperationResult status)
            {
                try
                {
                    if (status == Android.Speech.Tts.OperationResult.Success)
                    {
                        String tryLanguage = language;
                        if (String.IsNullOrEmpty(tryLanguage))
                        {
                            tryLanguage = "EN";
                            App.LogMessage("INFO: FredaTTS.InitListener.OnInit: No language supplied: EN will be used");
                        }

                        Java.Util.Locale locale = new Java.Util.Locale(tryLanguage);

                        Android.Speech.Tts.LanguageAvailableResult result = TTS.SetLanguage(locale);

                        if (result < 0)
                        {
                            App.LogMessage("INFO: FredaTTS.InitListener.OnInit: Language " + language + " is not supported.");

                            if (tryLanguage.Contains('-'))
                            {
                                tryLanguage = language.Split('-')[0];
                                locale = new Java.Util.Locale(tryLanguage);
                                result = TTS.SetLanguage(locale);
                            }

                            if (result >= 0)
                            {
                                App.LogMessage("INFO: FredaTTS.InitListener.OnInit: Language " + tryLanguage + " is being used");
                            }
                            else
                            {
                                App.LogMessage("INFO: FredaTTS.InitListener.OnInit: Language EN is being used");
                                locale = new Java.Util.Locale("EN");
                                TTS.SetLanguage(locale);
                            }
                        }

                        var list = from voice in TTS.Voices where voice.Locale.ISO3Language == TTS.Language.ISO3Language && voice.IsNetworkConnectionRequired == false select voice;
                        Voices = new List<Android.Speech.Tts.Voice>();

                        List<String> installedVoices = new List<String>();
                        foreach (Android.Speech.Tts.Voice voice in list)
                        {
                            installedVoices.Add(voice.Name + " LANGUAGE = " + voice.Locale.DisplayName + " : ID#" + voice.Name.Replace("#", ""));
                            Voices.Add(voice);
                        }

                        if (Voices.Count() == 0)
                        {
                            IsInitialised = false;
                            IsInitialising = false;
                            onFailure("NO VOICES FOR LANGUAGE " + language + "(locale " + locale.DisplayName + ")");
                            return;
                        }

                        List<String> allEngines = new List<string>();
                        foreach (Android.Speech.Tts.TextToSpeech.EngineInfo engine in TTS.Engines)
                        {
                            allEngines.Add(engine.Name);
                        }

                        IsInitialised = true;
                        IsInitialising = false;
                        onSuccess(installedVoices, allEngines);
                    }
                    else
                    {
                        IsInitialised = false;
                        IsInitialising = false;
                        onFailure("INITIALISATION FAILED " + status.ToString());
                    }
                }
                catch(Exception ex)
                {
                    App.LogMessage("ERROR: FredaTTS.FredaProgessListener.OnInit: Exception: ", ex);
                    if (IsInitialising)
                    {
                        IsInitialising = false;
                        onFailure("INITIALISATION FAILED " + ex.Message);
                    }
                }
            }
        }

        /// <param name="onSuccess">(installedVoices, availableEngines)</param>
        /// <param name="onFailure">fails with "ALREADY INITIALISED" "ALREADY INITIALISING" "NO VOICES FOR LANGUAGE " + language + "(locale " + locale.DisplayName + ")" or "INITIALISATION FAILED " + status.ToString()</param>
        internal static void InitialiseTTS(String language, String engine, Action<List<String>,List<String>> onSuccess, Action<String> onFailure)
        {
            try 
            {
                if (IsInitialised)
                {
                    App.LogMessage("ERROR: FredaTTS.InitialiseTTS: called when Initialised == true");
                    onFailure("ALREADY INITIALISED");
                    return;
                }
                if(IsInitialising)
                {
                    App.LogMessage("ERROR: FredaTTS.InitialiseTTS: called when Initialising== true");
                    onFailure("ALREADY INITIALISING");
                    return;
                }

                IsInitialised = false;
                IsInitialising = true;

                if (InitListener != null)
                {
                    InitListener.Dispose();
                    InitListener = null;
                }
                InitListener = new FredaInitListener(language, onSuccess, onFailure);

                if (TTS != null)
                {
                    TTS.Shutdown();
                    TTS.Dispose();
                    TTS = null;
                }

                TTS = new Android.Speech.Tts.TextToSpeech(MainActivity.Instance, InitListener, engine);
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FredaTTS.InitialiseTTS: Exception: ", ex);
            }
        }



        private static Boolean _IsInitialised = false;
        internal static Boolean IsInitialised
        {
            get
            {
                return _IsInitialised;
            }
            private set
            {
                _IsInitialised = value;
            }
        }

        private static Boolean _IsInitialising = false;
        internal static Boolean IsInitialising
        {
            get
            {
                return _IsInitialising;
            }
            private set
            {
                _IsInitialising = value;
            }
        }

        public class FredaProgressListener : Android.Speech.Tts.UtteranceProgressListener
        {
            private Action<SpeechCompletionStatus> onFinished;
            private List<Tuple<int, WordRef>> pageBreaks;
            private Action<WordRef> onPageBreak;

            public FredaProgressListener(Action<SpeechCompletionStatus> _onFinished, List<Tuple<int, WordRef>> _pageBreaks, Action<WordRef> _onPageBreak)
            {
                onFinished = _onFinished;
                pageBreaks = _pageBreaks;
                onPageBreak = _onPageBreak;
            }


            public override void OnStart(string? utteranceId)
            {
                //nothing to do
            }

            public override void OnRangeStart(string? utteranceId, int start, int end, int frame)
            {
                try
                {
                    if (utteranceId == CurrentUtteranceId)
                    {
                        if (pageBreaks != null && pageBreaks.Count != 0 && onPageBreak != null)
                        {
                            Tuple<int, WordRef> next = pageBreaks[0];
                            if (start >= next.Item1)
                            {
                                onPageBreak(next.Item2);
                                pageBreaks.RemoveAt(0);
                            }
                        }
                    }
                    else
                    if (!String.IsNullOrEmpty(CurrentUtteranceId))
                    {
                        App.LogMessage("ERROR: FredaTTS.FredaProgessListener.OnRangeStart: unexpected utterance id");
                    }
                }
                catch (Exception ex)
                {
                    App.LogMessage("ERROR: FredaTTS.FredaProgessListener.OnRangeStart: Exception: ", ex);
                }
            }


            [Obsolete]
            public override void OnError(string? utteranceId)
            {
            }

            public override void OnError(string? utteranceId, [GeneratedEnum] Android.Speech.Tts.TextToSpeechError errorCode)
            {
                try
                {
                    base.OnError(utteranceId, errorCode);

                    if (utteranceId == CurrentUtteranceId)
                    {
                        CurrentUtteranceId = "";
                        OnFinished = null;
                        if (onFinished != null)
                        {
                            Action<SpeechCompletionStatus> toInvoke = onFinished;
                            onFinished = null;
                            toInvoke(SpeechCompletionStatus.Error);
                        }
                    }
                    else
                    if (!String.IsNullOrEmpty(CurrentUtteranceId))
                    {
                        App.LogMessage("ERROR: FredaTTS.FredaProgessListener.OnError: unexpected utterance id");
                    }
                }
                catch (Exception ex)
                {
                    App.LogMessage("ERROR: FredaTTS.FredaProgessListener.OnError: Exception: ", ex);
                }
            }

            public override void OnDone(string? utteranceId)
            {
                try
                {
                    if (utteranceId == CurrentUtteranceId)
                    {
                        CurrentUtteranceId = "";
                        OnFinished = null;
                        if (onFinished != null)
                        {
                            Action<SpeechCompletionStatus> toInvoke = onFinished;
                            onFinished = null;
                            toInvoke(SpeechCompletionStatus.OK);
                        }
                    }
                    else
                    if (!String.IsNullOrEmpty(CurrentUtteranceId))
                    {
                        App.LogMessage("ERROR: FredaTTS.FredaProgessListener.OnDone: unexpected utterance id");
                    }

                }
                catch (Exception ex)
                {
                    App.LogMessage("ERROR: FredaTTS.FredaInitListener.OnDone: Exception: ", ex);
                }
            }


            public override void OnStop(string? utteranceId, bool interrupted)
            {
                try
                {
                    base.OnStop(utteranceId, interrupted);
                }
                catch (Exception ex)
                {
                    App.LogMessage("ERROR: FredaTTS.FredaInitListener.OnStop: Exception: ", ex);
                }
            }
        }

        internal static void Speak(String toSpeak, String voice, double readAloudRate, double readAloudPitch, Action<SpeechCompletionStatus> onFinished, List<Tuple<int,WordRef>> pageBreaks, Action<WordRef> onPageBreak)
        {
            DispatcherHelper.RunAsyncOnUI(() => 
            { 
                try
                {
#if DEBUG
                    App.LogMessage("INFO: FredaTTS.Speak: voice = " + voice + " readAloudRate=" + readAloudRate.ToString() + " readAloudPitch=" + readAloudPitch.ToString());
#endif
                    if (IsInitialising)
                    {
                        App.LogMessage("ERROR: FredaTTS.Speak called while engine is still initialising");
                        onFinished(SpeechCompletionStatus.Error);
                        return;
                    }
                    if (!IsInitialised)
                    {
                        App.LogMessage("ERROR: FredaTTS.Speak called while engine is not initialisied");
                        onFinished(SpeechCompletionStatus.Error);
                        return;
                    }

                    Android.Speech.Tts.Voice v = null;

                    if (voice.Contains('#'))
                    {
                        String voiceId = voice.Split('#').Last();
                        v = Voices.FirstOrDefault<Android.Speech.Tts.Voice>(v => v.Name.Replace("#", "") == voiceId);
                    }

                    if (v == null)
                    {
                        TTS.SetVoice(TTS.DefaultVoice);
                        App.LogMessage("ERROR: FredaTTS.Speak: failed to find voice " + voice + " : voice " + TTS.DefaultVoice.Name + " is being used instead");
                    }
                    else
                    {
                        TTS.SetVoice(v);
                    }

                    TTS.SetSpeechRate((float)readAloudRate / 100);
                    TTS.SetPitch((float)readAloudPitch / 100);

                    if (ProgressListener != null)
                    {
                        TTS.SetOnUtteranceProgressListener(null);
                        ProgressListener.Dispose();
                        ProgressListener = null;
                    }

                    ProgressListener = new FredaProgressListener(onFinished, pageBreaks, onPageBreak);
                    TTS.SetOnUtteranceProgressListener(ProgressListener);

                    OnFinished = onFinished;
                    CurrentUtteranceId = Guid.NewGuid().ToString("N");
                    TTS.Speak(toSpeak, Android.Speech.Tts.QueueMode.Flush, null, CurrentUtteranceId);
                }
                catch (Exception ex)
                {
                    App.LogMessage("ERROR: FredaTTS.Speak: Exception: ", ex);
                    OnFinished = null;
                    onFinished(SpeechCompletionStatus.Error);
                }
            });
        }

        internal static void Pause()
        {
            Abort();
        }

        internal static bool IsPaused()
        {
            return false;
        }

        internal static void Resume()
        {
        }

        internal static void Interrupt()
        {
            try
            {
                if (TTS != null)
                {
                    TTS.Stop();
                    CurrentUtteranceId = "";
                    if (OnFinished != null)
                    {
                        Action<SpeechCompletionStatus> toInvoke = OnFinished;
                        OnFinished = null;
                        toInvoke(SpeechCompletionStatus.Interrupted);
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FredaTTS.Interrupt: Exception: ", ex);
            }
        }

        internal static void Abort()
        {
            try
            {
                if (TTS != null)
                {
                    if (TTS != null)
                    {
                        TTS.Stop();
                        CurrentUtteranceId = "";
                        if (OnFinished != null)
                        {
                            Action<SpeechCompletionStatus> toInvoke = OnFinished;
                            OnFinished = null;
                            toInvoke(SpeechCompletionStatus.Aborted);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FredaTTS.Abort: Exception: ", ex);
            }
        }

        internal static void Shutdown()
        {
            try
            {
                IsInitialised = false;
                IsInitialising = false;

                if (TTS != null)
                {
                    TTS.Shutdown();
                    TTS = null;
                }

                if (InitListener != null)
                {
                    InitListener.Dispose();
                    InitListener = null;
                }

                if (ProgressListener != null)
                {
                    ProgressListener.Dispose();
                    ProgressListener = null;
                }

            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FredaTTS.Shutdown: Exception thrown: ", ex);
            }

            FireEventsForShutdownCompleted();
        }

        internal static EventHandler ShutdownCompleted;

        private static void FireEventsForShutdownCompleted()
        {
            Freda_Maui.Model.DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                ShutdownCompleted?.Invoke(null, new EventArgs());
            });
        }
    }
}

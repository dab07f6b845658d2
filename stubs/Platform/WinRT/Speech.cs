// Stand-in for the phone's speech recognition (Windows.Phone.Speech.Recognition): this machine has
// no microphone and no recognizer installed, so the listening dialog comes back cancelled.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Phone.Speech.Recognition
{
    public enum SpeechPredefinedGrammar
    {
        Dictation,
        WebSearch
    }

    public enum SpeechRecognitionUIStatus
    {
        Succeeded,
        Busy,
        Cancelled,
        PrivacyPolicyDeclined
    }

    public sealed class SpeechRecognizerInformation
    {
        public string Language { get; internal set; }
    }

    public static class InstalledSpeechRecognizers
    {
        public static IReadOnlyList<SpeechRecognizerInformation> All
        {
            get { return new SpeechRecognizerInformation[0]; }
        }

        public static SpeechRecognizerInformation Default
        {
            get { return null; }
        }
    }

    public sealed class SpeechGrammarSet
    {
        /// <summary>
        /// Ignores the grammar, unlike the phone, which adds it to the set the recognizer listens
        /// with.
        /// </summary>
        public void AddGrammarFromPredefinedType(string key, SpeechPredefinedGrammar predefinedType)
        {
        }
    }

    public sealed class SpeechRecognizer
    {
        public SpeechGrammarSet Grammars { get; } = new SpeechGrammarSet();

        public void SetRecognizer(SpeechRecognizerInformation recognizer)
        {
        }

        public Task PreloadGrammarsAsync()
        {
            return Task.CompletedTask;
        }
    }

    public sealed class SpeechRecognizerUISettings
    {
        public string ListenText { get; set; }
        public string ExampleText { get; set; }
    }

    public sealed class SpeechRecognitionResult
    {
        public string Text { get; internal set; }
    }

    public sealed class SpeechRecognitionUIResult
    {
        public SpeechRecognitionUIStatus ResultStatus { get; internal set; }
        public SpeechRecognitionResult RecognitionResult { get; internal set; }
    }

    public sealed class SpeechRecognizerUI
    {
        public SpeechRecognizer Recognizer { get; } = new SpeechRecognizer();
        public SpeechRecognizerUISettings Settings { get; } = new SpeechRecognizerUISettings();

        public Task<SpeechRecognitionUIResult> RecognizeWithUIAsync()
        {
            // Shows no dialog and hears nothing, unlike the phone's listening UI, so
            // RecognitionResult stays null on every call.
            return Task.FromResult(new SpeechRecognitionUIResult { ResultStatus = SpeechRecognitionUIStatus.Cancelled });
        }
    }
}

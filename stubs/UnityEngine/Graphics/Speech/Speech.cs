// Stand-in for UnityEngine.Windows.Speech: recognizers that start and stop but never hear anything (there is no
// speech engine on this machine), so OnPhraseRecognized is never raised.
using System;

namespace UnityEngine.Windows.Speech
{
    public enum ConfidenceLevel { High = 0, Medium = 1, Low = 2, Rejected = 3 }
    public enum SpeechSystemStatus { Stopped = 0, Running = 1, Failed = 2 }
    public enum SpeechError { NoError = 0, TopicLanguageNotSupported = 1, GrammarLanguageMismatch = 2, GrammarCompilationFailure = 3, AudioQualityFailure = 4, PauseLimitExceeded = 5, TimeoutExceeded = 6, NetworkFailure = 7, MicrophoneUnavailable = 8, UnknownError = 9 }

    public struct SemanticMeaning
    {
        public string key;
        public string[] values;
    }

    public struct PhraseRecognizedEventArgs
    {
        public readonly ConfidenceLevel confidence;
        public readonly SemanticMeaning[] semanticMeanings;
        public readonly string text;
        public readonly DateTime phraseStartTime;
        public readonly TimeSpan phraseDuration;

        public PhraseRecognizedEventArgs(string text, ConfidenceLevel confidence, SemanticMeaning[] semanticMeanings, DateTime phraseStartTime, TimeSpan phraseDuration)
        {
            this.text = text; this.confidence = confidence; this.semanticMeanings = semanticMeanings;
            this.phraseStartTime = phraseStartTime; this.phraseDuration = phraseDuration;
        }
    }

    public abstract class PhraseRecognizer : IDisposable
    {
        public delegate void PhraseRecognizedDelegate(PhraseRecognizedEventArgs args);
#pragma warning disable CS0414   // nothing is ever heard, so the event is never raised
        public event PhraseRecognizedDelegate OnPhraseRecognized;
#pragma warning restore CS0414

        public bool IsRunning { get; private set; }
        public void Start() { IsRunning = true; }
        public void Stop() { IsRunning = false; }
        public void Dispose() { IsRunning = false; OnPhraseRecognized = null; }
    }

    public sealed class GrammarRecognizer : PhraseRecognizer
    {
        public GrammarRecognizer(string grammarFilePath) : this(grammarFilePath, ConfidenceLevel.Medium) { }
        public GrammarRecognizer(string grammarFilePath, ConfidenceLevel minimumConfidence) { GrammarFilePath = grammarFilePath; }
        public string GrammarFilePath { get; }
    }

    public sealed class KeywordRecognizer : PhraseRecognizer
    {
        public KeywordRecognizer(string[] keywords) : this(keywords, ConfidenceLevel.Medium) { }
        public KeywordRecognizer(string[] keywords, ConfidenceLevel minimumConfidence) { Keywords = keywords; }
        public string[] Keywords { get; }
    }

    public static class PhraseRecognitionSystem
    {
        public static bool isSupported { get { return false; } }
        public static SpeechSystemStatus Status { get { return SpeechSystemStatus.Stopped; } }
        public static void Restart() { }
        public static void Shutdown() { }
    }
}

// Stand-in for UnityEngine.Windows.Speech: recognizers that start and stop but never hear anything (there is no
// speech engine on this machine), so OnPhraseRecognized is never raised.
using System;

namespace UnityEngine.Windows.Speech
{
    public enum ConfidenceLevel { High = 0, Medium = 1 }

    public struct PhraseRecognizedEventArgs
    {
        public readonly string text;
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
}

// Stand-in for the speech engine's COM interop (SpeechLib), which is not here: the voice side. It
// hands the speech to espeak-ng, whose voices it offers. Each utterance is written as a WAV file
// into the folder that the environment variable SPEECH_OUTPUT names (the stand-in for the sound
// card; default: speech under the temp folder), named speech-<n>-<voice>.wav, and is then "played"
// for as long as its audio lasts.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace SpeechLib
{
    public enum SpeechVoiceSpeakFlags
    {
        SVSFDefault = 0,
        SVSFlagsAsync = 1
    }

    public enum SpeechRunState
    {
        SRSEDone = 1,
        SRSEIsSpeaking = 2
    }

    public delegate void _ISpeechVoiceEvents_StartStreamEventHandler(int StreamNumber, object StreamPosition);
    public delegate void _ISpeechVoiceEvents_EndStreamEventHandler(int StreamNumber, object StreamPosition);

    public interface ISpeechObjectToken
    {
        string GetDescription(int Locale);
    }

    public interface ISpeechObjectTokens
    {
        int Count { get; }
        ISpeechObjectToken Item(int Index);
    }

    public interface ISpeechVoiceStatus
    {
        SpeechRunState RunningState { get; }
    }

    /// <summary>A token: an engine object (voice, audio input, profile) by its id and description.</summary>
    internal class SpObjectToken : ISpeechObjectToken
    {
        internal readonly string Id;
        private readonly string description;

        internal SpObjectToken(string id, string description)
        {
            Id = id;
            this.description = description;
        }

        public string GetDescription(int Locale)
        {
            return description;
        }
    }

    internal class SpObjectTokens : ISpeechObjectTokens
    {
        private readonly List<ISpeechObjectToken> tokens;

        internal SpObjectTokens(IEnumerable<ISpeechObjectToken> tokens)
        {
            this.tokens = tokens.ToList();
        }

        public int Count
        {
            get { return tokens.Count; }
        }

        public ISpeechObjectToken Item(int Index)
        {
            return tokens[Index];
        }
    }

    public class SpVoice : ISpeechVoiceStatus
    {
        private class Utterance
        {
            internal int Stream;
            internal string Text;
            internal string Voice;
            internal readonly ManualResetEvent Skipped = new ManualResetEvent(false);
        }

        private static int fileNumber;
        private readonly object sync = new object();
        private readonly Queue<Utterance> queue = new Queue<Utterance>();
        private Utterance current;
        private Thread worker;
        private int streams;

        public event _ISpeechVoiceEvents_StartStreamEventHandler StartStream;
        public event _ISpeechVoiceEvents_EndStreamEventHandler EndStream;

        /// <summary>The voice that speaks; espeak-ng's default until one is set.</summary>
        public ISpeechObjectToken Voice { get; set; }

        public ISpeechVoiceStatus Status
        {
            get { return this; }
        }

        public SpeechRunState RunningState
        {
            get
            {
                lock (sync) return current != null || queue.Count > 0 ? SpeechRunState.SRSEIsSpeaking : SpeechRunState.SRSEDone;
            }
        }

        /// <summary>espeak-ng's voices, in the order it lists them.</summary>
        public ISpeechObjectTokens GetVoices(string RequiredAttributes, string OptionalAttributes)
        {
            List<ISpeechObjectToken> voices = new List<ISpeechObjectToken>();
            string[] lines = Run("--voices", null).Split('\n');
            foreach (string line in lines.Skip(1))
            {
                string[] columns = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length >= 5) voices.Add(new SpObjectToken(columns[4], columns[3].Replace('_', ' ')));
            }
            return new SpObjectTokens(voices);
        }

        /// <summary>Speaks the text; returns its stream number. Async queues it behind the others.</summary>
        public int Speak(string Text, SpeechVoiceSpeakFlags Flags)
        {
            SpObjectToken voice = Voice as SpObjectToken;
            Utterance utterance = new Utterance { Text = Text, Voice = voice != null ? voice.Id : null };
            if ((Flags & SpeechVoiceSpeakFlags.SVSFlagsAsync) == 0)
            {
                lock (sync) { utterance.Stream = ++streams; current = utterance; }
                Say(utterance);
                return utterance.Stream;
            }
            lock (sync)
            {
                utterance.Stream = ++streams;
                queue.Enqueue(utterance);
                if (worker == null)
                {
                    worker = new Thread(SpeakQueue) { IsBackground = true };
                    worker.Start();
                }
            }
            return utterance.Stream;
        }

        /// <summary>Ends the utterance being spoken.</summary>
        public int Skip(string Type, int NumItems)
        {
            lock (sync)
            {
                if (current != null) current.Skipped.Set();
            }
            return NumItems;
        }

        private void SpeakQueue()
        {
            while (true)
            {
                Utterance next;
                lock (sync)
                {
                    if (queue.Count == 0) { worker = null; return; }
                    next = current = queue.Dequeue();
                }
                try
                {
                    Say(next);
                }
                catch (Exception)
                {
                    // An utterance that cannot be spoken is dropped, as a sound card would drop it.
                }
            }
        }

        private void Say(Utterance utterance)
        {
            try
            {
                if (StartStream != null) StartStream(utterance.Stream, 0);
                string folder = Environment.GetEnvironmentVariable("SPEECH_OUTPUT");
                if (string.IsNullOrEmpty(folder)) folder = Path.Combine(Path.GetTempPath(), "speech");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "speech-" + Interlocked.Increment(ref fileNumber) + "-" + (utterance.Voice ?? "default").Replace('/', '-') + ".wav");
                Run((utterance.Voice != null ? "-v " + utterance.Voice + " " : "") + "-w \"" + file + "\"", utterance.Text);
                // The sound card plays it: wait for as long as the audio lasts, unless skipped.
                byte[] header = new byte[44];
                using (FileStream wav = File.OpenRead(file))
                {
                    wav.Read(header, 0, header.Length);
                    int bytesPerSecond = BitConverter.ToInt32(header, 28);
                    utterance.Skipped.WaitOne(TimeSpan.FromSeconds((double)(wav.Length - header.Length) / bytesPerSecond));
                }
            }
            finally
            {
                lock (sync) current = null;
                if (EndStream != null) EndStream(utterance.Stream, 0);
            }
        }

        private static string Run(string arguments, string input)
        {
            ProcessStartInfo info = new ProcessStartInfo("espeak-ng", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            using (Process espeak = Process.Start(info))
            {
                if (input != null) espeak.StandardInput.Write(input);
                espeak.StandardInput.Close();
                string output = espeak.StandardOutput.ReadToEnd();
                espeak.WaitForExit();
                return output;
            }
        }
    }
}

// Stand-in for the speech engine's COM interop (SpeechLib): the recognition side. Speech comes in
// as text, the stand-in for the microphone: a phrase handed to Microphone.Say reaches every
// enabled recognition context, and is matched against the rules its grammars hold and have
// active (rules built in code, and rules loaded from a grammar file: RULE, L, P, O, RULEREF and
// DICTATION), then against active dictation. A match raises Recognition with the grammar's id,
// the words and the properties on the path; no match raises FalseRecognition. The audio inputs
// and profiles are the ';'-separated names in SPEECH_INPUTS and SPEECH_PROFILES (defaults: one
// microphone, one profile). There are no training or microphone screens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace SpeechLib
{
    public enum SpeechRuleState
    {
        SGDSInactive = 0,
        SGDSActive = 1
    }

    [Flags]
    public enum SpeechRuleAttributes
    {
        SRATopLevel = 1,
        SRADynamic = 32
    }

    public enum SpeechGrammarWordType
    {
        SGLexical = 2
    }

    public enum SpeechLoadOption
    {
        SLOStatic = 0,
        SLODynamic = 1
    }

    public enum SpeechRecoContextState
    {
        SRCS_Disabled = 0,
        SRCS_Enabled = 1
    }

    public enum SpeechRecognitionType
    {
        SRTStandard = 0
    }

    public delegate void _ISpeechRecoContextEvents_RecognitionEventHandler(int StreamNumber, object StreamPosition, SpeechRecognitionType RecognitionType, ISpeechRecoResult Result);
    public delegate void _ISpeechRecoContextEvents_FalseRecognitionEventHandler(int StreamNumber, object StreamPosition, ISpeechRecoResult Result);
    public delegate void _ISpeechRecoContextEvents_PhraseStartEventHandler(int StreamNumber, object StreamPosition);
    public delegate void _ISpeechRecoContextEvents_SoundStartEventHandler(int StreamNumber, object StreamPosition);

    public interface ISpeechRecoResult
    {
        ISpeechPhraseInfo PhraseInfo { get; }
    }

    public interface ISpeechPhraseInfo
    {
        object GrammarId { get; }
        ISpeechPhraseProperties Properties { get; }
        IList<string> Elements { get; }
        string GetText(int StartElement, int Elements, bool UseReplacements);
    }

    public interface ISpeechPhraseProperties
    {
        int Count { get; }
        ISpeechPhraseProperty Item(int Index);
    }

    public interface ISpeechPhraseProperty
    {
        string Name { get; }
        object Value { get; }
        float EngineConfidence { get; }
    }

    public interface ISpeechRecoGrammar
    {
        ISpeechGrammarRules Rules { get; }
        void CmdSetRuleState(string Name, SpeechRuleState State);
        void CmdSetRuleIdState(int RuleId, SpeechRuleState State);
        void CmdLoadFromFile(string FileName, SpeechLoadOption LoadOption);
        void DictationLoad(string TopicName, SpeechLoadOption LoadOption);
        void DictationSetState(SpeechRuleState State);
    }

    public interface ISpeechGrammarRules
    {
        ISpeechGrammarRule Add(string RuleName, SpeechRuleAttributes Attributes, int RuleId);
        ISpeechGrammarRule FindRule(object RuleNameOrId);
        void Commit();
    }

    public interface ISpeechGrammarRule
    {
        ISpeechGrammarRuleState InitialState { get; }
        ISpeechGrammarRuleState AddState();
        void Clear();
    }

    public interface ISpeechGrammarRuleState
    {
        IList<object> Transitions { get; }
        void AddWordTransition(ISpeechGrammarRuleState DestState, string Words, string Separators, SpeechGrammarWordType Type, string PropertyName, int PropertyId, ref object PropertyValue, float Weight);
    }

    public class SpObjectTokenCategory
    {
    }

    /// <summary>The microphone: what is said reaches every enabled recognition context.</summary>
    public static class Microphone
    {
        internal static readonly List<SpInProcRecoContext> Contexts = new List<SpInProcRecoContext>();

        public static void Say(string phrase)
        {
            SpInProcRecoContext[] listening;
            lock (Contexts) listening = Contexts.Where(c => c.State == SpeechRecoContextState.SRCS_Enabled).ToArray();
            foreach (SpInProcRecoContext context in listening) context.Hear(phrase);
        }
    }

    public class SpInprocRecognizerClass
    {
        /// <summary>
        /// Any token can be set here, and the matching code never reads it. SAPI's in-process
        /// recognizer hears nothing until an audio input is set. Here, Microphone.Say reaches the
        /// enabled contexts either way.
        /// </summary>
        public ISpeechObjectToken AudioInput { get; set; }

        public ISpeechObjectToken Profile { get; set; }

        private static ISpeechObjectTokens Tokens(string setting, string fallback)
        {
            string names = Environment.GetEnvironmentVariable(setting);
            return new SpObjectTokens((string.IsNullOrEmpty(names) ? fallback : names).Split(';').Select(n => (ISpeechObjectToken)new SpObjectToken(n, n)));
        }

        /// <summary>
        /// Both attribute arguments are ignored, so every listed name is returned. SAPI returns
        /// only the tokens whose attributes meet RequiredAttributes, ordered by OptionalAttributes.
        /// </summary>
        public ISpeechObjectTokens GetAudioInputs(string RequiredAttributes, string OptionalAttributes)
        {
            return Tokens("SPEECH_INPUTS", "Microphone");
        }

        public ISpeechObjectTokens GetProfiles(string RequiredAttributes, string OptionalAttributes)
        {
            return Tokens("SPEECH_PROFILES", "Default Speech Profile");
        }

        public bool IsUISupported(string TypeOfUI, ref object ExtraData)
        {
            return false;
        }

        public void DisplayUI(int hWndParent, string Title, string TypeOfUI, ref object ExtraData)
        {
        }

        /// <summary>
        /// The new context's State keeps the enum default, SRCS_Disabled, so Microphone.Say skips
        /// it until State is set to SRCS_Enabled. A context in SAPI starts enabled.
        /// </summary>
        public SpInProcRecoContext CreateRecoContext()
        {
            SpInProcRecoContext context = new SpInProcRecoContext();
            lock (Microphone.Contexts) Microphone.Contexts.Add(context);
            return context;
        }
    }

    public class SpInProcRecoContext
    {
        private readonly List<Grammar> grammars = new List<Grammar>();
        private int streams;

        public SpeechRecoContextState State { get; set; }

        public event _ISpeechRecoContextEvents_RecognitionEventHandler Recognition;
        public event _ISpeechRecoContextEvents_FalseRecognitionEventHandler FalseRecognition;
        public event _ISpeechRecoContextEvents_PhraseStartEventHandler PhraseStart;
        public event _ISpeechRecoContextEvents_SoundStartEventHandler SoundStart;

        public ISpeechRecoGrammar CreateGrammar(object GrammarId)
        {
            Grammar grammar = new Grammar(GrammarId);
            lock (grammars) grammars.Add(grammar);
            return grammar;
        }

        internal void Hear(string phrase)
        {
            // The stream number counts the phrases this context has heard, starting at 1.
            // StreamPosition is always 0 in these events, unlike SAPI, which gives the position in
            // the audio stream.
            int stream = ++streams;
            if (SoundStart != null) SoundStart(stream, 0);
            if (PhraseStart != null) PhraseStart(stream, 0);
            string[] words = phrase.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Result result;
            lock (grammars)
            {
                // The winner is chosen by order, not by the engine's scoring as in SAPI. The first
                // grammar in creation order with a matching active rule wins, and within it the
                // first active rule in list order. Dictation is tried only when no rule in any
                // grammar matches.
                result = grammars.Select(g => g.MatchRules(words)).FirstOrDefault(r => r != null)
                    ?? grammars.Select(g => g.MatchDictation(words)).FirstOrDefault(r => r != null);
            }
            if (result != null)
            {
                if (Recognition != null) Recognition(stream, 0, SpeechRecognitionType.SRTStandard, result);
            }
            else if (FalseRecognition != null)
            {
                FalseRecognition(stream, 0, new Result(null));
            }
        }
    }

    internal class Property : ISpeechPhraseProperty
    {
        public string Name { get; set; }
        public object Value { get; set; }

        public float EngineConfidence
        {
            // This is fixed at 1.0 for every property, whereas SAPI reports the engine's own
            // confidence for each one.
            get { return 1.0F; }
        }
    }

    /// <summary>A recognition: the grammar, the words recognized and the properties on their path.</summary>
    internal class Result : ISpeechRecoResult, ISpeechPhraseInfo, ISpeechPhraseProperties
    {
        internal readonly List<string> Words = new List<string>();
        internal readonly List<Property> Found = new List<Property>();

        internal Result(object grammarId)
        {
            GrammarId = grammarId;
        }

        public ISpeechPhraseInfo PhraseInfo
        {
            get { return this; }
        }

        public object GrammarId { get; private set; }

        public ISpeechPhraseProperties Properties
        {
            get { return this; }
        }

        public IList<string> Elements
        {
            get { return Words; }
        }

        public int Count
        {
            get { return Found.Count; }
        }

        public ISpeechPhraseProperty Item(int Index)
        {
            return Found[Index];
        }

        public string GetText(int StartElement, int Elements, bool UseReplacements)
        {
            // UseReplacements is ignored, so the words come back exactly as matched. SAPI applies
            // the phrase's display replacements when it is true.
            return string.Join(" ", Words.Skip(StartElement).Take(Elements < 0 ? Words.Count : Elements));
        }

        /// <summary>Undoes what a failed branch of a match added.</summary>
        internal void Trim(int words, int found)
        {
            Words.RemoveRange(words, Words.Count - words);
            Found.RemoveRange(found, Found.Count - found);
        }
    }

    internal class Transition
    {
        internal RuleState Destination;
        internal string[] Words;
        internal Property Property;
    }

    internal class RuleState : ISpeechGrammarRuleState
    {
        internal readonly List<Transition> Arcs = new List<Transition>();

        public IList<object> Transitions
        {
            get { return Arcs.Cast<object>().ToList(); }
        }

        public void AddWordTransition(ISpeechGrammarRuleState DestState, string Words, string Separators, SpeechGrammarWordType Type, string PropertyName, int PropertyId, ref object PropertyValue, float Weight)
        {
            Property property = PropertyName != null || PropertyId != 0 ? new Property { Name = PropertyName, Value = PropertyValue } : null;
            // Type and Weight are ignored, and the property keeps only its name and value, not
            // PropertyId. SAPI uses Weight to favour one alternative over another.
            Arcs.Add(new Transition { Destination = (RuleState)DestState, Words = Words.Split(Separators.ToCharArray(), StringSplitOptions.RemoveEmptyEntries), Property = property });
        }

        /// <summary>Matches the words from a position to the end of the phrase, along this state's transitions.</summary>
        internal bool Match(string[] words, int position, Result result)
        {
            foreach (Transition arc in Arcs)
            {
                if (!Grammar.WordsAt(words, position, arc.Words)) continue;
                int count = result.Words.Count, found = result.Found.Count;
                result.Words.AddRange(arc.Words);
                if (arc.Property != null) result.Found.Add(arc.Property);
                int next = position + arc.Words.Length;
                if (arc.Destination == null ? next == words.Length : arc.Destination.Match(words, next, result)) return true;
                result.Trim(count, found);
            }
            return false;
        }
    }

    internal class Rule : ISpeechGrammarRule
    {
        internal string Name;
        internal bool TopLevel;
        internal bool Active;
        internal XmlElement Definition;
        private RuleState initial = new RuleState();

        public ISpeechGrammarRuleState InitialState
        {
            get { return initial; }
        }

        public ISpeechGrammarRuleState AddState()
        {
            return new RuleState();
        }

        public void Clear()
        {
            initial = new RuleState();
            Definition = null;
        }
    }

    internal class Grammar : ISpeechRecoGrammar, ISpeechGrammarRules
    {
        private readonly object id;
        private readonly List<Rule> rules = new List<Rule>();
        private bool dictationLoaded;
        private bool dictationActive;

        internal Grammar(object id)
        {
            this.id = id;
        }

        public ISpeechGrammarRules Rules
        {
            get { return this; }
        }

        /// <summary>A rule of that name replaces the one there was.</summary>
        public ISpeechGrammarRule Add(string RuleName, SpeechRuleAttributes Attributes, int RuleId)
        {
            rules.RemoveAll(r => r.Name == RuleName);
            Rule rule = new Rule { Name = RuleName, TopLevel = (Attributes & SpeechRuleAttributes.SRATopLevel) != 0 };
            rules.Add(rule);
            return rule;
        }

        public ISpeechGrammarRule FindRule(object RuleNameOrId)
        {
            // The argument is cast to string, so passing a rule id, which SAPI also accepts,
            // throws InvalidCastException here. Add keeps no ids either.
            return rules.FirstOrDefault(r => r.Name == (string)RuleNameOrId);
        }

        /// <summary>
        /// This does nothing: rules built in code match as soon as their transitions are added.
        /// SAPI puts changes to rules into effect only on Commit.
        /// </summary>
        public void Commit()
        {
        }

        public void CmdSetRuleState(string Name, SpeechRuleState State)
        {
            foreach (Rule rule in rules.Where(r => r.Name == Name)) rule.Active = State == SpeechRuleState.SGDSActive;
        }

        /// <summary>Rule id 0 stands for all top-level rules.</summary>
        public void CmdSetRuleIdState(int RuleId, SpeechRuleState State)
        {
            // RuleId is ignored, so any id acts as 0 here. SAPI, given a nonzero id, sets only the
            // rule with that id.
            foreach (Rule rule in rules.Where(r => r.TopLevel)) rule.Active = State == SpeechRuleState.SGDSActive;
        }

        /// <summary>Loads the rules of a grammar file, inactive; the engine speaks US English (LANGID 409).</summary>
        public void CmdLoadFromFile(string FileName, SpeechLoadOption LoadOption)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(FileName);
            if (int.Parse(doc.DocumentElement.GetAttribute("LANGID"), NumberStyles.HexNumber) != 0x409)
                throw new InvalidOperationException("The grammar's language is not the engine's.");
            rules.Clear();
            foreach (XmlElement rule in doc.SelectNodes("/GRAMMAR/RULE"))
                rules.Add(new Rule { Name = rule.GetAttribute("NAME"), TopLevel = rule.HasAttribute("TOPLEVEL"), Definition = rule });
        }

        public void DictationLoad(string TopicName, SpeechLoadOption LoadOption)
        {
            // TopicName and LoadOption are ignored and no topic is loaded. The flag only lets
            // MatchDictation, once dictation is also active, take any non-empty phrase whole.
            dictationLoaded = true;
        }

        public void DictationSetState(SpeechRuleState State)
        {
            dictationActive = State == SpeechRuleState.SGDSActive;
        }

        internal static bool WordsAt(string[] words, int position, string[] expected)
        {
            if (position + expected.Length > words.Length) return false;
            for (int i = 0; i < expected.Length; i++)
                if (!string.Equals(words[position + i], expected[i], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        internal Result MatchRules(string[] words)
        {
            foreach (Rule rule in rules.Where(r => r.Active))
            {
                Result result = new Result(id);
                bool matched = rule.Definition != null
                    ? MatchNodes(rule.Definition.ChildNodes.Cast<XmlNode>().ToList(), 0, words, 0, result, end => end == words.Length)
                    : ((RuleState)rule.InitialState).Match(words, 0, result);
                if (matched && words.Length > 0) return result;
            }
            return null;
        }

        internal Result MatchDictation(string[] words)
        {
            if (!dictationLoaded || !dictationActive || words.Length == 0) return null;
            Result result = new Result(id);
            result.Words.AddRange(words);
            return result;
        }

        /// <summary>
        /// Matches grammar-file nodes from a position, then what follows them (rest). Text is words;
        /// L offers its P items (PROPNAME with the item's VAL); O may be left out; RULEREF stands for
        /// the named rule; DICTATION takes one or more free words, each with its PROPNAME.
        /// </summary>
        private bool MatchNodes(IList<XmlNode> nodes, int index, string[] words, int position, Result result, Func<int, bool> rest)
        {
            if (index == nodes.Count) return rest(position);
            XmlNode node = nodes[index];
            Func<int, bool> next = end => MatchNodes(nodes, index + 1, words, end, result, rest);
            int count = result.Words.Count, found = result.Found.Count;
            if (node is XmlText)
            {
                string[] expected = node.Value.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (WordsAt(words, position, expected))
                {
                    result.Words.AddRange(expected);
                    if (next(position + expected.Length)) return true;
                }
            }
            else if (node is XmlElement)
            {
                XmlElement element = (XmlElement)node;
                List<XmlNode> children = element.ChildNodes.Cast<XmlNode>().ToList();
                switch (element.Name)
                {
                    case "L":
                        foreach (XmlElement item in children.OfType<XmlElement>())
                        {
                            if (element.HasAttribute("PROPNAME"))
                            {
                                int value;
                                string text = item.GetAttribute("VAL");
                                result.Found.Add(new Property { Name = element.GetAttribute("PROPNAME"), Value = int.TryParse(text, out value) ? (object)value : text });
                            }
                            if (MatchNodes(item.ChildNodes.Cast<XmlNode>().ToList(), 0, words, position, result, next)) return true;
                            result.Trim(count, found);
                        }
                        break;
                    case "O":
                        if (MatchNodes(children, 0, words, position, result, next)) return true;
                        result.Trim(count, found);
                        if (next(position)) return true;
                        break;
                    case "RULEREF":
                        Rule rule = rules.FirstOrDefault(r => r.Name == element.GetAttribute("NAME"));
                        if (rule != null && rule.Definition != null && MatchNodes(rule.Definition.ChildNodes.Cast<XmlNode>().ToList(), 0, words, position, result, next)) return true;
                        break;
                    case "DICTATION":
                        for (int end = words.Length; end > position; end--)
                        {
                            for (int i = position; i < end; i++)
                            {
                                result.Words.Add(words[i]);
                                result.Found.Add(new Property { Name = element.GetAttribute("PROPNAME"), Value = words[i] });
                            }
                            if (next(end)) return true;
                            result.Trim(count, found);
                        }
                        break;
                    default:
                        if (MatchNodes(children, 0, words, position, result, next)) return true;
                        break;
                }
            }
            else if (next(position))
            {
                return true;
            }
            result.Trim(count, found);
            return false;
        }
    }
}

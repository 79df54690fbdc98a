/*
 * Bridges speech recognition and an Ivy bus. It reads flag/value options from App.mArgs, joins the
 * bus, loads a grammar file and listens continuously on the default audio device. Each recognized
 * phrase is shown in the text box and sent on the bus, either as raw text or as its semantic value
 * with a running counter, depending on the parse flag. Bus messages can swap the grammar or toggle
 * parsing at run time, and grammar load results and rejected speech go out as bus events.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.Speech;
using System.Speech.Recognition;

using IvyBus;

namespace sra
{
    /// <summary>
    /// Logique d'interaction pour Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        private string ivy_address = "127.255.255.255:2010";
        private string grammar_file = "grammar.grxml";

        private const string RecognizerId = "SR_MS_fr-FR_TELE_11.0";
        private SpeechRecognitionEngine _speechRecognizer;

        private Ivy myBus; 
        private bool parse = false;

        Grammar commandGrammar;
        private static int NP;
        private string[] args;

        public Window1()
        {
               
            InitializeComponent();
            args = App.mArgs;
        
          
            if (args != null)
            {
                // Arguments are read in pairs, and the i + 1 bound drops a trailing flag that has
                // no value. For example, "-p" "on" sets parse, while "-p" with any other value
                // leaves it false.
                for (int i = 0; i + 1 < args.Length; i = i + 2)
                {
                    if (args[i].CompareTo("-b") == 0) ivy_address = args[i + 1];
                    if ((args[i].CompareTo("-p") == 0) && (args[i + 1].CompareTo("on") == 0)) parse = true;
                    if (args[i].CompareTo("-g") == 0) grammar_file = args[i + 1];
                }
            }
            myBus = new Ivy("sra5", "sra5 is ready");
            myBus.Start(ivy_address);

            // For example, "sra5 -g other.grxml" gives "g" and "other.grxml". The first group is
            // greedy, so a value containing a space splits at the last space instead.
            myBus.BindMsg("^sra5 -(.*) (.*)", delegate(object sender, IvyMessageEventArgs e)
            {
                string[] args = e.GetArguments();
                string var_name = args[0];
                                
                if (var_name.CompareTo("g") == 0)
                {
                    // The old grammar is unloaded before the new one loads, so only one grammar
                    // stays active. The new load also reports through
                    // _speechRecognizerLoadGrammarCompleted.
                    _speechRecognizer.UnloadGrammar(commandGrammar);
                    grammar_file = args[1];
                    commandGrammar = new Grammar(grammar_file);
                    commandGrammar.Name = "grammar";
                    commandGrammar.Enabled = true;
                    _speechRecognizer.LoadGrammarAsync(commandGrammar);
                    grammar_textBox.Clear();
                    grammar_textBox.AppendText(grammar_file);
                }
                else if (var_name.CompareTo("p") == 0)
                {
                    if (args[1].CompareTo("on") == 0) parse = true;
                    else parse = false;
                }
            });

            
            _speechRecognizer = new SpeechRecognitionEngine();
            commandGrammar = new Grammar(grammar_file);
            commandGrammar.Name = "grammar";
            commandGrammar.Enabled = true;
            // Subscribed before LoadGrammarAsync so that the completion of this first load is also
            // reported on the bus.
            _speechRecognizer.LoadGrammarCompleted += new EventHandler<LoadGrammarCompletedEventArgs>(_speechRecognizerLoadGrammarCompleted);
            _speechRecognizer.LoadGrammarAsync(commandGrammar);

            grammar_textBox.Clear();
            grammar_textBox.AppendText(grammar_file);

            _speechRecognizer.SpeechDetected += new EventHandler<SpeechDetectedEventArgs>(_speechRecognizer_SpeechDetected);
            _speechRecognizer.SpeechRecognized += new EventHandler<SpeechRecognizedEventArgs>(_speechRecognizer_SpeechRecognized);
            _speechRecognizer.SpeechRecognitionRejected += new EventHandler<SpeechRecognitionRejectedEventArgs>(_speechRecognizerSpeechRecognitionRejected);
            _speechRecognizer.SetInputToDefaultAudioDevice();
            // Multiple mode keeps recognizing after each result instead of stopping at the first
            // phrase.
            _speechRecognizer.RecognizeAsync(RecognizeMode.Multiple);
            _speechRecognizer.MaxAlternates = 4;
        }


        /// <summary>
        /// Overwrites the result box with the argument count, then lists each argument on its own
        /// line.
        /// </summary>
        protected void TRACE()
        {
            result_textBox.Clear();
            result_textBox.AppendText(args.Length + " ARGUMENTS\n");
            for (int i = 0; i < args.Length; i++)
            {
                result_textBox.AppendText("\n" + args[i]);
            }
        }

        private void Button_Exit(object sender, RoutedEventArgs e)
        {
            if (myBus != null) myBus.Stop();
            if (_speechRecognizer != null) _speechRecognizer.UnloadAllGrammars();
            this.Close();
        }

        /// <summary>
        /// Runs on every close, including the Close call in Button_Exit, so the bus is stopped and
        /// grammars unloaded here too.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (myBus != null)  myBus.Stop();
            if (_speechRecognizer != null) _speechRecognizer.UnloadAllGrammars();
        }

        private void _speechRecognizer_SpeechDetected(object sender, SpeechDetectedEventArgs e)
        {
        }

        private void _speechRecognizer_SpeechRecognized(object sender, SpeechRecognizedEventArgs e)
        {
            result_textBox.Clear();

            result_textBox.AppendText("Recognized: " + e.Result.Text + "\nConfidence: " + e.Result.Confidence + "\n Semantics: " + e.Result.Semantics.Value);
            if (!parse)
                myBus.SendMsg("sra5 Text=" + e.Result.Text + " Confidence=" + e.Result.Confidence);
            else
            {
                // NP is static and is incremented after sending, so the first parsed message
                // carries NP=0, the next NP=1, and so on. Num_A is always 0.
                myBus.SendMsg("sra5 Parsed=" + e.Result.Semantics.Value + " Confidence=" + e.Result.Confidence + " NP=" + NP + " Num_A=0");
                NP++;
            }
        }
  
        private void _speechRecognizerSpeechRecognitionRejected(object sender, SpeechRecognitionRejectedEventArgs e)
        {
            // Raised for speech that matches no grammar rule. The result box is left unchanged.
            myBus.SendMsg("sra5 Event=Speech_Rejected");
        }

        private void _speechRecognizerSpeechHypothesized(object sender, SpeechHypothesizedEventArgs e)
        {
        }

        private void _speechRecognizerLoadGrammarCompleted(object sender, LoadGrammarCompletedEventArgs e)
        {
            // A non-null Error means the grammar failed to load. The error is shown to the user
            // and also announced on the bus.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);

                myBus.SendMsg("sra5 Event=Grammar_Error");
            }
            else
            {
                myBus.SendMsg("sra5 Event=Grammar_Loaded");
            }
           
        }
    }
}

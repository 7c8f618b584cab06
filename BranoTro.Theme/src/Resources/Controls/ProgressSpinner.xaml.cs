/*
 * Animates a twelve-dot spinner by moving the string Tag values "Incoming" and "Outgoing" around a
 * ring of named dots on a quarter-second timer. It also exposes two string dependency properties
 * for a progress value and a message. The constructor builds the visual tree and starts the timer
 * at once. The Loaded and Unloaded handlers then pause and resume that same timer, and the shared
 * dot index keeps the spinner's position across a pause.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BranoTro.Theme.Resources.Controls
{
    /// <summary>
    /// Interaction logic for ProgressSpinner.xaml
    /// </summary>
    public partial class ProgressSpinner : UserControl
    {
        /// <summary>
        /// Registered with empty metadata, so both properties default to null and have no change
        /// callback; this class never reads them itself.
        /// </summary>
        public static readonly DependencyProperty ProgressValueProperty = DependencyProperty.Register("ProgressValue", typeof(string), typeof(ProgressSpinner), new PropertyMetadata());
        public static readonly DependencyProperty ProgressMessageProperty = DependencyProperty.Register("ProgressMessage", typeof(string), typeof(ProgressSpinner), new PropertyMetadata());

        public string ProgressValue
        {
            get
            {
                return (string)GetValue(ProgressValueProperty);
            }
            set
            {
                SetValue(ProgressValueProperty, value);
            }
        }

        public string ProgressMessage
        {
            get
            {
                return (string)GetValue(ProgressMessageProperty);
            }
            set
            {
                SetValue(ProgressMessageProperty, value);
            }
        }

        private DispatcherTimer _intervalTimer;
        private TimeSpan _intervalTime;
        /// <summary>
        /// Position of the next dot to mark, held between 0 and 12 between ticks.
        /// </summary>
        private int _currentDotIndex;
        public ProgressSpinner()
        {
            InitializeComponent();
            AnimateSpinner();
            // On first load the timer is already running from the constructor, so the IsEnabled
            // check only restarts it after an Unloaded stop; the index is not reset, so the spin
            // resumes where it paused.
            Loaded += (s, e) => { if (_intervalTimer != null && !_intervalTimer.IsEnabled) _intervalTimer.Start(); };
            Unloaded += (s, e) => { if (_intervalTimer != null) _intervalTimer.Stop(); };
        }

        /// <summary>
        /// Each call resets the index to 0 and stores a newly started timer in the field.
        /// </summary>
        public void AnimateSpinner()
        {
            _intervalTime = TimeSpan.FromSeconds(0.25);
            _currentDotIndex = 0;
            // The tick runs on the application's dispatcher, so the Dot_ elements are updated on
            // that thread.
            _intervalTimer = new DispatcherTimer(_intervalTime, DispatcherPriority.Normal, new EventHandler(delegate (object d, EventArgs e)
            {
                // After the tick for dot 11 the index reaches 12, and this wraps it so the next
                // tick marks dot 0 and sets dot 11 to "Outgoing", closing the ring; a full turn is
                // 12 ticks, 3 seconds.
                if (_currentDotIndex > 11)
                {
                    _currentDotIndex = 0;
                }
                switch (_currentDotIndex)
                {
                    // Each case marks the current dot "Incoming" and the one before it "Outgoing",
                    // so two dots change per tick.
                    case 0:
                        Dot_0.Tag = "Incoming";
                        Dot_11.Tag = "Outgoing";
                        break;
                    case 1:
                        Dot_1.Tag = "Incoming";
                        Dot_0.Tag = "Outgoing";
                        break;
                    case 2:
                        Dot_2.Tag = "Incoming";
                        Dot_1.Tag = "Outgoing";
                        break;
                    case 3:
                        Dot_3.Tag = "Incoming";
                        Dot_2.Tag = "Outgoing";
                        break;
                    case 4:
                        Dot_4.Tag = "Incoming";
                        Dot_3.Tag = "Outgoing";
                        break;
                    case 5:
                        Dot_5.Tag = "Incoming";
                        Dot_4.Tag = "Outgoing";
                        break;
                    case 6:
                        Dot_6.Tag = "Incoming";
                        Dot_5.Tag = "Outgoing";
                        break;
                    case 7:
                        Dot_7.Tag = "Incoming";
                        Dot_6.Tag = "Outgoing";
                        break;
                    case 8:
                        Dot_8.Tag = "Incoming";
                        Dot_7.Tag = "Outgoing";
                        break;
                    case 9:
                        Dot_9.Tag = "Incoming";
                        Dot_8.Tag = "Outgoing";
                        break;
                    case 10:
                        Dot_10.Tag = "Incoming";
                        Dot_9.Tag = "Outgoing";
                        break;
                    case 11:
                        Dot_11.Tag = "Incoming";
                        Dot_10.Tag = "Outgoing";
                        break;
                    default:
                        break;
                }
                _currentDotIndex += 1;
            }), Application.Current.Dispatcher);
            _intervalTimer.Start();
        }

    }
}

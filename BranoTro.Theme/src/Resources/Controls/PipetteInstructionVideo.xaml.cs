/*
 * Loops the part of a pipetting video that shows each channel named in ActiveChannels, one channel
 * after another. When the control loads, the whole video runs once at 100x speed and almost
 * invisible. Its first MediaEnded hooks up a 25 ms timer, sets the normal speed and full opacity,
 * and marks the control active. From then on RefreshVideo picks the first active channel. On each
 * tick the timer checks whether the playback position has passed the end of the current channel's
 * segment and, if so, seeks to the next active channel in the cyclic order 1, 2, 3, 4. Unloading
 * stops the timer and the player and clears the active flag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using BranoTro.Common.OS;

namespace BranoTro.Theme.Resources.Controls
{
    /// <summary>
    /// Interaction logic for PipetteInstructionVideo.xaml
    /// </summary>
    public partial class PipetteInstructionVideo : UserControl
    {
        #region Variable ActiveChannels
        /// <summary>
        /// The change callback runs only when a different list instance is set, so adding to the
        /// same list does not call RefreshVideo. The timer tick reads the list on every tick,
        /// however, so such in-place changes take effect at the next segment boundary.
        /// </summary>
        public static readonly DependencyProperty ActiveChannelsProperty =
                DependencyProperty.Register("ActiveChannels", typeof(List<int>), typeof(PipetteInstructionVideo), new FrameworkPropertyMetadata(
                                                                                                                     null,
                                                                                                                     FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                                                                                                                     ActiveChannelsChanged)
                                   );
        #endregion

        #region        Declarations
        /// <summary>
        /// Stays false until the first warm-up pass of the video has ended, and goes back to false
        /// on Unload. While it is false, RefreshVideo ignores channel changes, so a clip cannot be
        /// started before the player is ready.
        /// </summary>
        private bool   _isActive;
        #endregion


        #region Constructor
        public PipetteInstructionVideo()
        {
            InitializeComponent();
            
            if (ComputerConfig.GetSystemVideoRGBRangeCorrection() && WPFMediaKit.Effects.DeeperColorEffect.IsShaderAvailable)
            {
                videoPlayer.Effect = new WPFMediaKit.Effects.DeeperColorEffect();
            }

            videoPlayer.Source = new Uri("Resources/Videos/Pipetting.mp4", UriKind.Relative);

            // Don't start the video until it is loaded
            videoPlayer.Loaded += (s,e) =>
                                  {
                                      // The first pass runs at 100x speed and 0.01 opacity so that
                                      // it finishes almost at once and is barely visible. Its end
                                      // raises the MediaEnded handler, which switches to normal
                                      // playback.
                                      videoPlayer.SpeedRatio = 100;

                                      videoPlayer.Play();
                                      videoPlayer.Opacity = 0.01;
                                  };

            //Stop if unloaded
            Unloaded += (s, e) =>
                        {
                            _isActive = false;
                            timer.Stop();
                            videoPlayer.Stop();
                        };

            // The first time we play there are no channels, so just play the first bit
            videoPlayer.MediaEnded += (s, e) =>
                                      {
                                          // Returns early when the player is no longer loaded, so
                                          // a late end event does not restart the timer logic.
                                          if (!videoPlayer.IsLoaded)
                                          {
                                              return;
                                          }

                                          //setup and start the timer. We only do this at the end of the first video because
                                          //we need to let the video start up first.
                                          timer.Interval = new TimeSpan(0, 0, 0, 0, 25);
                                          // Removing the handler before adding it keeps exactly
                                          // one Tick subscription, even though MediaEnded can fire
                                          // again after a reload.
                                          timer.Tick -= dispatcherTimer_Tick;
                                          timer.Tick += dispatcherTimer_Tick;

                                          _isActive = true;
                                          videoPlayer.SpeedRatio = 1;
                                          videoPlayer.Opacity = 1;
                                          // The timer was only configured above and is not yet
                                          // running. RefreshVideo starts it through StartMedia
                                          // when ActiveChannels is not null.
                                          RefreshVideo();
                                      };

            // For debugging
            videoPlayer.MediaOpened += (s, e) =>
                                       {
                                       };
        }


        #endregion

        #region Public Members
        /// <summary>
        /// A null list stops the video. A non-null list starts playback only after warm-up, because
        /// the _isActive flag blocks it before then.
        /// </summary>
        public void         RefreshVideo()
        {
            if (ActiveChannels == null)
            {
                videoPlayer.Stop();
            }
            else
            {
                if (_isActive)
                {
                    StartMedia();
                }
            }
        }

        #region Properties
        public List<int>    ActiveChannels
        {
            get
            {
                return (List<int>)GetValue(ActiveChannelsProperty);
            }
            set
            {
                SetValue(ActiveChannelsProperty, value);
            }
        }
        #endregion Properties
        #endregion


        #region Private Members
        private static void     ActiveChannelsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PipetteInstructionVideo).ActiveChannels = (List<int>)e.NewValue;
            (d as PipetteInstructionVideo).RefreshVideo();
        }

        /// <summary>
        /// Records which channel is playing so that the timer tick knows which segment end to watch
        /// for.
        /// </summary>
        private void            playClip(int currentPipette, TimeSpan startingPosition)
        {
            videoPlayer.Position = startingPosition;
            videoPlayer.Play();

            _currentPipette = currentPipette;
        }

        /// <summary>
        /// The timer is started even when the list holds none of 1 to 4. In that case no clip is
        /// chosen and _currentPipette keeps its last value.
        /// </summary>
        private void            StartMedia()
        {
            timer.Start();

            if (ActiveChannels.Contains(1))
            {
                playClip(1, _pipette1StartTime);
            }
            else if (ActiveChannels.Contains(2))
            {
                playClip(2, _pipette2StartTime);
            }
            else if (ActiveChannels.Contains(3))
            {
                playClip(3, _pipette3StartTime);
            }
            else if (ActiveChannels.Contains(4))
            {
                playClip(4, _pipette4StartTime);
            }
        }

        /// <summary>
        /// For example, with ActiveChannels {2, 4}, StartMedia plays channel 2 from 2000 ms. Once
        /// the position passes 3750 ms, channel 3 is inactive, so channel 4 plays from 6150 ms.
        /// Past 7850 ms, channel 1 is inactive, so playback wraps around to channel 2.
        /// </summary>
        private void            dispatcherTimer_Tick(object sender, EventArgs e)
        {
            switch (_currentPipette)
            {
                case 1:
                    {
                        // Segment 1 ends at 250 + 1750 = 2000 ms. Each case searches forward from
                        // the next channel and wraps around, and it replays its own segment when
                        // no other channel is active.
                        if (videoPlayer.Position.TotalMilliseconds > (_pipette1StartTime.TotalMilliseconds + _pipette1Duration.TotalMilliseconds))
                        {
                            if (ActiveChannels.Contains(2))
                            {
                                playClip(2, _pipette2StartTime);
                            }
                            else if (ActiveChannels.Contains(3))
                            {
                                playClip(3, _pipette3StartTime);
                            }
                            else if (ActiveChannels.Contains(4))
                            {
                                playClip(4, _pipette4StartTime);
                            }
                            else
                            {
                                playClip(1, _pipette1StartTime);
                            }
                        }
                        
                        break;
                    }

                case 2:
                    {
                        // Once we go past the second tip, step to the next tip
                        if (videoPlayer.Position.TotalMilliseconds > (_pipette2StartTime.TotalMilliseconds + _pipette2Duration.TotalMilliseconds))
                        {
                            if (ActiveChannels.Contains(3))
                            {
                                playClip(3, _pipette3StartTime);
                            }
                            else if (ActiveChannels.Contains(4))
                            {
                                playClip(4, _pipette4StartTime);
                            }
                            else if (ActiveChannels.Contains(1))
                            {
                                playClip(1, _pipette1StartTime);
                            }
                            else
                            {
                                playClip(2, _pipette2StartTime);
                            }
                        }

                        break;
                    }

                case 3:
                    {
                        // Once we go past the third tip, step to the next tip
                        if (videoPlayer.Position.TotalMilliseconds > (_pipette3StartTime.TotalMilliseconds + _pipette3Duration.TotalMilliseconds))
                        {
                            if (ActiveChannels.Contains(4))
                            {
                                playClip(4, _pipette4StartTime);
                            }
                            else if (ActiveChannels.Contains(1))
                            {
                                playClip(1, _pipette1StartTime);
                            }
                            else if (ActiveChannels.Contains(2))
                            {
                                playClip(2, _pipette2StartTime);
                            }
                            else
                            {
                                playClip(3, _pipette3StartTime);
                            }
                        }
                        break;
                    }

                case 4:
                    {
                        if (videoPlayer.Position.TotalMilliseconds > (_pipette4StartTime.TotalMilliseconds + _pipette4Duration.TotalMilliseconds))
                        {
                            if (ActiveChannels.Contains(1))
                            {
                                playClip(1, _pipette1StartTime);
                            }
                            else if (ActiveChannels.Contains(2))
                            {
                                playClip(2, _pipette2StartTime);
                            }
                            else if (ActiveChannels.Contains(3))
                            {
                                playClip(3, _pipette3StartTime);
                            }
                            else
                            {
                                playClip(4, _pipette4StartTime);
                            }
                        }

                        break;
                    }
            }
        }
        #endregion Private Members


        #region Private variables
        private DispatcherTimer timer                   = new DispatcherTimer();
        /// <summary>
        /// The start times and durations set the segment boundaries in the video. Segment 1 runs
        /// from 250 to 2000 ms, segment 2 from 2000 to 3750 ms, segment 3 from 4400 to 6100 ms, and
        /// segment 4 from 6150 to 7850 ms.
        /// </summary>
        private TimeSpan        _pipette1StartTime      = new TimeSpan(0, 0, 0, 0, 250);
        private TimeSpan        _pipette2StartTime      = new TimeSpan(0, 0, 0, 2, 000);
        private TimeSpan        _pipette3StartTime      = new TimeSpan(0, 0, 0, 4, 400);
        private TimeSpan        _pipette4StartTime      = new TimeSpan(0, 0, 0, 6, 150);
        private TimeSpan        _pipette1Duration       = new TimeSpan(0, 0, 0, 1, 750);
        private TimeSpan        _pipette2Duration       = new TimeSpan(0, 0, 0, 1, 750);
        private TimeSpan        _pipette3Duration       = new TimeSpan(0, 0, 0, 1, 700);
        private TimeSpan        _pipette4Duration       = new TimeSpan(0, 0, 0, 1, 700);
        /// <summary>
        /// Starts at 1, so any tick before StartMedia picks a channel tests against the end of
        /// segment 1.
        /// </summary>
        private int             _currentPipette         = 1;
        #endregion
    }
}

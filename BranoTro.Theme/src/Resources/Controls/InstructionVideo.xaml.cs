/*
 * Plays a looping video whose source is the VideoSrc dependency property. Setting VideoSrc runs
 * RefreshVideo, which stops the player when the value is null and otherwise restarts it from the
 * beginning. When the media ends, the handler seeks back near the start so the video repeats, and
 * if that fails it falls back to PlayMedia. Playback errors are written to the console and are
 * never thrown out of the control.
 */
using System.Windows;
using System.Windows.Controls;

using BranoTro.Common.OS;

namespace BranoTro.Theme.Resources.Controls
{
    /// <summary>
    /// Interaction logic for InstructionVideo.xaml
    /// </summary>
    public partial class InstructionVideo : UserControl
    {
        public InstructionVideo()
        {
            InitializeComponent();

            // The effect is attached only when the system configuration asks for RGB range
            // correction and the compiled shader was built in, because the effect cannot be
            // constructed without it.
            if (ComputerConfig.GetSystemVideoRGBRangeCorrection() && WPFMediaKit.Effects.DeeperColorEffect.IsShaderAvailable)
            {
                videoPlayer.Effect = new WPFMediaKit.Effects.DeeperColorEffect();
            }
        }


        private void        VideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (VideoSrc != null)
                {
                    // Seeking to 1 ms keeps the player running without another Play call; if the
                    // seek throws, the catch restarts through PlayMedia from zero.
                    videoPlayer.Position = System.TimeSpan.FromMilliseconds(1);
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Error restarting video:" + ex.Message);

                PlayMedia();
            }
        }

        public System.Uri VideoSrc
        {
            get
            {
                return (System.Uri)GetValue(VideoSrcProperty);
            }
            set
            {
                SetValue(VideoSrcProperty, value);
            }
        }

        public static readonly DependencyProperty VideoSrcProperty =
            DependencyProperty.Register("VideoSrc", typeof(System.Uri), typeof(InstructionVideo), new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                VideoSrcChanged)
            );
        /// <summary>
        /// Runs on every change of VideoSrc, including changes from a two-way binding, so each new
        /// source restarts playback from the start.
        /// </summary>
        private static void VideoSrcChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as InstructionVideo).VideoSrc = (System.Uri)e.NewValue;
            (d as InstructionVideo).RefreshVideo();
        }

        public void RefreshVideo()
        {
            if (VideoSrc == null)
            {
                videoPlayer.Stop();
            }
            else
            {
                PlayMedia();
            }
        }

        private void        PlayMedia()
        {
            try
            {
                if (VideoSrc != null)
                {
                    videoPlayer.Position = System.TimeSpan.Zero;
                    videoPlayer.Play();
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Error playing video : " + ex.Message);
            }
        }
    }
}

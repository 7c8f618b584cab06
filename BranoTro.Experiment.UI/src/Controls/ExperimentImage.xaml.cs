using log4net;
using System.Windows.Media.Imaging;
using BranoTro.Common;
using BranoTro.Analysis;
using System.Windows;
using Prism.Mvvm;
using BranoTro.Experiment.UI.ViewModels;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace BranoTro.Experiment.UI.Controls
{
	/// <summary>
	/// LxImage that is intended to be shown in an ExperimentMergeImage display
	/// </summary>
	public class ExperimentImage
	{
		#region Public methods
		/// <summary>
		/// ToString implementation
		/// </summary>
		/// <returns>Channel of the image, or null when there is no channel info</returns>
		public override string ToString()
		{
			// Returns null rather than an empty string when there is no image or no channel info,
			// so callers must handle a null name.
			if (Image?.ChannelInfo == null)
				return null;
			// The channel alone names the image, so two images sharing a channel produce the same
			// text in the merged view.
			return Image.ChannelInfo.Channel.ToString();
		}

		#endregion//Public methods

		#region Public properties
		public LxImage Image { get; set; }

		public BitmapImage BitmapImage { get; set; }

		/// <summary>
		/// Holds the sample this image belongs to within the merged display.
		/// </summary>
		public ExperimentRunSampleVM SampleData { get; set; }

		#endregion//Public properties
	}
}

#region using

#endregion using

namespace BranoTro.Theme.Resources.Controls
{
    /// <summary>
    /// Provides access to whether the control is displayed in full screen mode.
    /// </summary>
    public interface IFullScreenMode
    {
        /// <summary>
        /// Gets or sets whether the control should be displayed in full screen mode.
        /// </summary>
        bool FullScreenMode { get; set; }
    }
}

using System;

namespace BrineTo.DataModel
{
    /// <summary>
    /// EnclosureFanModuleData
    /// </summary>
    [Serializable]
    public class EnclosureFanModuleData : ModuleData
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// Gets or sets the line.
        /// </summary>
        public int Line { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="EnclosureFanModuleData"/> class.
        /// </summary>
        public EnclosureFanModuleData()
            : base()
        {
            // Every new instance carries this name.
            ModuleName = "EnclosureModule";
        }

        /// <summary>
        /// Initializes with default
        /// </summary>
        public override void InitWithDefault()
        {
            // Port and Line stay 0 until this runs.
            Port = 1;
            Line = 1;
        }
        #endregion
    }
}
